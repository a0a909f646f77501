/*
 * Kill-switch options sent over WCF; each flag is nullable, so it may be left unset.
 */
namespace DorlaTor.Core.InterProcCommunication
{
    public class KillSwitchSettings
    {
        public bool? IsKillSwitchEnabled { get; set; }
        public bool? IsLocalPrinterConnectionAllowed { get; set; }
    }
}
