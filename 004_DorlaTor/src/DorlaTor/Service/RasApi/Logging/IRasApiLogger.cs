using System.Collections.Generic;

namespace DorlaTor.Service.RasApi.Logging
{
    /// <summary>
    /// Passed to Logger.Init to receive RAS API traces.
    /// </summary>
    public interface IRasApiLogger
    {
        /// <summary>
        /// Writes a trace message.
        /// </summary>
        void Trace(object data);

        void Trace(IDictionary<string, object> data);
    }
}
