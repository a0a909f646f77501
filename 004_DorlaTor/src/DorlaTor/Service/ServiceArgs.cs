/*
 * Command-line options, with the log directory defaulting to Log.
 */
using CommandLine;

namespace DorlaTor.Service
{
    internal class ServiceArgs
    {
        [Option('l', "LogDir", DefaultValue = "Log")]
        public string LogDir { get; set; }
    }
}
