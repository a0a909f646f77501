namespace DorlaTor.Core.Ipc.Model.Wifi;

/// <summary>
/// Status of the current Wi-Fi connection for Wi-Fi security
/// </summary>
public enum WifiStatus
{
    Disconnected, // Not connected to any Wi-Fi network
    Connected     // Connected to a Wi-Fi network
}

/// <summary>
/// Values follow the native 802.11 authentication algorithm numbering; the range between IHV_Start
/// and IHV_End is set aside for vendor specific algorithms.
/// </summary>
public enum Dot11AuthAlgorithm : uint
{
    IEEE80211_Open = 1,
    IEEE80211_SharedKey = 2,
    WPA = 3,
    WPA_PSK = 4,
    WPA_None = 5,
    RSNA = 6,
    RSNA_PSK = 7,
    IHV_Start = 0x80000000,
    IHV_End = 0xFFFFFFFF
}
