/*
 * Saves a settings object holding a list of Profile entries to an XML file with XmlSerializer, and
 * reads it back. Saving creates the app data directory first; loading casts the result to the
 * settings type.
 */
using System.IO;
using System.Xml.Serialization;

namespace DorlaTor
{
    using System.Collections.Generic;
    using System.Reflection;

    [System.Serializable]
    [Obfuscation(Exclude = true)]
    public class DorlaTorSettings
    {

        public List<Profile> profiles;

    }

    public class Serializer
    {
        public void SerializeObject(string filename, DorlaTorSettings objectToSerialize)
        {
            // This only helps when filename lies inside the app data directory.
            Directory.CreateDirectory(DorlaTorApp.GetAppDataDirectory());

            // FileMode.Create overwrites any existing file on each save.
            using (Stream stream = File.Open(filename, FileMode.Create))
            {
                var bFormatter = new XmlSerializer(objectToSerialize.GetType());
                bFormatter.Serialize(stream, objectToSerialize);
            }
        }

        public DorlaTorSettings DeSerializeObject(string filename)
        {
            DorlaTorSettings objectToSerialize;

            // FileMode.Open throws FileNotFoundException when the file is absent.
            using (Stream stream = File.Open(filename, FileMode.Open))
            {
                var bFormatter = new XmlSerializer(typeof(DorlaTorSettings));
                objectToSerialize = (DorlaTorSettings)bFormatter.Deserialize(stream);
            }
            return objectToSerialize;
        }

    }

}
