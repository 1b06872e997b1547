using System.Collections.Generic;
using ALDANIX.Business.Entity;

namespace ALDANIX.Business.Responses
{
    /// <summary>A user's profile with the notification choices offered to them.</summary>
    public class UserProfileResponse
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Address { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string County { get; set; }
        public string ZipCode { get; set; }
        public string PhoneMain { get; set; }
        public string Fax { get; set; }
        public string Department { get; set; }
        public string EmailAddress { get; set; }
        public string UserTitle { get; set; }
        public List<string> Roles { get; set; }
        /// <summary>One entry per facility, with its "name" and "limsId".</summary>
        public List<Dictionary<string, string>> AssociatedFacilities { get; set; }
        public NotificationSettings NotificationSettings { get; set; }
        /// <summary>Display name to value of each frequency, type, event offered.</summary>
        public List<KeyValuePair<string, object>> NotificationFrequencies { get; set; }
        public List<KeyValuePair<string, object>> NotificationTypes { get; set; }
        public List<KeyValuePair<string, object>> NotificationEvents { get; set; }
        /// <summary>The allowed recipients, each as { Key, Text }.</summary>
        public List<object> Recipients { get; set; }
    }

    /// <summary>The profiles of the users who share the asking user's organizations.</summary>
    public class OrganizationsUsersResponse
    {
        public List<UserProfileResponse> OrganizationsUsers { get; set; }
    }

    /// <summary>A user's notification preferences.</summary>
    public class NotificationSettings
    {
        public List<NotificationPreferenceInfo> Notifications { get; set; } = new List<NotificationPreferenceInfo>();
    }
}
