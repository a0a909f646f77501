/*
 * Exception whose message reports that the given command name is already registered.
 */
using System;
namespace DorlaTor.Core.Misc.CommandLine
{
    public class DuplicateCommandException : Exception
    {
        public DuplicateCommandException(string command)
            : base($"Command '{command}' is already registered.")
        {
        }
    }
}
