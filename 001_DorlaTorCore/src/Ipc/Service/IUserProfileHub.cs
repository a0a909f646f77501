/*
 * Streaming hub for reading and updating a user profile; UpdateUserProfile returns Nil rather than
 * void, and SetCallback identifies the client by its process id.
 */
using System.Threading.Tasks;
using MagicOnion;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;

namespace DorlaTor.Core.Ipc.Service
{

    public interface IUserProfileHub : IStreamingHub<IUserProfileHub, IUserProfileCallback>
    {
        Task SetCallback(int clientPid, string userProfileDir);

        Task<UserProfile> GetUserProfile();

        Task<Nil> UpdateUserProfile(UserProfile profile);

        Task TestCallback();
    }
}
