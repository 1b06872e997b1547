using System;
using System.Collections.Generic;
using ALDANIX.Business.Enums;

namespace ALDANIX.Business.Entity
{
    /// <summary>A user's wish to be notified of an event: how, how often and to whom.</summary>
    public class NotificationPreferenceInfo : EntityRecord
    {
        public string UserKey { get; set; }
        public NotificationType Type { get; set; }
        public NotificationEvent Event { get; set; }
        public NotificationFrequency Frequency { get; set; }
        /// <summary>Time of day a daily notification is sent.</summary>
        public DateTime PreferedTime { get; set; }
        public bool Enabled { get; set; }
        public List<TestOrderRecipient> Recipients { get; set; }
    }
}
