/*
 * Supplies the JWT issuer name and a symmetric signing key built from a GUID that is made fresh at
 * each process start.
 */
using Microsoft.IdentityModel.Tokens;
using System.Text;

namespace DorlaTor.Core.Ipc.Common
{
    public static class JwtAuthData
    {
        public const string ISSUER = "NorthwindSecure";

        private static string _key = System.Guid.NewGuid().ToString();

        public static SymmetricSecurityKey GetSymmetricSecurityKey()
        {
            return new SymmetricSecurityKey(Encoding.ASCII.GetBytes(_key));
        }
    }
}
