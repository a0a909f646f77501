/*
 * Content that reports its content type and returns its body as a string.
 */
using System;

namespace DorlaTor.Core.ParseApi
{
    public interface IHttpContent
    {
        string ContentType { get; }

        String GetContent();
    }
}
