using ALDANIX.Business.Responses;

namespace ALDANIX.Business.Request
{
    /// <summary>The profile fields and notification preferences a user saves.</summary>
    public class UserProfileRequest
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
        /// <summary>
        /// Has no initializer, so it is null unless sent. Check it before reading its members.
        /// </summary>
        public NotificationSettings NotificationSettings { get; set; }
    }
}
