/*
 * Enumerations for authentication results, product status and type, and notification style.
 */
using System;

namespace DorlaTor.Core.ParseApi
{
    public enum AuthenticationStatus
    {
        Success,
        Failure,
        Expierd
    }

    public enum ProductStatus
    {
        Undefined,
        Active,
        Suspended,
        Terminated,
        Cancelled
    }

    public enum ProductType
    {
        Undefined,
        /// <summary>
        /// Values jump from 1 to 4, so casting 2 or 3 gives unnamed members.
        /// </summary>
        Trial = 1,
        Single = 4,
        Multiple = 5,
        Office = 6
    }

    public enum NotificationStyle
    {
        Action,
        Tip
    }
}
