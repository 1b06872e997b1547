using System;

namespace ALDANIX.Business.SupportClasses
{
    /// <summary>
    /// The rules a password must follow and how long passwords and idle users last. A null or
    /// zero limit is not enforced.
    /// </summary>
    public class PasswordPolicy
    {
        /// <summary>Whether the character rules below are checked at all.</summary>
        public bool RestrictPassword { get; set; }
        public int? MinPasswordLength { get; set; }
        public int? MaxPasswordLength { get; set; }
        public int? MinNumericCharacters { get; set; }
        public int? MinAlphaCharacters { get; set; }
        public int? MinLowerCaseCharacters { get; set; }
        public int? MinUpperCaseCharacters { get; set; }
        public int? MinSpecialCharacters { get; set; }
        /// <summary>Replaces the default set of special characters.</summary>
        public string SpecialCharactersSet { get; set; }
        /// <summary>One letter per character: A alpha, 0 digit, X alphanumeric, S special.</summary>
        public string PasswordMask { get; set; }
        public int? MaxConsecutiveUserNameChars { get; set; }
        /// <summary>How many of the latest passwords may not be used again.</summary>
        public int? EnforcePasswordHistory { get; set; }
        public int? MaxFailedLoginAttempts { get; set; }
        public bool LimitedLifetime { get; set; }
        public int? LifetimeDays { get; set; }
        /// <summary>Days after LifetimeDays during which an old password still logs in.</summary>
        public int? GracePeriodDays { get; set; }
        public int? InactiveUserLifetimeDays { get; set; }
        public int? InactiveUserGracePeriodDays { get; set; }
    }

    /// <summary>A request to recover a user's password.</summary>
    public class PasswordRecovery
    {
        public string Key { get; set; }
        public string UserKey { get; set; }
        public DateTime CreationDate { get; set; }
        public bool IsExpired { get; set; }
    }
}
