/*
 * Deserializes VPN server records with Newtonsoft.Json into a concrete IVpnConfig and derives a
 * normalized map position for the server's flag from its latitude and longitude. The creation
 * converter lets members typed as IVpnConfig be filled with this class.
 */
using Newtonsoft.Json;
using DorlaTor.Core.WebApiInterface;
using System;
using System.Drawing;

namespace DorlaTor.Core.WebApiForLorrevex
{
    internal class LorrevexVpnConfig : IVpnConfig
    {
        [JsonProperty("objectId")]
        public string Id { get; set; }
        /// <summary>
        /// The flag object id is the same value as the record's objectId.
        /// </summary>
        string IVpnConfig.FlagObjId { get { return this.Id; } }
        [JsonProperty("geoPoint")]
        public GeoPoint GeoPt { get; set; }
        [JsonIgnore]
        public PointF? FlagPosition
        {
            // Projects onto a 248 by 137 box with Mercator scaling for latitude, then divides by
            // the box size. For latitude 0 and longitude 0, left is 124 and top is 137/1.55 ≈
            // 88.4, giving X 0.5 and Y ≈ 0.645.
            get
            {
                // Without a geoPoint there is no position, so callers get null.
                if (this.GeoPt == null)
                    return default(PointF?);
                var box = new { Width = 248d, Height = 137d };
                var left = (this.GeoPt.Longitude + 180f) * (box.Width / 360d);
                var v1 = Math.Log(Math.Tan(Math.PI / 4 + Math.PI * this.GeoPt.Latitude / 360));
                var top = (box.Height / 1.55) - box.Width * v1 / (2 * Math.PI);

                return new PointF
                {
                    X = (float)(left / box.Width),
                    Y = (float)(top / box.Height),
                };
            }
        }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("ikev2Hostname")]
        public string Ikev2Dns { get; set; }
        [JsonProperty("dnsPrefix")]
        public string DnsPrefix { get; set; }
        [JsonProperty("dns")]
        public string Dns { get; set; }
        [JsonProperty("alternateDns")]
        public string AlternateDns { get; set; }
        [JsonProperty("icon")]
        public WebApiFile Flag { get; set; }
        [JsonProperty("l2tpSharedKey")]
        public string L2tpSharedKey { get; set; }
        [JsonProperty("ovpnconfig")]
        public string OpenVpnConfig { get; set; }
        [JsonProperty("updatedAt")]
        public DateTime? UpdatedAt { get; set; }
        [JsonProperty("j2Servers")]
        public bool IsJ2Servers { get; set; }

        public class GeoPoint
        {
            public float Latitude { get; set; }
            public float Longitude { get; set; }
        }
    }

    internal class LorrevexVpnConfigCreationConverter : Newtonsoft.Json.Converters.CustomCreationConverter<IVpnConfig>
    {
        public override IVpnConfig Create(Type objectType)
        {
            return new LorrevexVpnConfig();
        }
    }
}
