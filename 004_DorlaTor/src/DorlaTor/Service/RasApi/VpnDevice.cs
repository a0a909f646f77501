using System;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace DorlaTor.Service.RasApi
{
    /// <summary>Provides read-only access to a VPN device object.</summary>
    [Serializable]
    [DebuggerDisplay("Name = {Name}")]
    public sealed class VpnDevice
    {
        /// <summary>
        /// Private so every instance comes through Create, which rejects a null name.
        /// </summary>
        private VpnDevice(string name)
        {
            Name = name;
        }
        /// <summary>The device name.</summary>
        public string Name { get; }

        /// <summary>Returns a new VpnDevice object.</summary>
        /// <param name="name">The device name.</param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is a null reference.</exception>
        public static VpnDevice Create(string name)
        {
            // An empty name passes; only null is rejected.
            if (name == null) Guard.ThrowArgumentNullException(nameof(name));
            return new VpnDevice(name);
        }

        /// <summary>Returns a read-only collection of RAS-capable devices available on the local system.</summary>
        /// <returns>Returns a list of RAS-capable devices available on the local system.</returns>
        public static ReadOnlyCollection<VpnDevice> GetDevices()
        {
            // Queries the system on every call; nothing is cached here.
            return Ras.Instance.GetDevices();
        }
    }
}
