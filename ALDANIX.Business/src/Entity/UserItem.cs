using System;
using System.Collections.Generic;
using ALDANIX.Business.SupportClasses;

namespace ALDANIX.Business.Entity
{
    /// <summary>
    /// A stored user: the user's details together with the password, its history and policy.
    /// The search fields (UserName, UserKey, ...) are read from User, so they are always in step
    /// with it and can be indexed and filtered on.
    /// </summary>
    public class UserItem : EntityRecord
    {
        public UserInfo User { get; set; }
        public PasswordItem Password { get; set; }
        public List<PasswordItem> PasswordHistory { get; set; } = new List<PasswordItem>();
        public PasswordPolicy PasswordPolicy { get; set; }

        public string UserName => User?.UserName;
        /// <summary>The user name in upper case, for case-insensitive lookups.</summary>
        public string UserNameUpper => User?.UserName?.ToUpper();
        /// <summary>The e-mail address, or empty when the user has none.</summary>
        public string UserEmail => User?.EmailAddress ?? string.Empty;
        public string UserKey => User?.Key;
        public string UserClientKey => User?.ClientKey;
        public string UserClientKeyUpper => User?.ClientKey?.ToUpper();
        public string FacilityKey => User?.FacilityKey;
    }

    /// <summary>A salted password hash and when it was set.</summary>
    public class PasswordItem
    {
        public string Password { get; set; }
        public string PasswordSalt { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
