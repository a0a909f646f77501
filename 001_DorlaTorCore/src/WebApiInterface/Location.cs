using System;

namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// A VPN location as the client lists it, built from the web API's config of it.
    /// </summary>
    public class Location
    {
        public Location(IVpnConfig config)
        {
            Id = config.Id;
            Name = config.Name;
            FlagObjId = config.FlagObjId;
            FlagImage = string.IsNullOrEmpty(config.Flag?.Url) ? null : new Uri(config.Flag.Url);
        }

        public string Id { get; }

        public string Name { get; }

        public string FlagObjId { get; }

        public Uri FlagImage { get; }
    }
}
