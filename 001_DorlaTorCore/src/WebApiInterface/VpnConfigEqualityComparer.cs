using System;
using System.Collections.Generic;

namespace DorlaTor.Core.WebApiInterface;

public class VpnConfigEqualityComparer : IEqualityComparer<IVpnConfig>
{
    public static VpnConfigEqualityComparer Instance { get; } = new();
    
    /// <summary>
    /// Two configs are equal only when both have an Id and the Ids match, ignoring case. Null or
    /// missing Ids never match, even each other.
    /// </summary>
    public bool Equals(IVpnConfig x, IVpnConfig y)
    {
        if (x == null || x.Id == null || y == null || y.Id == null)
        {
            return false;
        }

        return x.Id.Equals(y.Id, StringComparison.OrdinalIgnoreCase);
    }

    public int GetHashCode(IVpnConfig obj)
    {
        // A null Id gets a random hash, in line with Equals never matching it. The Id hash is
        // case-insensitive, so Ids differing only in case hash alike, as Equals treats them.
        return obj?.Id == null ? Guid.NewGuid().GetHashCode() : StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Id);
    }
}
