/*
 * Wraps a stream factory so the content is opened lazily. OpenStream calls the factory, keeps the
 * stream and returns its length. WriteTo then copies the stream out and closes it.
 */
using System.IO;
using System;

namespace DorlaTor.Core.WebApiInterface
{
    public class StreamingHttpContent
    {
        private Stream stream;
        private readonly Func<Stream> openStream;

        public StreamingHttpContent(Func<Stream> openStream, string contentType)
        {
            ContentType = contentType;
            this.openStream = openStream;
        }

        public string ContentType { get; private set; }

        public virtual string GetContent()
        {
            return string.Format("<stream: {0}>", ContentType);
        }

        /// <summary>
        /// Must run before WriteTo, which reads the stream set here; reading Length requires a
        /// seekable stream.
        /// </summary>
        public long OpenStream()
        {
            stream = openStream();
            return stream.Length;
        }

        public virtual void WriteTo(Stream requestStream)
        {
            stream.CopyTo(requestStream);
            if (stream != null)
            {
                stream.Close();
                stream = null;
            }
        }
    }
}
