using System;
using System.Collections.Generic;
using qVkAvrfrWUqFTHSqxL4;

namespace Comparers
{
    /// <summary>
    /// Used to compare equality of two FirewallRule objects based on
    /// all properties of the object.
    /// </summary>
    internal sealed class ServerInfoComparer : IEqualityComparer<FirewallRule>
    {
        public bool Equals(FirewallRule x, FirewallRule y)
        {
            if (ReferenceEquals(x, y))
                return true;

            if (x == null)
                return false;

            if (y == null)
                return false;

            // Objects of different runtime types are never equal, even when all their properties
            // match.
            if (x.GetType() != y.GetType())
                return false;

            // Strings compare by ordinal value. Byte arrays compare by content, and two null
            // arrays count as equal.
            return x.ProcessId == y.ProcessId && x.SessionId == y.SessionId &&
                 x.UserSid == y.UserSid && x.WebPort == y.WebPort && x.ServicePort == y.ServicePort && string.Equals(x.Version, y.Version) &&
                 string.Equals(x.VersionInfo, y.VersionInfo) && ByteArrayEquals(x.UserSidBytes, y.UserSidBytes) &&
                 ByteArrayEquals(x.UserSidSecret, y.UserSidSecret) && ByteArrayEquals(x.FileHash, y.FileHash);
        }

        private static bool ByteArrayEquals(byte[] array1, byte[] array2)
        {
            // A null array equals only another null array; an empty array does not equal null.
            if (array1 == null && array2 == null)
                return true;

            if (array1 == null)
                return false;

            if (array2 == null)
                return false;

            return System.Linq.Enumerable.SequenceEqual(array1, array2);
        }

        private static int ByteArrayHashCode(byte[] array)
        {
            int hash = 0;
            if (array != null)
                foreach (byte b in array)
                    hash = hash * 31 + b;
            return hash;
        }

        public int GetHashCode(FirewallRule obj)
        {
            // Each step multiplies by 397 and XORs in the next field. Overflow wraps around in the
            // default unchecked context. For example, ProcessId 1 and SessionId 2 give 1*397 ^ 2 =
            // 399.
            int nRet = (int)obj.ProcessId;
            nRet = (nRet * 397) ^ (int)obj.SessionId;
            // Arrays hash by their contents, as ByteArrayEquals compares them.
            nRet = (nRet * 397) ^ ByteArrayHashCode(obj.UserSidBytes);
            nRet = (nRet * 397) ^ ByteArrayHashCode(obj.UserSidSecret);
            nRet = (nRet * 397) ^ ByteArrayHashCode(obj.FileHash);
            nRet = (nRet * 397) ^ (int)obj.UserSid;
            nRet = (nRet * 397) ^ obj.WebPort.GetHashCode();
            nRet = (nRet * 397) ^ obj.ServicePort.GetHashCode();
            nRet = (nRet * 397) ^ (obj.VersionInfo != null ? obj.VersionInfo.GetHashCode() : 0);
            nRet = (nRet * 397) ^ (obj.Version != null ? obj.Version.GetHashCode() : 0);
            return nRet;
        }
    }
}
