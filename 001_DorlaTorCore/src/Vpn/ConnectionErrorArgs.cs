/*
 * Event arguments carrying a connection error type, set once in the constructor.
 */
using System;

namespace DorlaTor.Core.Vpn
{
    public class ConnectionErrorArgs : EventArgs
    {
        public ConnectionErrorType ErrorType { get; private set; }

        public ConnectionErrorArgs(ConnectionErrorType errorType)
        {
            ErrorType = errorType;
        }
    }
}
