using NLog;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Resources;
using DorlaTor.Core.Sdp.Models;
using System;
using System.Collections.Generic;

namespace DorlaTor.Core.Sdp
{
    public static class SdpSignoutConditions
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A null value means the error code is known and must not sign out; absent codes fall back
        /// to a generic sign-out notice.
        /// </summary>
        private static readonly Dictionary<ChannelError.Codes, SdpSignoutConditionNotification> NotificationsByChannelErrorCodes =
            new()
            {
                { ChannelError.Codes.ERR_GATEWAY_NOT_FOUND, null },//Can not connect to the Gateway. Try again later.
                { ChannelError.Codes.ERR_SERVER_ERROR, null },//Server error. Try again later.
                {
                    ChannelError.Codes.ERR_UNAUTHORIZED, NotificationResourceHelper
                            .CreateSdpSignoutConditionNotification(NotificationTitleKeys.SDP_SessionRevoked_Title,
                            NotificationMessageKeys.SDP_SessionRevoked_Message)
                },//Invalid user session ID, Invalid device ID, User deleted
                {
                    ChannelError.Codes.ERR_CERT_INVALID, NotificationResourceHelper
                            .CreateSdpSignoutConditionNotification(NotificationTitleKeys.SDP_SessionRevoked_Title,
                            NotificationMessageKeys.SDP_SessionRevoked_Message)
                },//Certificate invalid
                {
                    ChannelError.Codes.ERR_EXPIRED_ADDON, NewExpiredAddonNotification()
                },//Data plane
                {
                    ChannelError.Codes.ERR_DEVICE_NOT_FOUND, NewCloseReasonNotification(
                        NotificationTitleKeys.SDP_DeviceLoggedOut_Title)
                },//Device not registered
                {
                    ChannelError.Codes.ERR_DEVICE_POSTURE_ENFORCED, NotificationResourceHelper
                            .CreateSdpSignoutConditionNotification(NotificationTitleKeys.DEVICE_POSTURE_ENFORCED,
                            NotificationMessageKeys.DEVICE_POSTURE_ENFORCED)
                },//Device posture is enforced. Either: device posture is disabled/passive or the device posture criteria satisfied.

                {
                    ChannelError.Codes.ERR_AGENT_VERSION_TOO_LOW, NotificationResourceHelper
                            .CreateSdpSignoutConditionNotification(NotificationTitleKeys.SDP_AgentLowerThanMinimumVersion_Title,
                            NotificationMessageKeys.SDP_AgentLowerThanMinimumVersion_Message)
                },

                {
                    ChannelError.Codes.ERR_CHINA_LICENSE_MISSING, NotificationResourceHelper
                            .CreateSdpSignoutConditionNotification(NotificationTitleKeys.Login_SomethingWrong_Title,
                            NotificationMessageKeys.Login_CantConnect_Text)
                },
            };

        /// <summary>
        /// Close reasons not listed here never sign out.
        /// </summary>
        private static readonly Dictionary<ChannelConnection.CloseReasons, SdpSignoutConditionNotification> NotificationsByCloseReasons =
            new()
            {
                {
                    ChannelConnection.CloseReasons.DeviceLoggedOutByManager, NewCloseReasonNotification(
                        NotificationTitleKeys.SDP_DeviceLoggedOut_Title)
                },
                {
                    ChannelConnection.CloseReasons.UserDeleted, NewCloseReasonNotification(
                        NotificationTitleKeys.SDP_UserSessionRevoked_Title)
                },
                {
                    ChannelConnection.CloseReasons.UserStateChanged, NewCloseReasonNotification(
                        NotificationTitleKeys.SDP_UserSessionRevoked_Title)
                },
                {
                    ChannelConnection.CloseReasons.SessionRevoked, NewCloseReasonNotification(
                        NotificationTitleKeys.SDP_SessionRevoked_Title,
                        NotificationMessageKeys.SDP_SessionRevoked_Message)
                },
                {
                    ChannelConnection.CloseReasons.DevicePostureEnforced, NewCloseReasonNotification(
                        NotificationTitleKeys.SDP_DevicePostureEnforced_Title)
                }
            };
        private static readonly Dictionary<ServiceConnectionError.Codes, SdpSignoutConditionNotification> NotificationsByServiceConnectionErrors =
            new()
            {
                { ServiceConnectionError.Codes.ERR_EXPIRED_ADDON, NewExpiredAddonNotification() },
            };



        /// <summary>
        /// Determines whether this SDP message event should cause a user to be signed out (ie the cert
        /// is no longer valid or the app is being remoted).
        /// </summary>
        public static bool CausesSignOut(Message msg, out SdpSignoutConditionNotification notification)
        {
            notification = null;
            if (msg.Code == SdpCode.Event_Channel_OnError)
            {
                ChannelError c;
                try
                {
                    // Any parse failure is caught below and returns false.
                    c = msg.GetContent<ChannelError>();
                }
                catch (Exception _e)
                {
                    // Unparseable channel error must NOT sign the user out: we have no ERR_* code
                    // to key off, so we cannot know whether this is a server issue (reconnect-
                    // recoverable) or a session-revoking condition.
                    _logger.Warn($"CausesSignOut: unparseable channel error body ({_e.GetType().Name})");
                    return false;
                }

                //Revoking device platform operation that causes unsubscribe
                if (!NotificationsByChannelErrorCodes.TryGetValue(c.MessageCode, out notification))
                    notification = new()
                    {
                        Title = c.Message,//Can not connect
                        Message = NotificationMessageKeys.SDP_DeviceLoggedOut_Text.ToResourceKey(),
                    };

                // False only for codes mapped to null, such as gateway-not-found or server error.
                return notification != null;
            }
            // A timeout always signs out, whatever its content.
            if(msg.Code == SdpCode.Event_Channel_OnSessionTimeout)//session timeout = the whole session expries for any service
            {
                notification = NotificationResourceHelper.CreateSdpSignoutConditionNotification(
                        NotificationTitleKeys.SDP_SessionRevoked_Title,
                        NotificationMessageKeys.SDP_SessionRevoked_Message);
                return true;
            }
            if (msg.Code == SdpCode.Event_Channel_OnUpdate)
            {
                //CloseReason appear when user loses some connector ie permanently or temporary reasons.
                var connUpdate = msg.GetContent<ChannelConnection>();
                // Updates for connections that are not closed never sign out.
                if (connUpdate.State != ChannelConnection.States.CLOSED)
                    return false;

                if (!NotificationsByCloseReasons.TryGetValue(connUpdate.CloseReason, out notification))
                    return false;

                return true;
            }
            if (msg.Code == SdpCode.Event_ServiceConnection_Error)
            {
                var err = msg.GetContent<ServiceConnectionError>();

                // The message code is cast to the service error enum, so only codes in the table
                // sign out.
                if (!NotificationsByServiceConnectionErrors.TryGetValue((ServiceConnectionError.Codes)err.MessageCode, out notification))
                    return false;
                return true;
            }
            return false;
        }

        public static bool CausesSignOut(Exception ex, out SdpSignoutConditionNotification notification)
        {
            notification = null;
            // The exception's own message becomes the notification text shown to the user.
            if(ex is SdpChannelCertRegException || ex is InvalidSdpSessionException)
            {
                notification = new()
                {
                    Title = NotificationTitleKeys.Login_SomethingWrong_Title.ToResourceKey(),
                    Message = ex.Message,
                };
                return true;
            }

            if (ex is SdpChannelServerCertificateException)
            {
                notification = NotificationResourceHelper.CreateSdpSignoutConditionNotification(
                    NotificationTitleKeys.Login_ServerCertificateBad_Title, NotificationMessageKeys.SDP_DeviceLoggedOut_Text);
                return true;
            }
            // Covers SdpChannelErrorException and SdpSessionTimeoutException through their base
            // type.
            if (ex is SdpChannelEventException evEXp)
            {
                return CausesSignOut(evEXp.EventMessage, out notification);
            }

            // Other exceptions, including SdpChannelDiedException, do not sign out.
            return false;
        }

        /// <summary>
        /// True if the channel event is an error with the ERR_CHINA_LICENSE_MISSING code.
        /// </summary>
        public static bool IsChinaLicenseMissing(Message msg)
        {
            if (msg.Code != SdpCode.Event_Channel_OnError)
                return false;
            ChannelError c;
            try
            {
                c = msg.GetContent<ChannelError>();
            }
            catch (Exception _e)
            {
                _logger.Trace($"IsChinaLicenseMissing: channel error body could not be parsed ({_e.GetType().Name})");
                return false;
            }
            return c.MessageCode == ChannelError.Codes.ERR_CHINA_LICENSE_MISSING;
        }

        /// <summary>
        /// True if the channel event means the SDP session has expired and we should silently
        /// re-log in and retry instead of signing the user out: either the session timed out,
        /// or an ERR_UNAUTHORIZED error arrived while the cached session is no longer restorable.
        /// </summary>
        public static bool IsRenewableSessionExpiry(Message msg, Session cachedSession)
        {
            // A timeout is always renewable, so it takes precedence over the sign-out that
            // CausesSignOut would report.
            if (msg.Code == SdpCode.Event_Channel_OnSessionTimeout)
                return true;

            return IsUnauthorizedAfterLocalExpiry(msg, cachedSession);
        }

        private static bool IsUnauthorizedAfterLocalExpiry(Message msg, Session cachedSession)
        {
            // Without a cached session there is nothing to judge restorability against, so this is
            // not renewable.
            if (msg.Code != SdpCode.Event_Channel_OnError || cachedSession == null)
                return false;

            ChannelError c;
            try
            {
                c = msg.GetContent<ChannelError>();
            }
            catch (Exception _e)
            {
                _logger.Warn($"IsRenewableSessionExpiry: unparseable channel error body ({_e.GetType().Name})");
                return false;
            }

            // ERR_UNAUTHORIZED while the cached session is still restorable is an ordinary
            // unauthorized, and must not trigger a silent-SSO re-login.
            if (c.MessageCode != ChannelError.Codes.ERR_UNAUTHORIZED || cachedSession.IsRestorable())
                return false;

            _logger.Info("[SilentSSO] ERR_UNAUTHORIZED with an already-expired cached session; treating it as a renewable expiry so the silent SSO re-login runs.");
            return true;
        }

        private static SdpSignoutConditionNotification NewCloseReasonNotification(NotificationTitleKeys title)
        {
            return NotificationResourceHelper
                .CreateSdpSignoutConditionNotification(title,
                NotificationMessageKeys.SDP_DeviceLoggedOut_Text);
        }
        private static SdpSignoutConditionNotification NewCloseReasonNotification(NotificationTitleKeys title,
            NotificationMessageKeys message)
        {
            return NotificationResourceHelper
                .CreateSdpSignoutConditionNotification(title, message);
        }
        /// <summary>
        /// The title is a format string filled with the product name.
        /// </summary>
        private static SdpSignoutConditionNotification NewExpiredAddonNotification()
        {
            return new SdpSignoutConditionNotification
            {
                Title = string.Format(NotificationTitleKeys.Login_TenantExpired_TitleFormat.ToResourceKey(),
                              DorlaTorProcess.ProductName),
                Message = NotificationMessageKeys.Login_TenantExpired_Text.ToResourceKey(),
            };
        }
    }
}
