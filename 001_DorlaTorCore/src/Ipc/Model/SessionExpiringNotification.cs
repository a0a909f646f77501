/*
 * Carries an expiry threshold together with the session end time in UTC.
 */
using System;

namespace DorlaTor.Core.Ipc.Model
{
    public class SessionExpiringNotification
    {
        public SessionExpiryThreshold Threshold { get; set; }
        public DateTime SessionEndUtc { get; set; }
    }
}
