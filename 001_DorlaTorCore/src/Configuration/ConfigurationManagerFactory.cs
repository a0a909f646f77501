using ConfigManagerApi;
using NLog;
using DorlaTor.Core.EventReporter;

namespace DorlaTor.Core.Configuration;

/// <summary>
/// Builds a ConfigurationManager that owns a native-backed ConfigManagerAPI and receives its
/// events.
/// </summary>
public static class ConfigurationManagerFactory
{
    private static readonly Logger ConfigManagerLogger = LogManager.GetLogger("config-manager");
    /// <summary>
    /// The config library is expected next to the executable.
    /// </summary>
    private static readonly string ConfigManagerLibraryPath = Path.Combine(DorlaTorProcess.ExeDir, "config-manager.dll");

    private static readonly string ConsumerName = "config-manager-consumer";

    private const string ConfigDirectoryName = "configs";

    public static ConfigurationManager Create(IEventReporter yarkonReporter)
    {
        // The callback captures this variable before it is assigned; events arriving before
        // assignment are dropped by the null-conditional call.
        ConfigurationManager? instance = null;
        var configManagerApi = new ConfigManagerAPI(ConsumerName, ConfigManagerLibraryPath, null, ConfigManagerLogger, (cmEvent, eventData) =>
        {
            instance?.OnEventCallback(cmEvent, eventData);
        });

        instance = new ConfigurationManager(configManagerApi, yarkonReporter);
        return instance;
    }

    /// <summary>
    /// Creates the config directory under the working directory if it doesn't exist yet.
    /// </summary>
    /// <param name="workingDirectory">Current working directory of the main process of the client.</param>
    /// <returns>The directory path of the config folder under the working directory.</returns>
    public static string CreateConfigDirIfNotExists(string workingDirectory)
    {
        string configDirPath = Path.Combine(workingDirectory, ConfigDirectoryName);
        try
        {
            // CreateDirectory does nothing when the folder exists; on failure the path is still
            // returned and the library gets a folder that may not exist.
            Directory.CreateDirectory(configDirPath);
        }
        catch (Exception ex)
        {
            ConfigManagerLogger.Error(ex, $"Failed to create config directory: {configDirPath}");
        }
        return configDirPath;
    }
}
