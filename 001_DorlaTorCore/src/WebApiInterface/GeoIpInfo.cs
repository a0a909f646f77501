/*
 * Holds a public IP string; ToString yields empty text when Ip is null.
 */
namespace DorlaTor.Core.WebApiInterface
{
    public class GeoIpInfo
    {
        public string Ip { get; set; }

        public override string ToString()
        {
            return Ip ?? "";
        }
    }
}
