/*
 * Async profile access: load a profile from arguments, read the current one, or write an updated
 * one.
 */
using System.Collections.Immutable;
using System.Security.Principal;
using System.Text.Json;
using OutlookUtils.Dacl;
using DorlaTor.Core.Configuration;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Settings;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.Ipc.Service;

public interface IUserProfileSvc
{
    /// <summary>Loads user profile, overwriting current profile.</summary>
    Task<UserProfile> LoadProfile(LoadProfileArgs args);
    Task<UserProfile> GetUserProfile();
    /// <summary>
    /// Takes a whole UserProfile rather than single fields, and returns no result.
    /// </summary>
    Task UpdateUserProfile(UserProfile profile);
}
