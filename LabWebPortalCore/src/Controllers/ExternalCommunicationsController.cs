using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Request;
using ALDANIX.Business.Responses;
using ALDANIX.Business.Settings;
using ALDANIX.Repository.quaroMex;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace LabWebPortalCore.Controllers
{
    /// <summary>
    /// This class is the controller of the external communications
    /// </summary>
    [Route("[controller]")]
    public partial class ExternalCommunicationsController : Controller
    {
        private Journalizer Journal { get; }
        private IUserRepository Users { get; }
        private RolesRepository Roles { get; }
        private readonly CoreSettings _settings;

        public ExternalCommunicationsController(IServiceProvider services, CoreSettings settings)
        {
            Journal = services.GetRequiredService<Journalizer>();
            Users = services.GetRequiredService<IUserRepository>();
            Roles = services.GetRequiredService<RolesRepository>();
            _settings = settings;
        }

        /// <summary>
        /// This method will simply validate if the user login is correct
        /// </summary>
        /// <param name="userName">User name to be validated</param>
        /// <param name="password">Password to be validated</param>
        /// <returns>True if the login is correct, false if the login information is not correct</returns>
        private bool ValidateUserLogin(string userName, string password)
        {
            LoginResponse info = Users.Login(userName, password);
            return info.Result.Equals(ALDANIX.Business.Enums.LoginResult.Success);
        }
        /// <summary>
        /// This method will receive a request to perform the authentication in the portal, this method will simply redirecto to the default login page
        /// </summary>
        /// <param name="request">Information to perform the authentication</param>
        /// <returns>Login page of the application</returns>
        [HttpPost("Login")]
        public IActionResult Login([FromBody] LoginRequest request)
        {
            if (!ModelState.IsValid) { ModelState.Clear(); }

            return RedirectToActionPreserveMethod("Login", "Login");
        }
        /// <summary>
        /// This method will receive a external request to update an existing user
        /// </summary>
        /// <param name="userName">Username to be updated</param>
        /// <param name="info">Information to be applied on the existing user</param>
        /// <returns>The action result</returns>
        [HttpPost("UpdateUser/UserName")]
        public IActionResult UpdateUser(string userName, [FromBody] JObject info)
        {
            if (!ModelState.IsValid) { ModelState.Clear(); }

            var user = Users.FindByUserName(userName);
            if (user == null)
            {
                return NotFound("There was no user found!");
            }
            JsonConvert.PopulateObject(info.ToString(), user);
            Users.Update(user);

            return new OkResult();
        }
        /// <summary>
        /// This method will be called to delete an existing user by username
        /// </summary>
        /// <param name="userName">Username of the user to be deleted</param>
        /// <returns>The action result</returns>
        [HttpPost("RemoveUser/UserName")]
        public IActionResult RemoveUser(string userName)
        {
            if (!ModelState.IsValid) { ModelState.Clear(); }

            var user = Users.FindByUserName(userName);
            if (user == null)
            {
                return NotFound("There was no user found!");
            }
            Users.Remove(user.Key);

            return new OkResult();
        }
        /// <summary>
        /// This method will add a new role in an existing user
        /// </summary>
        /// <param name="userName">Username of the user to adopt the new role</param>
        /// <param name="roleName">Name of the role to be added</param>
        /// <returns>The action result object</returns>
        [HttpPost("AddRoleOnUser/UserName/RoleName")]
        public IActionResult AddRoleOnUser(string userName, string roleName)
        {
            if (!ModelState.IsValid) { ModelState.Clear(); }

            return ChangeRole(userName, roleName, (roles, key) => { if (!roles.Contains(key)) roles.Add(key); });
        }
        /// <summary>
        /// This method will receive a request to remove a role from an existing user
        /// </summary>
        /// <param name="userName">Name of the user to have his role removed</param>
        /// <param name="roleName">Name of the role to be removed</param>
        /// <returns>The action result object</returns>
        [HttpPost("DeleteRoleOnUser/UserName/RoleName")]
        public IActionResult DeleteRoleOnUser(string userName, string roleName)
        {
            if (!ModelState.IsValid) { ModelState.Clear(); }

            return ChangeRole(userName, roleName, (roles, key) => roles.Remove(key));
        }
        /// <summary>
        /// Applies a change to the role keys of the user, with the key of the role of that name
        /// </summary>
        private IActionResult ChangeRole(string userName, string roleName, Action<List<string>, string> change)
        {
            var user = Users.FindByUserName(userName);
            if (user == null)
            {
                return NotFound("There was no user found!");
            }
            var role = Roles.GetAll().FirstOrDefault(r => r.Name == roleName);
            if (role == null)
            {
                return NotFound("There was no role found!");
            }
            change(user.Roles, role.Key);
            Users.Update(user);

            return new OkResult();
        }
        public class ExternalCommunicationRequestInfo
        {
            public string UserName { get; set; }

            public string Password { get; set; }

            public string Action { get; set; }

            public string JsonData { get; set; }

            public string EmailResponseTo { get; set; }
        }
    }
}
