using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Request;
using ALDANIX.Business.Responses;
using ALDANIX.Business.SupportClasses;
using ALDANIX.Repository.quaroMex;
using Xunit;

namespace LabWebPortal.Tests
{
    /// <summary>The user store: lockout, password policy and history, registration, profile (J15).</summary>
    [Collection("Portal")]
    public class UserStoreTests
    {
        [Fact]
        public void UserIsLockedOutAfterTheAllowedFailedLogins()
        {
            using var portal = new Portal();
            // With a limit of 2, the first wrong password is refused and the second one locks the
            // user.
            portal.Get<PasswordPolicyRepository>().SetPasswordPolicy(new PasswordPolicy { MaxFailedLoginAttempts = 2 });
            var users = portal.Get<UsersRepository>();
            users.Add(new UserInfo { UserName = "jdoe", EmailAddress = "jdoe@lab.test", Status = UserStatus.Active }, "Secret#123");

            Assert.Equal(LoginResult.BadCredentials, users.Login("jdoe", "wrong").Result);
            Assert.Equal(LoginResult.UserLocked, users.Login("jdoe", "wrong").Result);
            // Once locked, even the right password fails, as the user no longer counts as active.
            Assert.Equal(LoginResult.IsNotActive, users.Login("jdoe", "Secret#123").Result);
        }

        [Fact]
        public void PasswordPolicyAndHistoryRefuseAPassword()
        {
            using var portal = new Portal();
            // With a history of 3, the user's recent passwords are refused as new ones.
            var policy = new PasswordPolicy { RestrictPassword = true, MinPasswordLength = 8, EnforcePasswordHistory = 3, PasswordMask = "AAAAAAS000" };
            var policies = portal.Get<PasswordPolicyRepository>();
            policies.SetPasswordPolicy(policy);
            // "short" is under the minimum length of 8.
            Assert.NotEmpty(policies.ValidatePasswordPolicy("short", "jdoe"));
            Assert.Empty(policies.ValidatePasswordPolicy("Secret#123", "jdoe"));
            var users = portal.Get<UsersRepository>();

            var user = new UserInfo { UserName = "jdoe", Status = UserStatus.Active };
            users.Add(user, "Secret#123");
            Assert.True(users.ChangePassword(user, "Secret#123", "Other#456"));
            Assert.NotEmpty(users.ValidatePasswordHistory(user, "Secret#123", policy));
            Assert.Empty(users.ValidatePasswordHistory(user, "Fresh#789", policy));
            // An unknown key gives false rather than throwing.
            Assert.False(users.ChangePassword(new UserInfo { Key = "NOBODY" }, "Secret#123", "Other#456"));
            // The overload without the old password must not throw for an unknown key either.
            users.ChangePassword(new UserInfo { Key = "NOBODY" }, "Other#456");
        }

        [Fact]
        public void StoredMd5PasswordStillVerifiesAndANewOneIsNotMd5()
        {
            using var portal = new Portal();
            var users = portal.Get<UsersRepository>();
            var user = new UserInfo { UserName = "jdoe", Status = UserStatus.Active };
            users.Add(user, "Secret#123");
            var item = users.GetCompleteUser(user.Key);
            var salt = new byte[32];
            // A password stored as an MD5 digest of the salt followed by the UTF-32 bytes of the
            // password, both in base64.
            item.Password = new PasswordItem { PasswordSalt = Convert.ToBase64String(salt), Password = Convert.ToBase64String(MD5.HashData(salt.Concat(Encoding.UTF32.GetBytes("Secret#123")).ToArray())) };
            users.AddOrUpdate(item);

            // The old password must still verify against the MD5 record for the change to succeed.
            Assert.True(users.ChangePassword(user, "Secret#123", "Other#456"));
            // A single MD5 digest is 16 bytes.
            Assert.NotEqual(16, Convert.FromBase64String(users.GetCompleteUser(user.Key).Password.Password).Length);
        }

        [Fact]
        public void RegisteredUserLogsInByClientKeyAndKeepsItsProfile()
        {
            using var portal = new Portal();
            var users = portal.Get<UsersRepository>();
            Assert.True(users.Register(new UserInfo { EmailAddress = "amy@lab.test", Password = "Secret#123", ClientKey = "sso-7" }).Result);
            // Registration by e-mail alone makes the address the user name.
            var user = portal.Get<IUserRepository>().FindByUserName("amy@lab.test");
            user.Status = UserStatus.Active;
            users.Update(user);

            // Registered as "sso-7" and found as "SSO-7", so client keys match regardless of case.
            var login = users.LoginByClientKey("SSO-7");
            Assert.Equal(LoginResult.Success, login.Result);
            users.SetUserProfile(login.User, new UserProfileRequest { FirstName = "Amy", NotificationSettings = new NotificationSettings() });
            Assert.Equal("Amy", users.FillUserProfile(login.User).FirstName);
        }

        [Fact]
        public void UserIsSavedBesideAStoreEntryWithNoUser()
        {
            using var portal = new Portal();
            var users = portal.Get<UsersRepository>();
            users.AddOrUpdate(new UserItem { Key = "LOST" }, false); // the store lists it before U1

            users.Add(new UserInfo { Key = "U1", UserName = "jdoe", Status = UserStatus.Active }, "Secret#123");
            var user = users.FindByUserName("jdoe");
            user.FullName = "John Doe";
            users.Update(user);
            // Read back through UserInfoRepository, so the update must have reached the user's own
            // record and not the entry without a user.
            Assert.Equal("John Doe", portal.Get<UserInfoRepository>().Find(user.Key).FullName);
        }
    }
}
