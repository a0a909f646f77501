/*
 * Plain data holder describing one Wi-Fi network: SSID, connection, security, profile and
 * authentication algorithm.
 */
namespace DorlaTor.Core.Ipc.Model.Wifi;


public class WifiAccessPoint
{
    public string SSID { get; set; }
    public bool IsConnected { get; set; }
    public bool IsSecure { get; set; }
    public bool HasProfile { get; set; }
    public Dot11AuthAlgorithm AuthAlgorithm { get; set; }
}
