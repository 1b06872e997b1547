using System;
using System.Collections.Generic;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Entity;
using ALDANIX.Business.SupportClasses;

namespace ALDANIX.Business
{
    /// <summary>A portal user as the program shows and passes it around.</summary>
    public class UserInfo : EntityRecord
    {
        /// <summary>
        /// Announcement text swaps "&lt;#Name&gt;" for the value of each public property of the
        /// user's runtime type. Renaming a property here breaks placeholders that use the old name.
        /// </summary>
        public string UserName { get; set; }
        public string Password { get; set; }
        public string PasswordConfirmation { get; set; }
        public string TempPassword { get; set; }
        public string EmailAddress { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string FullName { get; set; }
        public string AddressingName { get; set; }
        public string UserTitle { get; set; }
        public string Department { get; set; }
        public string Address { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string County { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string PhoneMain { get; set; }
        public string Fax { get; set; }
        public string EpiState { get; set; }
        public string LimsUserId { get; set; }
        public string SupervisorName { get; set; }
        public string SupervisorEmail { get; set; }
        public string OrganizationKey { get; set; }
        public string OrganizationText { get; set; }
        public string FacilityKey { get; set; }
        public string FacilityName { get; set; }
        public FacilityInfo RequestedOrganization { get; set; }
        public string RequestedOrganizationKey { get; set; }
        public object TestsRequested { get; set; }
        public bool IsAdmin { get; set; }
        /// <summary>
        /// True on a new user; the other flags start false.
        /// </summary>
        public bool AllowLogin { get; set; } = true;
        /// <summary>
        /// Starts as NewUser, and UserType starts as Customer, the first members of their enums.
        /// </summary>
        public UserStatus Status { get; set; }
        public UserType UserType { get; set; }
        public string DefaultRoleKey { get; set; }
        public RoleInfo DefaultRole { get; set; }
        public List<string> Roles { get; set; } = new List<string>();
        public List<string> AssociatedFacilities { get; set; } = new List<string>();
        public List<string> AssociatedEpiFacilities { get; set; } = new List<string>();
        public List<string> AssociatedEpiCities { get; set; } = new List<string>();
        public List<string> AssociatedEpiCounties { get; set; } = new List<string>();
        public List<string> AssociatedEpiStates { get; set; } = new List<string>();
        public List<string> AssociatedEpiPrograms { get; set; } = new List<string>();
        /// <summary>
        /// Starts empty, with case-sensitive keys.
        /// </summary>
        public Dictionary<string, string> AdditionalInformation { get; set; } = new Dictionary<string, string>();
        public int FailedLoginAttempts { get; set; }
        public DateTime LastLoginDate { get; set; }
        public DateTime LastPasswordUpdate { get; set; }
        public DateTime LastUpdateStamp { get; set; }
        public bool MustChangePassword { get; set; }
        public bool OnInactivityGracePeriod { get; set; }
        public bool RetiredByInactivity { get; set; }
    }

    /// <summary>A signed-in session of a user.</summary>
    public class SessionInfo
    {
        public string SessionId { get; set; }
        public UserInfo User { get; set; }
        public UserInfo AdminUser { get; set; }
        /// <summary>
        /// Local time, not UTC, taken when the object is made.
        /// </summary>
        public DateTime LastActionStamp { get; set; } = DateTime.Now;
        public string UserLocalTime { get; set; }
        public string UserLocalTimeZone { get; set; }
        public string UserLocalTimeZoneId { get; set; }
    }

    /// <summary>Entity names and the repository types that store them.</summary>
    public class RepositoryListing
    {
        /// <summary>
        /// Keys ignore case, so "sample" and "Sample" find the same type. Setting a dictionary made
        /// without this comparer loses that.
        /// </summary>
        public Dictionary<string, string> RepoTypes { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Get(string entityName)
        {
            // A Dictionary lookup throws on a null key. This returns null instead, just as it does
            // for an unknown name.
            if (entityName == null) return null;
            return RepoTypes.TryGetValue(entityName, out var typeName) ? typeName : null;
        }
    }

    /// <summary>Entity names the code reaches repositories by.</summary>
    public static class EntityNames
    {
        /// <summary>
        /// Looked up through RepositoryListing, where case does not matter.
        /// </summary>
        public const string Sample = "Sample";
    }

    public class MaintenanceModeException : Exception
    {
        public MaintenanceModeException() : base("The system is in maintenance mode.") { }
    }

    public class EntityDuplicationException : Exception
    {
        public EntityDuplicationException() : base("The record already exists.") { }
        /// <summary>
        /// Replaces the fixed text of the other constructor.
        /// </summary>
        public EntityDuplicationException(string message) : base(message) { }
    }
}
