using System;

namespace g7HFLFf2jAgchku4W3x
{
    internal class CallbackClientDisconnectedArgs : EventArgs
    {
        private string _message;

        /// <summary>
        /// The message may be null; Message turns null into an empty string.
        /// </summary>
        internal CallbackClientDisconnectedArgs(string message)
        {
            _message = message;
        }

        #region Accessors

        public string Message
        {
            get
            {
                // Callers never see null, so they can concatenate or log the message without
                // checking it.
                if (_message == null)
                    return "";
                else
                    return _message;
            }
        }

        #endregion
    }
}
