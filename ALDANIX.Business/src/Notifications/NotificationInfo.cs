using System;
using System.Collections.Generic;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Enums;

namespace ALDANIX.Business.Notifications
{
    /// <summary>
    /// A queued notification: what it is about, who gets it and when. Sent either as an e-mail or
    /// by the repository method named in SendRepo/SendMethod.
    /// </summary>
    public class NotificationInfo : EntityRecord
    {
        /// <summary>Entity name to record key of each record the notification is about.</summary>
        public Dictionary<string, string> AttachedToEntities { get; set; } = new Dictionary<string, string>();
        public string Template { get; set; }
        public string NotificationPreferenceKey { get; set; }
        public string SendRepo { get; set; }
        public string SendMethod { get; set; }
        public string FacilityName { get; set; }
        public string SubjectKey { get; set; }
        public NotificationType Type { get; set; }
        public NotificationEvent Event { get; set; }
        public NotificationFrequency Frequency { get; set; }
        public DateTime TimeToSend { get; set; }
        public DateTime PreferedTime { get; set; }
        public string UserName { get; set; }
        public string SendTo { get; set; }
        public NotificationStatus Status { get; set; }
    }
}
