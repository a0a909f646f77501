/*
 * Plain Exception subclass that carries only a message string.
 */
using System;

namespace DorlaTor.Core.Osquery
{
    public class SecurityCheckException : Exception
    {
        public SecurityCheckException(string message) : base(message) { }
    }
}
