/*
 * A plain exception type that carries only a message.
 */
using System;

namespace DorlaTor.Core.Security
{
    public class IntegrityCheckException : Exception
    {
        public IntegrityCheckException(string message) : base(message)
        {
        }
    }
}
