using System.Collections.Generic;

namespace DorlaTor.Core.WebApiInterface
{
    public interface IVpnConfigs
    {
        List<IVpnConfig> Public { get; }
        HashSet<IVpnConfig> Private { get; }
        HashSet<IVpnConfig> Recommended { get; }
        IVpnConfig Nearest { get; }
    }
}
