using DorlaTor.Core.Ipc.Model;

namespace DorlaTor.Core.Ipc.Client;

/// <summary>
/// Event args for when user profile changes on the VPN host.
/// </summary>
public class OnUserProfileChangedArgs
{
    /// <summary>
    /// userProfile is nullable, so handlers must check it before use.
    /// </summary>
    public UserProfile? userProfile { get; set; }
    public bool syncedWithSdpc { get; set; }
}
