using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ALDANIX.Business;
using ALDANIX.Business.Enums;
using ALDANIX.Repository.quaroMex;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace LabWebPortal.Tests
{
    /// <summary>Sign-in, sign-out and the partner routes (issue 4).</summary>
    [Collection("Portal")]
    public class AccountTests
    {
        private static HttpClient Browser(Portal portal) =>
            portal.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        private static UserInfo AddUser(Portal portal, string name, string clientKey = null)
        {
            var user = new UserInfo { UserName = name, EmailAddress = name + "@lab.test", ClientKey = clientKey, Status = UserStatus.Active };
            portal.Get<UsersRepository>().Add(user, "Secret#123");
            return user;
        }

        /// <summary>Goes through the SSO stand-in as the user with that subject; returns Auth0Validate's answer.</summary>
        private static async Task<HttpResponseMessage> SignInWithSso(HttpClient browser, string sub)
        {
            var challenge = await browser.GetAsync("/Account/Auth0Login");
            Assert.Equal(HttpStatusCode.Redirect, challenge.StatusCode);
            using var provider = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var page = await (await provider.GetAsync(challenge.Headers.Location + "&login_hint=" + sub)).Content.ReadAsStringAsync();
            var fields = Regex.Matches(page, "name=\"(\\w+)\" value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
            var callback = await browser.PostAsync("/signin-oidc", new FormUrlEncodedContent(fields));
            Assert.Equal("/Account/Auth0Validate", callback.Headers.Location?.OriginalString);
            return await browser.GetAsync("/Account/Auth0Validate");
        }

        [Fact]
        public async Task SsoSignsTheSessionInAsTheUserWithThatClientKey()
        {
            using var portal = new Portal();
            var user = AddUser(portal, "ssouser", "sso-sub-1");

            var answer = await SignInWithSso(Browser(portal), "sso-sub-1");

            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            Assert.Contains(SessionManager.GetAll(), s => s.User.Key == user.Key);
        }

        [Fact]
        public async Task SsoWithAnUnknownSubjectSignsNobodyIn()
        {
            using var portal = new Portal();
            var answer = await SignInWithSso(Browser(portal), "nobody-here");
            Assert.Equal(HttpStatusCode.Unauthorized, answer.StatusCode);
            Assert.Empty(SessionManager.GetAll());
        }

        [Fact]
        public async Task SsoSignOutEndsAtDone()
        {
            using var portal = new Portal();
            AddUser(portal, "leaving", "sso-sub-2");
            var browser = Browser(portal);
            await SignInWithSso(browser, "sso-sub-2");

            var logout = await browser.GetAsync("/Account/Auth0Logout");
            using var provider = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var back = await provider.GetAsync(logout.Headers.Location);
            var done = await browser.GetAsync((await browser.GetAsync(back.Headers.Location.PathAndQuery)).Headers.Location);

            Assert.Equal("You have been Logged out of the System.", await done.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.Redirect, (await browser.GetAsync("/Account/Auth0Validate")).StatusCode); // signed out: challenged again
            Assert.Equal(HttpStatusCode.OK, (await browser.PostAsync("/Account/Auth0Callback",
                new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = "c", ["state"] = "s" }))).StatusCode);
        }

        [Fact]
        public async Task PasswordSignInThroughThePartnerRoute()
        {
            using var portal = new Portal();
            var user = AddUser(portal, "partner");
            var client = portal.CreateClient();
            HttpContent Body(string password) => new StringContent($"{{\"userName\":\"partner\",\"password\":\"{password}\"}}", Encoding.UTF8, "application/json");

            Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync("/ExternalCommunications/Login", Body("wrong"))).StatusCode);
            Assert.Empty(SessionManager.GetAll());

            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/ExternalCommunications/Login", Body("Secret#123"))).StatusCode);
            Assert.Contains(SessionManager.GetAll(), s => s.User.Key == user.Key);
        }

        [Fact]
        public async Task PickupRedirectsWithCookiesOnlyWithACnpj()
        {
            using var portal = new Portal();
            var client = Browser(portal);

            var pickup = await client.PutAsync("/ExternalCommunications/LORBEREXSchedulePickup", new StringContent("{\"cnpj\":\"12.345/0001\"}", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.MovedPermanently, pickup.StatusCode);
            var cookies = string.Join(";", pickup.Headers.GetValues("Set-Cookie"));
            Assert.Contains("Tracy=", cookies);
            Assert.Contains("RedirectTo=", cookies);

            var missing = await client.PutAsync("/ExternalCommunications/LORBEREXSchedulePickup", new StringContent("{}", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            Assert.Equal("There was no CNPJ number found!", await missing.Content.ReadAsStringAsync());

            foreach (var route in new[] { "UpdateUser/UserName", "RemoveUser/UserName", "AddRoleOnUser/UserName/RoleName", "DeleteRoleOnUser/UserName/RoleName" })
                Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/ExternalCommunications/" + route, new StringContent("{}", Encoding.UTF8, "application/json"))).StatusCode);
        }
    }
}
