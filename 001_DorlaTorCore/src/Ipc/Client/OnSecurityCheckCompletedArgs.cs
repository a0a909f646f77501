/*
 * Record pairing a security check's success flag with a logout notification.
 */
using DorlaTor.Core.Ipc.Model;

namespace DorlaTor.Core.Ipc.Client;

public record OnSecurityCheckCompletedArgs(bool success, LogoutNotification failureNotification);
