/*
 * Unit value for RPCs that return nothing: every Nil equals every other Nil, hashes to 0 and
 * prints as "()".
 */
using System;
using MessagePack;

namespace DorlaTor.Core.Ipc.Service
{
    /// <summary>
    /// "void" is not supported always
    /// </summary>
    [MessagePackObject]
    public struct Nil : IEquatable<Nil>
    {
        public static readonly Nil Default = new Nil();

        public override bool Equals(object obj)
        {
            return obj is Nil;
        }

        public bool Equals(Nil other)
        {
            return true;
        }

        public override int GetHashCode()
        {
            return 0;
        }

        public override string ToString() => "()";
    }
}
