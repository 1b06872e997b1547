/*
 * Stores portal user accounts, each kept as a record that wraps the user profile together with its
 * current password hash, a password history and a password policy. Registration, login, profile
 * edits and password changes all read a record through the inherited fetch helpers, change it in
 * memory and write the whole record back with an upsert. Most profile updates also refresh the
 * shared "Users" entity cache. Login chains several steps: find the user, check status, verify the
 * password, check its age, then fill in role and facility data before saving. The periodic dump
 * pass applies the inactivity rules from the password policy, moving idle users into a grace
 * period and then into retirement, with email notices.
 */
using Hangfire.Logging;
using ALDANIX.Business;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Request;
using ALDANIX.Business.Responses;
using ALDANIX.Business.Settings;
using ALDANIX.Business.SupportClasses;
using ALDANIX.Repository.quaroMex.DatabaseDrivers;
using ALDANIX.Repository.quaroMex.Jobs;
using ALDANIX.Repository.quaroMex.Migration;
using ALDANIX.Repository.quaroMex.SystemTask;
using ALDANIX.Repository.quaroMex.Extensions;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using LiteDB;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALDANIX.Repository.quaroMex
{
    public class UsersRepository : Repository<UserItem>, IUserRepository
    {
        /// <summary>
        /// Each of these repositories is resolved from the service provider on every access rather
        /// than cached. GetRequiredService throws if a repository is not registered.
        /// </summary>
        private RolesRepository RolesRepo => Services.GetRequiredService<RolesRepository>();
        private UserInfoRepository UserInfoRepository => Services.GetRequiredService<UserInfoRepository>();
        private PasswordPolicyRepository PasswordPolicyRepo => Services.GetRequiredService<PasswordPolicyRepository>();
        private FacilityRepository FacilityRepo => Services.GetRequiredService<FacilityRepository>();

        /// <summary>
        /// Resolved with GetService, so this is null when no extension service is registered. The
        /// email senders below call it without a check.
        /// </summary>
        private ExtensionService Extensions => Services.GetService<ExtensionService>();

        private LoginPageRepository LoginPageRepo => Services.GetRequiredService<LoginPageRepository>();

        private DateTime UpdateStamp = DateTime.MinValue;

        /// <summary>
        /// The indexed fields back the FetchFirst lookups used below, such as UserNameUpper for
        /// login and UserClientKeyUpper for client-key login. An empty store is seeded with the
        /// built-in admin account so the first login is possible.
        /// </summary>
        protected override void AfterStartup()
        {
            AddIndex("UserNameUpper");
            AddIndex("UserName");
            AddIndex("FacilityKey");
            AddIndex("UserKey");
            AddIndex("UserClientKeyUpper");
            if (LookupCount() == 0)
            {
                SetupAdminUser();
            }
        }

        protected override int PriorityOfSync => 400;


        /// <summary>
        /// After the base dump, runs the inactivity sweep. It returns early unless a policy exists
        /// with a nonzero InactiveUserLifetimeDays. Example with lifetime 90 and grace 10: a user
        /// last seen 95 days ago is flagged for the grace period and emailed once, and at 101 days
        /// is retired.
        /// </summary>
        public override void Dump()
        {
            base.Dump();
            var policy = PasswordPolicyRepo.GetPasswordPolicy();
            if (policy == null) return;
            if (policy.InactiveUserLifetimeDays == null || policy.InactiveUserLifetimeDays == 0) return;
            var users = GetAll();
            foreach (var user in users)
            {
                // Users who are not active, the two built-in admin names, admins, users who never
                // logged in, and users already retired by inactivity are all left alone.
                if (user.User.Status != UserStatus.Active) continue;
                if (user.UserNameUpper == "ALDANIX_ADMIN" || user.UserNameUpper == "LWPADMIN") continue;
                if (user.User.IsAdmin) continue;
                if (user.User.LastLoginDate == DateTime.MinValue) continue;
                if (user.User.RetiredByInactivity) continue;
                // With no grace period configured, a user is retired as soon as the lifetime
                // passes, with no warning email first.
                if (policy.InactiveUserGracePeriodDays == null || policy.InactiveUserGracePeriodDays == 0)
                {
                    if (user.User.LastLoginDate.AddDays(policy.InactiveUserLifetimeDays.Value) < DateTime.Now)
                    {
                        user.User.OnInactivityGracePeriod = false;
                        user.User.RetiredByInactivity = true;
                        user.User.Status = UserStatus.Retired;
                        // The emails run on the thread pool and are not awaited, so a failed send
                        // does not stop the sweep. The status change is persisted by the Update
                        // call that follows.
                        Task.Run(() => SendUserInactivityRetiredEmailToUser(user.User));
                        Task.Run(() => SendUserInactivityRetiredEmailToAdmin(user.User));
                        Update(user.User);
                    }
                    continue;
                }

                // The hard cutoff is lifetime plus grace. Passing only the lifetime puts the user
                // into the grace period instead.
                var lifetimeDays = policy.InactiveUserLifetimeDays.Value + policy.InactiveUserGracePeriodDays.Value;
                if (user.User.LastLoginDate.AddDays(lifetimeDays) < DateTime.Now)
                {
                    user.User.OnInactivityGracePeriod = false;
                    user.User.RetiredByInactivity = true;
                    user.User.Status = UserStatus.Retired;
                    Task.Run(() => SendUserInactivityRetiredEmailToUser(user.User));
                    Task.Run(() => SendUserInactivityRetiredEmailToAdmin(user.User));
                    Update(user.User);
                }
                else if (!user.User.OnInactivityGracePeriod)
                {
                    if (user.User.LastLoginDate.AddDays(policy.InactiveUserLifetimeDays.Value) < DateTime.Now)
                    {
                        user.User.OnInactivityGracePeriod = true;
                        Task.Run(() => SendUserInactivityGracePeriodEmailToUser(user.User));
                        Update(user.User);
                    }
                }
            }
        }

        /// <summary>
        /// Returns profiles of every user who shares at least one associated facility with the
        /// given user, including that user. Each match is rebuilt through FillUserProfile, which
        /// reloads it from the store.
        /// </summary>
        public OrganizationsUsersResponse OrganizationsUsers(UserInfo user)
        {
            var result = Fetch(v =>
                v.User.AssociatedFacilities.Any(f => user.AssociatedFacilities.Any(org => org == f)));
            var users = result.Select(u => FillUserProfile(u.User));
            return new OrganizationsUsersResponse
            {
                OrganizationsUsers = new List<UserProfileResponse>(users)
            };
        }

        /// <summary>
        /// Creates a new record with a fresh salted hash and a one-entry password history. A
        /// missing key is replaced by an upper-case GUID so it matches the upper-cased key lookups
        /// used by Update and GetCompleteUser. The record is upserted with journaling off and then
        /// mirrored into the "Users" cache.
        /// </summary>
        public void Add(UserInfo user, string password)
        {
            if (String.IsNullOrEmpty(user.Key))
            {
                user.Key = Guid.NewGuid().ToString().ToUpper();
            }

            var item = new UserItem
            {
                Key = user.Key,
                User = user,
                PasswordPolicy = new PasswordPolicy(),
                Password = new PasswordItem(),
                PasswordHistory = new List<PasswordItem>()
            };

            // The private overload only changes the record in memory. Persisting it is left to the
            // upsert that follows.
            ChangePassword(item, password);
            var request = new UpsertRequest
            {
                Item = JObject.FromObject(item),
                RepositoryName = EntityName,
                RecordJournal = false
            };
            base.Update(request);
            Entities.AddOrUpdate("Users", user);
        }

        public UserInfo FindByUserName(string userName)
        {
            // The lookup is case-insensitive because it matches the upper-cased name against the
            // UserNameUpper index. It returns null when no user matches.
            var completeUser = FetchFirst("UserNameUpper", userName.ToUpper());
            return completeUser?.User;
        }

        /// <summary>
        /// Filters on UserClientKey with an exact match, unlike LoginByClientKey, which uses the
        /// upper-cased index. It returns null when nothing matches.
        /// </summary>
        public UserInfo FindUserByClientKey(string key)
        {
            var lookupRequest = new FieldFilterInfo
            {
                FieldName = "UserClientKey",
                Operator = Operator.Eq,
                Values = new List<object> { key }
            };
            var data = Lookup(new List<FieldFilterInfo> { lookupRequest });
            if (!data.Any()) return null;
            return data.FirstOrDefault()?.User;
        }

        /// <summary>
        /// Also fills DefaultRole on each returned user from the roles repository. If the role key
        /// is unknown, DefaultRole is set to whatever Find returns for it.
        /// </summary>
        public List<UserInfo> FindByUserFacility(string facilityKey)
        {
            var result = Fetch(x => x.User.AssociatedFacilities.Contains(facilityKey))
                .Select(u => u.User).ToList();
            result.ForEach(u => u.DefaultRole = RolesRepo.Find(u.DefaultRoleKey));
            return result;
        }

        /// <summary>
        /// The key is upper-cased before matching, so callers may pass a GUID key in any case.
        /// </summary>
        public UserItem GetCompleteUser(string key)
        {
            return FetchFirst(x => x.Key == key.ToUpper());
        }

        /// <summary>
        /// Replaces only the profile part of the stored record. The password, history and policy
        /// are kept as they are. If no record has the upper-cased key, nothing is written and the
        /// cache is left untouched.
        /// </summary>
        public void Update(UserInfo item)
        {
            var completeUser = FetchFirst(x => x.UserKey == item.Key.ToUpper());
            if (completeUser != null)
            {
                completeUser.User = item;
                var request = new UpsertRequest
                {
                    Item = JObject.FromObject(completeUser),
                    RepositoryName = EntityName,
                    RecordJournal = false
                };
                base.Update(request);
                Entities.AddOrUpdate("Users", item);
            }
        }

        /// <summary>
        /// Sets a new password without checking the old one, matching the key exactly as given. An
        /// unknown user is ignored. Unlike Update, this does not touch the "Users" cache.
        /// </summary>
        public void ChangePassword(UserInfo user, string password)
        {
            var completeUser = FetchFirst(x => x.UserKey == user.Key);
            if (completeUser == null)
                return;

            ChangePassword(completeUser, password);

            var request = new UpsertRequest
            {
                Item = JObject.FromObject(completeUser),
                RepositoryName = EntityName,
                RecordJournal = false
            };
            base.Update(request);
        }

        /// <summary>
        /// Matches the key exactly, with no case change. FillUserProfile and SetUserProfile use
        /// this and then read .User from the result.
        /// </summary>
        public UserItem FindByUserKey(string userKey)
        {
            return FetchFirst(x => x.UserKey == userKey);
        }

        /// <summary>
        /// Returns false both when the user is unknown and when the old password does not match. In
        /// either case nothing is written.
        /// </summary>
        public bool ChangePassword(UserInfo user, string oldPassword, string newPassword)
        {
            var completeUser = FetchFirst(x => x.UserKey == user.Key);
            if (completeUser != null)
            {
                // The old password is hashed with the stored salt, so a legacy MD5 salt and a
                // PBKDF2 salt both verify through EncryptPassword.
                var previousPassword = EncryptPassword(oldPassword, completeUser.Password.PasswordSalt);
                if (previousPassword != completeUser.Password.Password)
                {
                    return false;
                }

                ChangePassword(completeUser, newPassword);
                var request = new UpsertRequest
                {
                    Item = JObject.FromObject(completeUser),
                    RepositoryName = EntityName,
                    RecordJournal = false
                };
                base.Update(request);
            }

            return completeUser != null;
        }

        public LoginResponse Login(string userName, string password)
        {
            // An empty or null password is rejected here. Without this check it would reach
            // LoginUser as null and skip password checking altogether.
            if (String.IsNullOrEmpty(password))
            {
                return new LoginResponse
                {
                    Result = LoginResult.BadCredentials
                };
            }

            return LoginUser(userName, password);
        }

        /// <summary>
        /// Logs in without any password check, lockout or lifetime check. LastLoginDate is not
        /// updated on this path.
        /// </summary>
        public LoginResponse Login(string userName)
        {
            return LoginUser(userName);
        }

        /// <summary>
        /// Looks the user up through the upper-cased client key index and then logs in by user name
        /// through the password-less path.
        /// </summary>
        public LoginResponse LoginByClientKey(string clientKey)
        {
            var user = FetchFirst("UserClientKeyUpper", clientKey.ToUpper());
            if (user == null)
            {
                return new LoginResponse
                {
                    User = null,
                    Result = LoginResult.UnknownUser
                };
            }

            return LoginUser(user.UserName);
        }

        private LoginResponse LoginUser(string userName, string password = null)
        {
            // The default result is IsNotActive, which is returned unchanged when the account is
            // inactive or login is not allowed.
            var response = new LoginResponse
            {
                User = null,
                Result = LoginResult.IsNotActive
            };
            var completeUser = FetchFirst("UserNameUpper", userName.ToUpper());   
            if (completeUser == null)
            {
                return new LoginResponse
                {
                    User = null,
                    Result = LoginResult.UnknownUser
                };
            }

            var user = completeUser.User;
            if (user.Status != UserStatus.Active || !user.AllowLogin)
            {
                return response;
            }

            var type = user.UserType;
            if (password != null)
            {
                // Both helpers write the outcome into the shared response. Example: a correct
                // password on an expired account gets Successful from the first check, then
                // Expired from the second.
                if (!IsPasswordValid(completeUser, password, ref response))
                {
                    return response;
                }

                if (!CheckPasswordLifetime(completeUser, ref response))
                {
                    return response;
                }
                
            }

            if (user.Status == UserStatus.Active)
            {
                response.Result = LoginResult.Successful;
                response.User = user;
                // DefaultRole, IsAdmin and LastPasswordUpdate are set on the in-memory user before
                // it is saved, so they are persisted too. An admin default role turns IsAdmin on
                // but never turns it off.
                user.DefaultRole = RolesRepo.Find(user.DefaultRoleKey);
                user.LastPasswordUpdate = completeUser.Password.DateAdded;
                if (user.DefaultRole?.IsAdmin == true)
                {
                    user.IsAdmin = true;
                }

                // A missing facility name is filled from the facility repository and saved at
                // once. The final Update saves it again along with the other login changes.
                if (String.IsNullOrEmpty(user.FacilityName))
                {
                    user.FacilityName = FacilityRepo.Find(user.FacilityKey)?.Name;
                    Update(user);
                }

                if (password != null)
                {
                    user.LastLoginDate = DateTime.Now;
                }

                // Any successful login ends a pending inactivity grace period and clears the
                // inactivity-retired flag.
                user.OnInactivityGracePeriod = false;
                user.RetiredByInactivity = false;

                SetEPIFacilities(user);

                Update(user);
            }

            return response;
        }

        /// <summary>
        /// The email address becomes the user name, so both checks guard the same value. The email
        /// check is case-insensitive and the name check works on upper case. The first conflict
        /// found returns a failure message and nothing is created.
        /// </summary>
        public MessageResponse Register(UserInfo request)
        {
            MessageResponse response = new MessageResponse();
            var newUserName = request.EmailAddress;
            if (FindByUserEmail(request.EmailAddress) != null)
            {
                response.Result = false;
                response.Message = "User with this email (" + request.EmailAddress + ")  already exists!";
                return response;
            }
            
            if (FindByUserName(newUserName) != null)
            {
                response.Result = false;
                response.Message = "User with this UserName (" + newUserName + ") already exists!";
                return response;
            }

            if (Settings.SSOSettings.UseSSO)
            {
                // did this to stop dupe passwords across tenants.
                // its impossible for SSO Admins to change our password stored in the DB.
                request.Password = "2!2SF" + Guid.NewGuid().ToString().Replace("-","").Substring(0,15);
            }
            // Any policy violations are joined into one message, and no user is created.
            var validateResults = PasswordPolicyRepo.ValidatePasswordPolicy(request.Password, newUserName);
            if (validateResults.Any())
            {
                response.Result = false;
                response.Message = string.Join(", ", validateResults);
                return response;
            }

            // Only the listed request fields are copied, so roles, facilities and admin flags from
            // the request are never taken. New accounts start as NewUser with the Customer type.
            var user = new UserInfo
            {
                UserName = newUserName,
                Address = request.Address,
                Address2 = request.Address2,
                City = request.City,
                EmailAddress = request.EmailAddress,
                Fax = request.Fax,
                Department = request.Department,
                FirstName = request.FirstName,
                LastName = request.LastName,
                PhoneMain = request.PhoneMain,
                State = request.State,
                County = request.County,
                UserTitle = request.UserTitle,
                SupervisorName = request.SupervisorName,
                SupervisorEmail = request.SupervisorEmail,
                ZipCode = request.ZipCode,
                LimsUserId = request.LimsUserId,
                ClientKey = request.ClientKey,
                //So this doesnt come with big roles like admin and lab lead
                Status = UserStatus.NewUser,
                UserType = UserType.Customer,
                TestsRequested = request.TestsRequested,
                AssociatedEpiStates = request.AssociatedEpiStates,
                AssociatedEpiCounties = request.AssociatedEpiCounties,
                AssociatedEpiCities = request.AssociatedEpiCities,
                AssociatedEpiPrograms = request.AssociatedEpiPrograms,
                EpiState = request.EpiState
            };
            if (!string.IsNullOrEmpty(request.OrganizationText))
            {
                user.AdditionalInformation.Add("Organization(SAW)", request.OrganizationText);
            }
            user.LastUpdateStamp = DateTime.UtcNow;

            // An organization key takes precedence. The free-form RequestedOrganization is kept
            // only when no key was supplied.
            if (!string.IsNullOrEmpty(request.OrganizationKey))
            {
                user.RequestedOrganizationKey = request.OrganizationKey;
            }
            else if (request.RequestedOrganization != null)
            {
                user.RequestedOrganization = request.RequestedOrganization;
            }

            // Add hashes the password with a new salt and upserts the record. The method always
            // reports success once this point is reached.
            Add(user, request.Password);
            response.Result = true;
            return response;
        }

        /// <summary>
        /// The profile is rebuilt from the stored record found by key, not from the caller's
        /// object. Role keys with no matching role are dropped silently, and notification
        /// preferences are loaded by user key.
        /// </summary>
        public UserProfileResponse FillUserProfile(UserInfo user)
        {
            user = FindByUserKey(user.Key).User;
            UserProfileResponse profile = new UserProfileResponse
            {
                FirstName = user.FirstName,
                LastName = user.LastName,
                Address = user.Address,
                Address2 = user.Address2,
                City = user.City,
                State = user.State,
                County = user.County,
                ZipCode = user.ZipCode,
                PhoneMain = user.PhoneMain,
                Fax = user.Fax,
                Department = user.Department,
                EmailAddress = user.EmailAddress,
                UserTitle = user.UserTitle
            };

            if (user.AssociatedFacilities.Any())
            {
                SetProfileFacilities(user.AssociatedFacilities, profile);
            }

            profile.Roles = new List<string>();
            foreach (var roleKey in user.Roles)
            {
                var role = RolesRepo.Find(roleKey);
                if(role != null)
                    profile.Roles.Add(role.Name);
            }

            var retVal = Entities.Lookup("NotificationPreference",
                new List<FieldFilterInfo>
                {
                    new FieldFilterInfo { FieldName = "UserKey", Operator = Operator.Eq, Values = new List<object> { user.Key } }
                });
            var result = retVal.Select(t => (NotificationPreferenceInfo)t);
            profile.NotificationSettings = new NotificationSettings
            {
                Notifications = new List<NotificationPreferenceInfo>(result)
            };
            return profile;
        }

        /// <summary>
        /// Duplicate facility keys are collapsed, and keys with no FacilityInfo in the entity store
        /// are skipped. Each facility becomes a dictionary with "name" and "limsId" entries.
        /// </summary>
        private void SetProfileFacilities(List<string> associated, UserProfileResponse profile)
        {
            var facilitities = new List<Dictionary<string, string>>();

            foreach (var facilityKey in associated.Distinct())
            {
                var org = Entities.Get("Facility", facilityKey) as FacilityInfo;
                if (org == null) continue;
                facilitities.Add(new Dictionary<string, string>
                {
                    { "name", org.Name },
                    { "limsId", org.LimsId }
                });
            }

            profile.AssociatedFacilities = facilitities;
        }
        
        /// <summary>
        /// Copies the editable profile fields onto the stored user. It then reconciles stored
        /// notification preferences against the incoming list, choosing a branch by comparing their
        /// counts. The user is saved last, whatever branch was taken.
        /// </summary>
        public void SetUserProfile(UserInfo user, UserProfileRequest profile)
        {
            var userInfo = FindByUserKey(user.Key).User;

            userInfo.FirstName = profile.FirstName;
            userInfo.LastName = profile.LastName;
            userInfo.Address = profile.Address;
            userInfo.Address2 = profile.Address2;
            userInfo.City = profile.City;
            userInfo.State = profile.State;
            userInfo.County = profile.County;
            userInfo.ZipCode = profile.ZipCode;
            userInfo.PhoneMain = profile.PhoneMain;
            userInfo.Fax = profile.Fax;
            userInfo.Department = profile.Department;
            userInfo.EmailAddress = profile.EmailAddress;
            userInfo.UserTitle = profile.UserTitle;

            var retVal = Entities.Lookup("NotificationPreference",
                new List<FieldFilterInfo>
                {
                    new FieldFilterInfo { FieldName = "UserKey", Operator = Operator.Eq, Values = new List<object> { user.Key } }
                });
            var list = retVal.Select(t => (NotificationPreferenceInfo)t).ToList();

            // More preferences are stored than were sent, so stored ones whose key is absent from
            // the request are deleted. Incoming changes to the remaining ones are not saved in
            // this branch.
            if (list.Count() > profile.NotificationSettings.Notifications.Count)
            {
                foreach (var item in list)
                {
                    if (profile.NotificationSettings.Notifications.Any(n => n.Key == item.Key)) continue;
                    Entities.Delete("NotificationPreference", item.Key);
                }
            }

            // More preferences were sent than are stored, so every incoming preference is stamped
            // with the user key and upserted. New ones are added and existing ones are
            // overwritten.
            if (list.Count() < profile.NotificationSettings.Notifications.Count)
            {
                foreach (var item in profile.NotificationSettings.Notifications)
                {
                    item.UserKey = user.Key;
                    Entities.AddOrUpdate("NotificationPreference", item);
                }
            }

            // If they're the same, then we have a change on cadence where type and event is the same
            if (list.Count() == profile.NotificationSettings.Notifications.Count)
            {
                // Only acts when an incoming preference has no key yet. Example: stored A and B,
                // incoming A and a keyless X. B is missing from the request, so if X matches B on
                // frequency, type and event, X takes B's key and overwrites it; otherwise B is
                // deleted and X is added.
                var notCreated =
                    profile.NotificationSettings.Notifications.FirstOrDefault(i => String.IsNullOrEmpty(i.Key));

                if (notCreated != null)
                {
                    foreach (var item in list)
                    {
                        if (!profile.NotificationSettings.Notifications.Any(n => n.Key == item.Key))
                        {
                            if (notCreated.Frequency != item.Frequency || notCreated.Type != item.Type || notCreated.Event != item.Event)
                            {
                                Entities.Delete("NotificationPreference", item.Key);
                            }
                            else
                            {
                                notCreated.Key = item.Key;
                            }

                            notCreated.UserKey = user.Key;
                            Entities.AddOrUpdate("NotificationPreference", notCreated);
                        }
                        else
                        {
                            // The stored copy of a preference that is still present is saved back
                            // unchanged.
                            Entities.AddOrUpdate("NotificationPreference", item);
                        }
                    }
                }
            }
            
            Update(userInfo);
        }

        public UserInfo FindByUserEmail(string userEmail)
        {
            // Both sides are lower-cased, so the match ignores case. It returns null when no user
            // has that email.
            var completeUser = FetchFirst(x => x.UserEmail.ToLower() == userEmail.ToLower());
            return completeUser?.User;
        }

        public async Task SendUserInactivityRetiredEmailToUser(UserInfo user)
        {
            // The whole user is serialized and passed as template parameters. The template file
            // name is built from the client code.
            var dic = JObject.FromObject(user);
            var request = new EmailSendRequest
            {
                Subject = $"{Settings.ClientCode}: User Retired",
                Template = $"InactivityRetiredEmailToUser.{Settings.ClientCode}.txt",
                ToEmail = user.EmailAddress,
                ToFull = user?.AddressingName,
                Parameters = dic.ToObject<Dictionary<string, object>>()
            };
            await Extensions.SendEmail(request).ConfigureAwait(false);
        }

        public async Task SendUserInactivityRetiredEmailToAdmin(UserInfo user)
        {
            // The admin notice goes to the login page's client service address and is skipped when
            // none is configured.
            var loginPage = LoginPageRepo.Get();
            if (string.IsNullOrEmpty(loginPage.ClientServiceEmailAddress)) return;

            var dic = JObject.FromObject(user);
            var request = new EmailSendRequest
            {
                Subject = $"{Settings.ClientCode}: User Retired",
                Template = $"InactivityRetiredEmailToAdmin.{Settings.ClientCode}.txt",
                ToEmail = loginPage.ClientServiceEmailAddress,
                ToFull = "",
                Parameters = dic.ToObject<Dictionary<string, object>>()
            };
            await Extensions.SendEmail(request).ConfigureAwait(false);
        }

        public async Task SendUserInactivityGracePeriodEmailToUser(UserInfo user)
        {
            // The current password policy is added under a "policy" key so the template can show
            // its day counts.
            var policy = PasswordPolicyRepo.GetPasswordPolicy();
            var dic = JObject.FromObject(user);
            dic.Add("policy", JObject.FromObject(policy));
            var request = new EmailSendRequest
            {
                Subject = $"{Settings.ClientCode}: User Inactivity",
                Template = $"InactivityGracePeriodEmailToUser.{Settings.ClientCode}.txt",
                ToEmail = user.EmailAddress,
                ToFull = user?.AddressingName,
                Parameters = dic.ToObject<Dictionary<string, object>>()
            };
            await Extensions.SendEmail(request).ConfigureAwait(false);
        }

        /// <summary>
        /// Rebuilds the EPI lab list from scratch on every login, starting empty when no EpiState
        /// is set. Each later lookup narrows the earlier one and replaces its result. Example: with
        /// a state and counties but no cities, the list ends as active labs in that state within
        /// those counties.
        /// </summary>
        private void SetEPIFacilities(UserInfo user)
        {
            user.AssociatedEpiFacilities = new List<string>();
            if (String.IsNullOrEmpty(user.EpiState)) return;

            var lookupRequest = new FieldFilterInfo
            {
                FieldName = "State",
                Operator = Operator.In,
                Values = new List<object> { user.EpiState }
            };
            var result = Entities.Lookup("Facility",
                new List<FieldFilterInfo> {
                    lookupRequest,
                    new FieldFilterInfo
                    {
                        FieldName = "InternalType",
                        Operator = Operator.Eq,
                        Values = new List<object> { FacilityType.LAB }
                    },
                    new FieldFilterInfo
                    {
                        FieldName = "InternalStatus",
                        Operator = Operator.Eq,
                        Values = new List<object> { PortalStatus.Active }
                    }
                }).Select(t => (FacilityInfo)t);
            user.AssociatedEpiFacilities = new List<string>(result.Select(f => f.Key));
            // With no counties selected, the state-wide list is the final result.
            if (!user.AssociatedEpiCounties.Any()) return;
            lookupRequest = new FieldFilterInfo
            {
                FieldName = "County",
                Operator = Operator.In,
                Values = new List<object>(user.AssociatedEpiCounties)
            };
            var facilities = Entities.Lookup("Facility",
                new List<FieldFilterInfo> {
                    new FieldFilterInfo {
                        FieldName = "State",
                        Operator = Operator.In,
                        Values = new List<object> { user.EpiState }
                    },
                    lookupRequest,
                    new FieldFilterInfo
                    {
                        FieldName = "InternalType",
                        Operator = Operator.Eq,
                        Values = new List<object> { FacilityType.LAB }
                    },
                    new FieldFilterInfo
                    {
                        FieldName = "InternalStatus",
                        Operator = Operator.Eq,
                        Values = new List<object> { PortalStatus.Active }
                    }
                }).Select(t => (FacilityInfo)t);
            user.AssociatedEpiFacilities = new List<string>(facilities.Select(f => f.Key));
            // With no cities selected, the county-level list is the final result.
            if (!user.AssociatedEpiCities.Any()) return;


            lookupRequest = new FieldFilterInfo
            {
                FieldName = "City",
                Operator = Operator.In,
                Values = new List<object>(user.AssociatedEpiCities)
            };
            // The city lookup repeats the state and county filters, so it stays inside the
            // selected counties.
            facilities = Entities.Lookup("Facility", new List<FieldFilterInfo>
                    {
                        new FieldFilterInfo
                        {
                            FieldName = "State",
                            Operator = Operator.In,
                            Values = new List<object> { user.EpiState }
                        },                            
                        new FieldFilterInfo
                        {
                            FieldName = "County",
                            Operator = Operator.In,
                            Values = new List<object>(user.AssociatedEpiCounties)
                        },
                        lookupRequest,
                        new FieldFilterInfo
                        {
                            FieldName = "InternalType",
                            Operator = Operator.Eq,
                            Values = new List<object> { FacilityType.LAB }
                        },
                        new FieldFilterInfo
                        {
                            FieldName = "InternalStatus",
                            Operator = Operator.Eq,
                            Values = new List<object> { PortalStatus.Active }
                        }
                    }).Select(t => (FacilityInfo)t);

            user.AssociatedEpiFacilities = new List<string>(facilities.Select(f => f.Key));
        }

        /// <summary>
        /// Every change gets a new 32-byte random salt with the PBKDF2 prefix, so new hashes always
        /// use PBKDF2. The new entry becomes the current password and is appended to the history.
        /// This also clears MustChangePassword. Nothing is saved here; callers must upsert the
        /// record afterwards.
        /// </summary>
        private bool ChangePassword(UserItem completeUser, string newPassword)
        {
            var salt = Pbkdf2SaltPrefix + GenerateRandomString();
            var newEncrypted = EncryptPassword(newPassword, salt);
            var newPass = new PasswordItem
            {
                Password = newEncrypted,
                PasswordSalt = salt,
                DateAdded = DateTime.Now
            };
            completeUser.Password = newPass;
            completeUser.PasswordHistory.Add(newPass);
            completeUser.User.MustChangePassword = false;
            return true;
        }

        /// <summary>
        /// Checks the candidate against the most recent N history entries, where N is
        /// EnforcePasswordHistory. Example: with 7 entries and N = 5, the first 2 are skipped. Each
        /// entry is hashed with its own salt, so legacy and PBKDF2 entries both compare correctly.
        /// At most one message is returned.
        /// </summary>
        public IEnumerable<string> ValidatePasswordHistory(UserInfo user, string password, PasswordPolicy policy)
        {
            var results = new List<string>();
            if (policy.EnforcePasswordHistory.HasValue)
            {
                if (policy.EnforcePasswordHistory.Value > 0)
                {
                    var completeUser = FetchFirst("UserNameUpper", user.UserName.ToUpper());
                    foreach (var oldPassword in completeUser.PasswordHistory
                        .Skip(Math.Max(0, completeUser.PasswordHistory.Count - policy.EnforcePasswordHistory.Value)))
                    {
                        var encrypted = EncryptPassword(password, oldPassword.PasswordSalt);
                        if (encrypted == oldPassword.Password)
                        {
                            results.Add("You have to select a password that you have not previously used.");
                            break;
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// A wrong password raises the failure count and locks the account once it reaches
        /// MaxFailedLoginAttempts. The two built-in admin names are compared case-sensitively and
        /// are exempt from lockout. A correct password resets the count to zero. The user is saved
        /// on both paths.
        /// </summary>
        private bool IsPasswordValid(UserItem completeUser, string userPassword, ref LoginResponse response)
        {
            response.Result = LoginResult.IsNotActive;
            var policy = PasswordPolicyRepo.GetPasswordPolicy();
            var encryptedPassword = EncryptPassword(userPassword, completeUser.Password.PasswordSalt);
            if (encryptedPassword != completeUser.Password.Password)
            {
                completeUser.User.FailedLoginAttempts += 1;
                response.FailedLoginAttempts = completeUser.User.FailedLoginAttempts;
                response.Result = LoginResult.BadCredentials;
                if (policy.MaxFailedLoginAttempts.HasValue)
                {
                    // Example: with a maximum of 3, the third wrong attempt sets IsLockedOut.
                    // Later logins then fail the Active status check before the password is
                    // tested.
                    if (completeUser.User.FailedLoginAttempts >= policy.MaxFailedLoginAttempts.GetValueOrDefault() && 
                        completeUser.User.UserName != "aldanix_admin" && 
                        completeUser.User.UserName != "lwpadmin")
                    {
                        completeUser.User.Status = UserStatus.IsLockedOut;
                        response.Result = LoginResult.UserLocked;
                    }
                }
                Update(completeUser.User);
            }
            else
            {
                response.Result = LoginResult.Successful;
                completeUser.User.FailedLoginAttempts = 0;
                Update(completeUser.User);
            }

            return response.Result == LoginResult.Successful;
        }

        /// <summary>
        /// Compares the current password's age with the policy. Example with LifetimeDays 60 and
        /// GracePeriodDays 5: a 62-day-old password logs in but sets MustChangePassword, and a
        /// 66-day-old one gets Expired. The built-in admin names keep the Successful result that
        /// IsPasswordValid already set.
        /// </summary>
        private bool CheckPasswordLifetime(UserItem completeUser, ref LoginResponse response)
        {
            var policy = PasswordPolicyRepo.GetPasswordPolicy();
            var passwordDetails = completeUser.Password;
            completeUser.User.MustChangePassword = false;
            if (policy.LimitedLifetime)
            {
                // A null GracePeriodDays counts as zero. If LifetimeDays is null, neither branch
                // runs and the result from the password check stands.
                if (policy.LifetimeDays != null && passwordDetails.DateAdded <= DateTime.Now.AddDays(-(policy.LifetimeDays.Value + (policy.GracePeriodDays ?? 0))))
                {
                    if (completeUser.User.UserName != "aldanix_admin" && completeUser.User.UserName != "lwpadmin")
                        response.Result = LoginResult.Expired;
                }
                else if (policy.LifetimeDays != null && passwordDetails.DateAdded <= DateTime.Now.AddDays(-(policy.LifetimeDays.Value)))
                {
                    response.Result = LoginResult.Successful;
                    completeUser.User.MustChangePassword = true;
                }
            }
            else
            {
                response.Result = LoginResult.Successful;
            }

            // The user is saved so the recalculated MustChangePassword flag persists, and the flag
            // is copied onto the response.
            Update(completeUser.User);
            response.MustChangePassword = completeUser.User.MustChangePassword;
            return response.Result == LoginResult.Successful;
        }

        private const string Pbkdf2SaltPrefix = "PBKDF2:";

        /// <summary>
        /// Requires: salt is a base64 encoded byte[]. A salt written with the PBKDF2 prefix takes
        /// PBKDF2 (HMAC-SHA512, 210000 rounds); one without it is from a password stored with the
        /// salted MD5 below, which still verifies.
        /// </summary>
        /// <param name="password"></param>
        /// <param name="salt"></param>
        /// <returns></returns>
        private string EncryptPassword(string password, string salt)
        {
            // The scheme is chosen by the salt alone, using an ordinal prefix match. Records
            // hashed before the prefix existed keep verifying with MD5 until their password is
            // next changed through ChangePassword.
            if (salt.StartsWith(Pbkdf2SaltPrefix, StringComparison.Ordinal))
            {
                var pbkdf2Salt = Convert.FromBase64String(salt.Substring(Pbkdf2SaltPrefix.Length));
                // 64 derived bytes give an 88-character Base64 hash. The work factor stays fixed
                // by this constant for PBKDF2 hashes.
                return Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, pbkdf2Salt, 210000, HashAlgorithmName.SHA512, 64));
            }

            // step 1 create the hasher
            var hasher = MD5.Create();

            //step 2 get our salt into a byte[]
            var saltArray = Convert.FromBase64String(salt);

            //step 3 get the pasword into a byte[]
            var passwordArray = Encoding.UTF32.GetBytes(password);

            //step 4 concat them together and hash the binary version of the concatenation
            var unencryptedBinaryPayload = saltArray.Concat(passwordArray).ToArray();


            //convert the result into a base64 string so its legible and easier to store then return it
            return Convert.ToBase64String(hasher.ComputeHash(unencryptedBinaryPayload));
        }

        private string GenerateRandomString(int byteLength = 32)
        {
            //we need to create a byte array then populate it with random data
            var generator = RandomNumberGenerator.Create();
            // With the default of 32 bytes, the Base64 result is 44 characters. That is what
            // follows the PBKDF2 prefix in each new salt.
            var randomByteArray = new byte[byteLength];
            generator.GetBytes(randomByteArray);


            //we need to return a base64 version of that byte array so it is easily storable
            return Convert.ToBase64String(randomByteArray);
        }

        /// <summary>
        /// The settings argument is not used here. The base class is set up under the entity name
        /// "Users".
        /// </summary>
        public void Setup(CoreSettings settings, IServiceProvider services)
        {
            base.Setup("Users", services);
        }

        public void Start()
        {
            Startup();
        }

        /// <summary>
        /// These explicit interface members expose only the UserInfo part of each record, so the
        /// password data stays inside this class. Find matches the key exactly, with no case
        /// change.
        /// </summary>
        UserInfo IUserRepository.Find(string key)
        {
            return FindByUserKey(key)?.User;
        }

        IEnumerable<UserInfo> IUserRepository.GetAll()
        {
            return GetAll().Select(x => x.User);
        }

        void IUserRepository.Remove(string key)
        {
            Remove(key);
        }

        /// <summary>
        /// Removes the matching UserInfoRepository entry with the same key before the base class
        /// decides on journaling.
        /// </summary>
        protected override void BeforeDelete(UserItem item, out bool canJournalize)
        {
            UserInfoRepository.Remove(item.Key);
            base.BeforeDelete(item, out canJournalize);
        }

        private void FixUserFacilitysBasedOnOldRepo2020_10_16()
        {
            string filePath = Path.Combine(DataStorage.StorageLocation, "Users.Repo3.Facility");
            if (!File.Exists(filePath))
            {
                return;
            }

            Logger.LogEvent("RUNNING Updates: FixUserFacilitysBasedOnOldRepo2020_10_16");
            LiteDbDriver<UserItem> driver = new LiteDbDriver<UserItem>(this.EntityName, filePath, this.Settings);

            var updated = 0; 
            foreach(var user in driver.GetAll())
            {
                try
                {
                    var userKey = user.Key;
                    var theUser = Find(userKey);
                    if(theUser == null)
                    {
                        Logger.LogEvent("Did not find user " + userKey + "-" + user.UserName + " could not update them!");
                        continue;
                    }
                    var facilities = user.User.AssociatedFacilities;
                    theUser.User.AssociatedFacilities = facilities;
                    Update(theUser.User);
                    updated++;
                }
                catch(Exception ee)
                {
                    Logger.LogError("ERROR: FixUserFacilitysBasedOnOldRepo2020_10_16\n" + ee.ToString());
                }
            }

            Logger.LogEvent($"FINSHED: FixUserFacilitysBasedOnOldRepo2020_10_16 we did {updated} Users");
            driver.CloseDB();
            string newFileName = Path.ChangeExtension(filePath, ".FINISHED");
            File.Move(filePath, newFileName);
        }

        private void FixUsersAssociatedFacilitys_2020_10_12()
        {
            var finishedFile = Path.Combine(DataStorage.StorageLocation, "FixUsersAssociatedFacilitys_2020_10_16.Complete");
            if (File.Exists(finishedFile))
            {
                return;
            }
            var allRecords = this.DataStorage.GetAll();
            foreach(var user in allRecords)
            {
                var cleaned = user.User.AssociatedFacilities.Distinct().ToList();
                if(cleaned.Count() > 0)
                {
                    user.User.AssociatedFacilities = cleaned;
                    this.Update(user.User);
                }
            }
            JSON.DumpToFile(finishedFile, new List<String> { DateTime.Now.ToString() });
        }

        /// <summary>
        /// Recursively turns a LiteDB value into plain lists, dictionaries and raw scalars.
        /// Dictionary entries named "_type" are dropped. Any other value is returned as its
        /// RawValue.
        /// </summary>
        public object ConvertBsonValue(BsonValue value)
        {
            if (value.RawValue is List<BsonValue>)
            {
                var bsonList = (List<BsonValue>)value.RawValue;
                var result = new List<object>();
                foreach(var item in bsonList)
                {
                    result.Add(ConvertBsonValue(item));
                }
                return result;
            }
            else if (value.RawValue is Dictionary<string, BsonValue>)
            {
                var dictInput = (Dictionary<string, BsonValue>)value.RawValue;
                var dictOutput = new Dictionary<string, object>();
                foreach(KeyValuePair<string, BsonValue> entry in dictInput)
                {
                    if (entry.Key != "_type")
                    {
                        dictOutput.Add(entry.Key, ConvertBsonValue(entry.Value));
                    }
                }
                return dictOutput;
            }
            else
                return value.RawValue;
        }
        /// <summary>
        /// Called only when the store is empty at startup. The user name matches the names exempted
        /// from lockout and expiry, and the account is created active with admin rights through the
        /// normal Add path.
        /// </summary>
        private void SetupAdminUser()
        {
            var user = new UserInfo
            {
                UserName = "aldanix_admin",
                UserTitle = "CORE Admin",
                UserType = UserType.Staff,
                ZipCode = "00000",
                State = "XX",
                Address = "100 Example Way",
                AllowLogin = true,
                City = "Exampleville",
                DefaultRole = new RoleInfo { Name = "Admin" },
                FirstName = "System",
                LastName = "Administrator",
                MiddleName = "A",
                IsAdmin = true,
                DefaultRoleKey = "Admin",
                Status = UserStatus.Active
            };
            Add(user, "<ADMIN_PASSWORD>");
        }
    }
}
