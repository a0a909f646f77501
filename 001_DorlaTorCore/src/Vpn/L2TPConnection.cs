using NLog;
using DorlaTor.Core.WebApiInterface;
using System.Net.NetworkInformation;
using System.ServiceModel;
using DorlaTor.Core.InterProcCommunication;

namespace DorlaTor.Core.Vpn
{
    /// <summary>
    /// IMPORTANT: Убрал [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)], 
    ///     т.к. он может только устанавливать свойства, но не переопределять.
    /// </summary>
    public class L2TPConnection : RasVPNConnection
    {
        public L2TPConnection(RasVPNConfig config) : base(config){ }

        /// <summary>
        /// Registers an L2TP entry from the shared RAS config. This instance receives callbacks
        /// until the channel is closed after the call.
        /// </summary>
        public override void CreateInService()
        {
            Wcf.InvokeWcfDuplexThenClose<IRasVpnConnectionSvc>(this, s => s.AddL2tpConnection(config));
        }
    }
}
