/*
 * Carries a ConnectionState value as an MVVM Light message so subscribers can receive state
 * changes.
 */
using GalaSoft.MvvmLight.Messaging;
namespace ConnectionMessages
{
    public class ConnectionStateMessage : MessageBase
    {
        IZd9A2QEF8VuBGBqNI.ConnectionState state;

        public IZd9A2QEF8VuBGBqNI.ConnectionState ConnectionState
        {
            get { return state; }
            set { state = value; }
        }
    }
}
