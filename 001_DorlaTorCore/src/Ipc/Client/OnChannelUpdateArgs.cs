/*
 * Carries a user state and plan id for a channel update.
 */
using DorlaTor.Core.Sdp.Models;

namespace DorlaTor.Core.Ipc.Client;

public record OnChannelUpdateArgs(UserState userState, string planId);
