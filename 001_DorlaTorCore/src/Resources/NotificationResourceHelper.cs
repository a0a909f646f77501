/*
 * Builds IPC notification and error models whose Title and Message hold resource keys rather than
 * display text. ToResourceKey turns each enum key into its member name, so the receiver has to
 * resolve that name to text. CreateDpcError is the exception: its message string is passed through
 * unchanged into a LoginError.
 */
using DorlaTor.Core.Ipc.Model;
using System;

namespace DorlaTor.Core.Resources
{
    public static class NotificationResourceHelper
    {
        /// <summary>
        /// Enum.ToString gives the member name, so a key Foo becomes "Foo". For a value that is not
        /// defined in the enum it gives the number as text instead.
        /// </summary>
        public static string ToResourceKey<T>(this T key) where T : Enum => key.ToString();

        public static LogoutNotification CreateLogoutNotification(NotificationTitleKeys title, NotificationMessageKeys message)
        {
            return new LogoutNotification
            {
                Title = title.ToResourceKey(),
                Message = message.ToResourceKey()
            };
        }

        public static LoginError CreateLoginError(NotificationTitleKeys title, NotificationMessageKeys message)
        {
            return new LoginError
            {
                Title = title.ToResourceKey(),
                Message = message.ToResourceKey()
            };
        }

        public static LoginError CreateDpcError(NotificationTitleKeys title, string message)
        {
            return new LoginError
            {
                Title = title.ToResourceKey(),
                Message = message
            };
        }

        public static SdpSignoutConditionNotification CreateSdpSignoutConditionNotification(NotificationTitleKeys title, NotificationMessageKeys message)
        {
            return new SdpSignoutConditionNotification
            {
                Title = title.ToResourceKey(),
                Message = message.ToResourceKey()
            };
        }

        /// <summary>
        /// messagePt2 is optional. When it is null, MessagePt2 stays null rather than becoming a
        /// key.
        /// </summary>
        public static UserNotification CreateUserNotification
        (
            NotificationMode mode,
            NotificationTitleKeys title,
            NotificationMessageKeys messagePt1,
            NotificationMessageKeys? messagePt2 = null
        )
        {
            return new UserNotification
            {
                Mode = mode,
                Title = title.ToResourceKey(),
                MessagePt1 = messagePt1.ToResourceKey(),
                MessagePt2 = messagePt2?.ToResourceKey()
            };
        }
    }
}
