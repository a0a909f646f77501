using System.Collections.Generic;

using DorlaTor.Core.Extensions;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.Ipc.Client;

/// <summary>
/// Data for the <see cref="ISdpChannelHandler.VpnNetworksChangedEvent"/> event
/// </summary>
public class OnVpnNetworksChangedArgs
{
    /// <summary>
    /// The locations to add
    /// </summary>
    public List<Location> locationsToAdd { get; set; }

    /// <summary>
    /// The location ids to remove
    /// </summary>
    public HashSet<string> locationIdsToDelete { get; set; }

    /// <summary>
    /// A dictionary of all updated locations and locations that weren't updated
    /// </summary>
    public Dictionary<string, Location> updatedOrUnchanged { get; set; }

    /// <summary>
    /// The new id for the automatic network
    /// </summary>
    public string newAutomaticLocationId { get; set; }
}
