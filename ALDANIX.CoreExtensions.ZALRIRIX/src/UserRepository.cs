/*
 * Serves as the application's IUserRepository for the identity service described in Settings.
 * Setup passes in the core settings and service provider and rebuilds Settings, which reads the
 * settings file again. Start takes no action. ProcessAIMSResponse turns the service's login reply
 * into a LoginResult by reading only the reply's error field.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using ALDANIX.Business;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Request;
using ALDANIX.Business.Responses;
using ALDANIX.Business.Settings;

namespace ALDANIX.CoreExtensions.ZALRIRIX
{
       public class UserRepository : IUserRepository
       {
              /// <summary>
              /// This property and AldanixServices stay null until Setup assigns them.
              /// </summary>
              CoreSettings AldanixSettings { get; set; }
              IServiceProvider AldanixServices { get; set; }
              /// <summary>
              /// The initializer builds Settings once and Setup builds it again, so a configured
              /// instance reads the settings file twice. If the file is missing, even the
              /// parameterless constructor throws.
              /// </summary>
              Settings Settings { get; set; } = new Settings();

              public UserRepository()
              {
              }

              public void Setup(CoreSettings settings, IServiceProvider services)
              {
                     this.AldanixServices = services;
                     this.AldanixSettings = settings;
                     // Setup creates a fresh Settings instead of keeping the one from
                     // construction, so a settings file changed in between is read again.
                     this.Settings = new Settings();
              }

              public void Start()
              {
              }


              public void Add(UserInfo user, string password)
              {
                     throw new NotImplementedException();
              }

              public void ChangePassword(UserInfo user, string password)
              {
                     throw new NotImplementedException();
              }

              public void Dump()
              {
                     throw new NotImplementedException();
              }

              public UserInfo Find(string key)
              {
                     throw new NotImplementedException();
              }

              public UserInfo FindByUserName(string userName)
              {
                     throw new NotImplementedException();
              }


              public IEnumerable<UserInfo> GetAll()
              {
                     throw new NotImplementedException();
              }

              public LoginResponse Login(string userName, string password)
              {
                     using (var client = new HttpClient())
                     {
                     }
                     return null;
              }

              /// <summary>
              /// The error field alone decides the result. For example, an error of "invalid_grant"
              /// or "server_down" gives Invalid, while a null or empty error gives Success. No
              /// other field of the reply is examined.
              /// </summary>
              LoginResponse ProcessAIMSResponse(string userName, AimsLoginResponse aimsResponse)
              {
                     var response = new LoginResponse();
                     // Starting from Invalid means the early return below reports failure for any
                     // error text.
                     response.Result = LoginResult.Invalid;
                     if (!string.IsNullOrEmpty(aimsResponse.error))
                     {
                            // Lower-casing first makes the match ignore case, so "INVALID_GRANT"
                            // counts as "invalid_grant".
                            if (aimsResponse.error.ToLower() == "invalid_grant")
                                   response.Result = LoginResult.Invalid;
                            return response;
                     }


                     // Reached only when error is null or empty.
                     response.Result = LoginResult.Success;

                     return response;
              }
              AimsUserResponse GetAimsUser(string userName)
              {
                     return null;
              }

              public void Remove(string key)
              {
                     throw new NotImplementedException();
              }

              public void Update(UserInfo item)
              {
                     throw new NotImplementedException();
              }

              public List<UserInfo> FindByUserFacility(string facilityKey)
              {
                     throw new NotImplementedException();
              }

              public UserProfileResponse FillUserProfile(UserInfo user)
              {
                     throw new NotImplementedException();
              }

              public void SetUserProfile(UserInfo user, UserProfileRequest profile)
              {
                     throw new NotImplementedException();
              }

              /// <summary>
              /// This overload reports its outcome as a bool, unlike the two-argument
              /// ChangePassword above, which returns nothing.
              /// </summary>
              public bool ChangePassword(UserInfo user, string oldPassword, string newPassword)
              {
                     throw new NotImplementedException();
              }

              public UserInfo FindByUserEmail(string userEmail)
              {
                     throw new NotImplementedException();
              }

              /// <summary>
              /// This Login overload takes only a user name and has no password parameter.
              /// </summary>
              public LoginResponse Login(string userName)
              {
                     throw new NotImplementedException();
              }

              public MessageResponse Register(RegistrationRequest request)
              {
                     throw new NotImplementedException();
              }

              public OrganizationsUsersResponse OrganizationsUsers(UserInfo user)
              {
                     throw new NotImplementedException();
              }
       }
}
