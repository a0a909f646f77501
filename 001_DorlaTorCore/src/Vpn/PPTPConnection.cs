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
    public class PPTPConnection : RasVPNConnection
    {
        public PPTPConnection(RasVPNConfig config) : base(config) { }

        /// <summary>
        /// Registers a PPTP entry from the shared RAS config. This instance is the callback until
        /// the channel closes after the call.
        /// </summary>
        public override void CreateInService()
        {
            Wcf.InvokeWcfDuplexThenClose<IRasVpnConnectionSvc>(this, s => s.AddPptpConnection(config));
        }
    }
}
