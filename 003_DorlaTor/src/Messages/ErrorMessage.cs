/*
 * An MVVM Light message that pairs a title with a body text, kept in tracebackText and accessed
 * through GetBody and SetBody.
 */
using GalaSoft.MvvmLight.Messaging;
namespace DorlaTor.Messages
{
    public class ErrorMessage : MessageBase
    {
        string title;
        string tracebackText;

        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        public string GetBody()
        {
            return tracebackText;
        }

        public void SetBody(string value)
        {
            tracebackText = value;
        }
    }
}
