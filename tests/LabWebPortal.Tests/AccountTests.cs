using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ALDANIX.Business;
using ALDANIX.Business.Enums;
using ALDANIX.Business.SupportClasses;
using ALDANIX.Repository.quaroMex;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace LabWebPortal.Tests
{
    /// <summary>Sign-in, sign-out and the partner routes (issue 4).</summary>
    [Collection("Portal")]
    public class AccountTests
    {
        /// <summary>
        /// Redirects are not followed, so each test reads every hop's status and Location itself;
        /// the factory client still keeps the portal's cookies between requests.
        /// </summary>
        private static HttpClient Browser(Portal portal) =>
            portal.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        /// <summary>
        /// The client key is what an SSO subject is matched against; the password is the one the
        /// partner sign-in below posts.
        /// </summary>
        private static UserInfo AddUser(Portal portal, string name, string clientKey = null)
        {
            var user = new UserInfo { UserName = name, EmailAddress = name + "@lab.test", ClientKey = clientKey, Status = UserStatus.Active };
            portal.Get<UsersRepository>().Add(user, "Secret#123");
            return user;
        }

        /// <summary>Passes a challenge through the SSO stand-in as the user with that subject; returns the callback's answer.</summary>
        private static async Task<HttpResponseMessage> PassProvider(HttpClient browser, HttpResponseMessage challenge, string sub)
        {
            Assert.Equal(HttpStatusCode.Redirect, challenge.StatusCode);
            using var provider = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            // The challenge Location already carries a query, so the hint is appended with "&".
            var page = await (await provider.GetAsync(challenge.Headers.Location + "&login_hint=" + sub)).Content.ReadAsStringAsync();
            var fields = Regex.Matches(page, "name=\"(\\w+)\" value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
            return await browser.PostAsync("/signin-oidc", new FormUrlEncodedContent(fields));
        }

        /// <summary>Goes through the SSO stand-in as the user with that subject; returns Auth0Validate's answer.</summary>
        private static async Task<HttpResponseMessage> SignInWithSso(HttpClient browser, string sub)
        {
            var callback = await PassProvider(browser, await browser.GetAsync("/Account/Auth0Login"), sub);
            Assert.Equal("/Account/Auth0Validate", callback.Headers.Location?.OriginalString);
            return await browser.GetAsync("/Account/Auth0Validate");
        }

        /// <summary>Signs out as a browser does (through the SSO stand-in, which first signs in a browser that only has a portal session); returns the Done page.</summary>
        private static async Task<string> SignOut(HttpClient browser)
        {
            var logout = await browser.GetAsync("/Account/Auth0Logout");
            // A browser with only a portal session is first sent to the provider's authorize page;
            // it passes through it before the real logout redirect.
            if (logout.Headers.Location.AbsolutePath.EndsWith("/authorize"))
                logout = await browser.GetAsync((await PassProvider(browser, logout, "passer-by")).Headers.Location);
            using var provider = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            // The provider answers with the portal's absolute return address; only its path and
            // query are sent to the test server.
            var back = await provider.GetAsync(logout.Headers.Location);
            // Two hops: the portal's sign-out callback, then the Done page it redirects to.
            var done = await browser.GetAsync((await browser.GetAsync(back.Headers.Location.PathAndQuery)).Headers.Location);
            return await done.Content.ReadAsStringAsync();
        }

        /// <summary>The chart routes with the browser's cookies: 401 unless the portal session has a user.</summary>
        private static async Task AssertChartsAnswer(HttpClient browser, bool signedIn)
        {
            // Only 401 means signed out; any other status counts as signed in.
            foreach (var url in new[] { "/Charts/Data/Pie", "/Charts/StatesInfo/Daily/States" })
                Assert.Equal(signedIn, (await browser.GetAsync(url)).StatusCode != HttpStatusCode.Unauthorized);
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
        public async Task SsoSignOutEndsAtDoneAndEndsThePortalSession()
        {
            using var portal = new Portal();
            AddUser(portal, "leaving", "sso-sub-2");
            var browser = Browser(portal);
            await SignInWithSso(browser, "sso-sub-2");
            await AssertChartsAnswer(browser, signedIn: true);

            Assert.Equal("You have been Logged out of the System.", await SignOut(browser));
            // After sign-out, Auth0Validate challenges again instead of answering.
            Assert.Equal(HttpStatusCode.Redirect, (await browser.GetAsync("/Account/Auth0Validate")).StatusCode); // signed out: challenged again
            await AssertChartsAnswer(browser, signedIn: false);
            Assert.Equal(HttpStatusCode.OK, (await browser.PostAsync("/Account/Auth0Callback",
                new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = "c", ["state"] = "s" }))).StatusCode);

            // Signing in again after a sign-out must work on the same browser.
            Assert.Equal(HttpStatusCode.OK, (await SignInWithSso(browser, "sso-sub-2")).StatusCode);
            await AssertChartsAnswer(browser, signedIn: true);
        }

        [Fact]
        public async Task PasswordSignInThroughThePartnerRouteAndSignOut()
        {
            using var portal = new Portal();
            var user = AddUser(portal, "partner");
            var browser = Browser(portal);
            async Task<HttpResponseMessage> SignIn(string password)
            {
                // The partner's POST is passed on as it came (307), its fields in the body, never in the URL.
                StringContent Body() => new StringContent($"{{\"userName\":\"partner\",\"password\":\"{password}\"}}", Encoding.UTF8, "application/json");
                var redirect = await browser.PostAsync("/ExternalCommunications/Login", Body());
                // 307 keeps the method and body, so the credentials reach /Login/Login without
                // entering the URL.
                Assert.Equal(HttpStatusCode.TemporaryRedirect, redirect.StatusCode);
                Assert.Equal("/Login/Login", redirect.Headers.Location.OriginalString);
                return await browser.PostAsync(redirect.Headers.Location, Body());
            }

            // A wrong password answers 401 and opens no session.
            Assert.Equal(HttpStatusCode.Unauthorized, (await SignIn("wrong")).StatusCode);
            Assert.Empty(SessionManager.GetAll());

            Assert.Equal(HttpStatusCode.OK, (await SignIn("Secret#123")).StatusCode);
            Assert.Contains(SessionManager.GetAll(), s => s.User.Key == user.Key);
            await AssertChartsAnswer(browser, signedIn: true);

            Assert.Equal("You have been Logged out of the System.", await SignOut(browser));
            await AssertChartsAnswer(browser, signedIn: false);

            Assert.Equal(HttpStatusCode.OK, (await SignIn("Secret#123")).StatusCode);
            await AssertChartsAnswer(browser, signedIn: true);
        }

        [Fact]
        public async Task PickupRedirectsWithCookiesOnlyWithACnpj()
        {
            using var portal = new Portal();
            var client = Browser(portal);

            var pickup = await client.PutAsync("/ExternalCommunications/LORBEREXSchedulePickup", new StringContent("{\"cnpj\":\"12.345/0001\"}", Encoding.UTF8, "application/json"));
            // With a CNPJ the answer is a 301 carrying both cookies; without one it is 404 with
            // the text below.
            Assert.Equal(HttpStatusCode.MovedPermanently, pickup.StatusCode);
            var cookies = string.Join(";", pickup.Headers.GetValues("Set-Cookie"));
            Assert.Contains("Tracy=", cookies);
            Assert.Contains("RedirectTo=", cookies);

            var missing = await client.PutAsync("/ExternalCommunications/LORBEREXSchedulePickup", new StringContent("{}", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            Assert.Equal("There was no CNPJ number found!", await missing.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task PartnerUserRoutesChangeTheStoredUser()
        {
            using var portal = new Portal();
            var users = portal.Get<UsersRepository>();
            var roles = portal.Get<RolesRepository>();
            var kept = AddUser(portal, "kept");
            AddUser(portal, "changed");
            roles.Add(new RoleInfo { Key = "R-LAB", Name = "Lab" });
            roles.Add(new RoleInfo { Key = "R-OFFICE", Name = "Office" });
            var client = portal.CreateClient();
            Task<HttpResponseMessage> Post(string route, string body = "") =>
                client.PostAsync("/ExternalCommunications/" + route, new StringContent(body, Encoding.UTF8, "application/json"));

            Assert.Equal(HttpStatusCode.OK, (await Post("UpdateUser/UserName?userName=changed", "{\"emailAddress\":\"new@lab.test\",\"firstName\":\"Ana\"}")).StatusCode);
            Assert.Equal("new@lab.test", users.FindByUserName("changed").EmailAddress);
            Assert.Equal("Ana", users.Login("changed", "Secret#123").User.FirstName);

            Assert.Equal(HttpStatusCode.OK, (await Post("AddRoleOnUser/UserName/RoleName?userName=changed&roleName=Lab")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await Post("AddRoleOnUser/UserName/RoleName?userName=changed&roleName=Office")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await Post("DeleteRoleOnUser/UserName/RoleName?userName=changed&roleName=Lab")).StatusCode);
            // Roles holds role keys, though the routes take role names: Lab was removed and Office
            // kept.
            Assert.Equal(new[] { "R-OFFICE" }, users.FindByUserName("changed").Roles);
            // A role name that matches no stored role answers 404.
            Assert.Equal(HttpStatusCode.NotFound, (await Post("AddRoleOnUser/UserName/RoleName?userName=changed&roleName=Nope")).StatusCode);

            Assert.Equal(HttpStatusCode.OK, (await Post("RemoveUser/UserName?userName=changed")).StatusCode);
            Assert.Equal(LoginResult.UnknownUser, users.Login("changed", "Secret#123").Result);
            // Removing one user leaves the other untouched.
            Assert.Equal(kept.Key, users.FindByUserName("kept").Key);

            var unknown = await Post("RemoveUser/UserName?userName=changed");
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            Assert.Equal("There was no user found!", await unknown.Content.ReadAsStringAsync());
        }
    }
}
