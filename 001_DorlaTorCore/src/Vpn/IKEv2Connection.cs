using NLog;
using DorlaTor.Core.WebApiInterface;
using System.Net.NetworkInformation;
using System.ServiceModel;
using DorlaTor.Core.InterProcCommunication;

namespace DorlaTor.Core.Vpn
{
    /// <summary>
    /// IMPORTANT: Пришлось убирать дррективу 
    ///     [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    /// т.к. она может только устанавливать свойства, но не переопределять.
    /// </summary>
    public class IKEv2Connection : RasVPNConnection
    {
        public IKEv2Connection(RasVPNConfig config) : base(config){ }

        /// <summary>
        /// Registers an IKEv2 entry from the shared RAS config. This instance is the callback, and
        /// the channel is closed once the call returns.
        /// </summary>
        public override void CreateInService()
        {
            Wcf.InvokeWcfDuplexThenClose<IRasVpnConnectionSvc>(this, s => s.AddIkev2Connection(config));
        }
    }
}
