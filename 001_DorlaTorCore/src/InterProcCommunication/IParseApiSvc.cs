/*
 * WCF contract for passing the current user's object id and session token to another process, with
 * an extension that unpacks a ParseUser into those two strings.
 */
using System.ServiceModel;
using DorlaTor.Core.WebApiForParse;

namespace DorlaTor.Core.InterProcCommunication
{
    [ServiceContract]
    public interface IParseApiSvc
    {
        /// <summary>
        /// One-way, so the caller returns without waiting for any reply or fault from the service.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void SetUser(string userObjectId, string userSessionToken);
    }

    public static class ParseApiExtensions
    {
        public static void SetUser(this IParseApiSvc svc, ParseUser user)
        {
            // A null user is sent as two nulls rather than skipped.
            if (user == null) {
                svc.SetUser(null, null);
                return;
            }
            svc.SetUser(user.ObjectId, user.SessionToken);
        }
    }
}
