using App.Startup;
using DorlaTor;
using System.IO;
using System.Xml.Serialization;

namespace App.Settings
{
    /// <summary>
    /// Reads and writes DorlaTorSettings as XML with XmlSerializer.
    /// </summary>
    public class SettingsStore
    {
        /// <summary>
        /// Saves Settings to the Xml file given.
        /// </summary>
        /// <param name="settingsFile">full name of the file to save settings to.</param>
        /// <param name="settings">DorlaTorSettings object to save</param>
        public void SaveSettings(string settingsFile, DorlaTorSettings settings)
        {
            // Only the app data folder is created, so a settingsFile outside it needs its own
            // directory to exist.
            Directory.CreateDirectory(SingleInstanceApp.GetAppDataFolder());

            // FileMode.Create truncates an existing file, so a failed Serialize can leave it
            // partial.
            using (Stream settingsStream = File.Open(settingsFile, FileMode.Create))
            {
                var serializer = new XmlSerializer(settings.GetType());
                serializer.Serialize(settingsStream, settings);
            }
        }

        /// <summary>
        /// Loads DorlaTorSettings file from the file given.
        /// </summary>
        /// <param name="settingsFile">settings file location</param>
        /// <returns>DorlaTorSettings loaded</returns>
        public DorlaTorSettings LoadSettings(string settingsFile)
        {
            DorlaTorSettings settings;
            // Throws if the file is missing; callers must handle that or check first.
            using (Stream settingsStream = File.Open(settingsFile, FileMode.Open))
            {
                var deserializer = new XmlSerializer(typeof(DorlaTorSettings));
                settings = (DorlaTorSettings)deserializer.Deserialize(settingsStream);
            }

            return settings;
        }
    }
}
