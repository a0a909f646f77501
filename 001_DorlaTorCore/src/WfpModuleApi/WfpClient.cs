/*
 * Receives log lines from the WFP module through IWfpLogCallback and republishes each one as the
 * OnLogMessage event; with no subscribers, messages are dropped.
 */
namespace DorlaTor.Core.WfpModuleApi
{
    using Newtonsoft.Json;
    using System;
    using System.Net.NetworkInformation;
    using System.Runtime.InteropServices;
    class WfpClient : IWfpClient, IWfpLogCallback
    {
        public delegate void LogMessageCallback(string message);
        public event LogMessageCallback OnLogMessage;

        public void LogMessage([In, MarshalAs(UnmanagedType.LPWStr)] String message)
        {
            OnLogMessage?.Invoke(message);
        }
    }
}
