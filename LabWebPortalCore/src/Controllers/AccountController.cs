/*
 * Runs single sign-on through the "Auth0" authentication scheme. Auth0Login challenges that scheme
 * and sends the browser to the configured validate URL. Auth0Validate then reads the saved tokens
 * and decodes the id_token into a claim dictionary. It passes the subject, email, expiry and
 * claims to the mediator and returns the handler's result as the response. Auth0Logout ends the
 * portal session, the local cookie and then the provider session, landing on Done. The helpers
 * call the provider's userinfo endpoint with a bearer token and check an id_token against the
 * provider's published signing keys.
 */
using LabWebPortalCore.Handlers;
using MediatR;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Threading;
using System.Threading.Tasks;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Settings;
using ALDANIX.Repository.quaroMex;

namespace LabWebPortalCore.Controllers
{
    [Route("Account")]
    public partial class AccountController : Controller
    {
        /// <summary>
        /// Stores the injected settings, user repository and mediator for the actions below.
        /// </summary>
        public AccountController(CoreSettings settings, IUserRepository users, IMediator mediator)
        {
            _settings = settings;
            _users = users;
            _mediator = mediator;
        }

        /// <summary>
        /// Challenges the user through the SSO provider and sends them back to the validate URL.
        /// </summary>
        /// <returns></returns>
        [HttpGet("Auth0Login")]
        public async Task Auth0Login()
        {
            var validateUrl = $"{_settings.SSOSettings.ValidateUrl}";

            // RedirectUri tells the scheme where to send the browser once the provider sign-in
            // completes.
            await HttpContext.ChallengeAsync("Auth0", new AuthenticationProperties()
            {
                RedirectUri = validateUrl
            });
        }


        /// <summary>
        /// Implements token validation for SSO Service
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [HttpGet("Auth0Validate")]
        [Authorize]
        public async Task<IActionResult> Auth0Validate(CancellationToken cancellationToken)
        {
            if (User.Identity.IsAuthenticated)
            {
                var accessToken = await HttpContext.GetTokenAsync("access_token");

                //  get expires info
                var strDateExpires = await HttpContext.GetTokenAsync("expires_at");
                // Invariant culture with RoundtripKind keeps the UTC or offset kind of an ISO
                // round-trip string; if expires_at was not saved, Parse receives null and throws.
                var dateExpires = DateTime.Parse(strDateExpires, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);

                //  get id_token
                var strTokenResponse = await HttpContext.GetTokenAsync("id_token");

                //
                //  decode id-token
                //
                //  Decode the JWT
                var handler = new JwtSecurityTokenHandler();
                // ReadJwtToken only decodes the token; its signature, issuer and audience are not
                // checked here.
                var decodedValue = handler.ReadJwtToken(strTokenResponse);

                //  Claims
                var claims = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // Add throws if the token carries the same claim type twice, as when a claim holds
                // several values; keys ignore case, so "Email" and "email" would also collide.
                foreach (var claim in decodedValue.Claims)
                    claims.Add(claim.Type, claim.Value);

                // The indexer throws KeyNotFoundException when the token has no sub or email
                // claim.
                var uid = claims["sub"].ToString();
                var email = claims["email"].ToString();

                //
                //  begin processing
                //
                AccountSSOValidate clientValidate = AccountSSOValidate.Load(uid, email, dateExpires, claims);

                // The IActionResult produced by the handler for this request is returned
                // unchanged.
                return await _mediator.Send(clientValidate, cancellationToken).ConfigureAwait(false);
            }

            // Reached only for a request whose identity is not authenticated, giving a 401.
            return Unauthorized();
        }

        private void GetUserInfoFromAuth0(string accessToken)
        {
            // Builds the OpenID Connect userinfo endpoint address from the configured domain.
            var userinfoUrl = string.Format("{0}/userinfo", _settings.SSOSettings.Domain);
            var client = new RestClient(userinfoUrl);
            var request = new RestRequest(Method.GET);
            // The access token goes in a bearer Authorization header, which the userinfo endpoint
            // needs in order to identify the user.
            request.AddParameter("Authorization", string.Format("Bearer {0}", accessToken), ParameterType.HttpHeader);

            var response = client.Execute(request);

            var content = response.Content; // raw content as string
        }

        /// <summary>
        /// Clear cookies and log user out
        /// </summary>
        /// <returns></returns>
        [HttpGet("Auth0Logout")]
        [Authorize]
        public async Task Auth0Logout()
        {
            // The local cookie and the portal session go too, so the user is no longer signed in here.
            SessionManager.Remove(SessionManager.GetThisSessionId());
            // The cookie sign-out runs first; the Auth0 sign-out then redirects the browser to the
            // provider, which sends it back to Done.
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            await HttpContext.SignOutAsync("Auth0", new AuthenticationProperties()
            {
                RedirectUri = "/Account/Done" // Callback URL in Auth0
            });
        }

        /// <summary>
        /// HTTP callback that the SSO provider posts back to.
        /// </summary>
        /// <param name="code"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        [HttpPost("Auth0Callback")]
        [Consumes("application/x-www-form-urlencoded")]
        public IActionResult Auth0Callback(string code, [FromForm] string state)
        {
            // Acknowledges the post with 200 and an empty body; code and state are not read.
            return Ok();
        }


        /// <summary>
        /// This URL is used to redirect back after removing authentication. 
        /// </summary>
        /// <returns></returns>
        [HttpGet("Done")]
        public IActionResult Done()
        {
            return Ok("You have been Logged out of the System.");
        }

        /// <summary>
        /// Validate that token received is indeed valid
        /// </summary>
        /// <param name="idToken"></param>
        /// <returns></returns>
        async Task<bool> ValidateToken(string idToken)
        {

            var domain = _settings.SSOSettings.Domain;

            // The domain is joined with no separator, so it must end with a slash for this to
            // reach the discovery document.
            var openIdConfigurationUrl = $"{domain}.well-known/openid-configuration";
            // A new manager is built on each call, so the discovery document and signing keys are
            // fetched every time.
            var openIdConfigurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(openIdConfigurationUrl, new OpenIdConnectConfigurationRetriever());
            var openIdConfig = await openIdConfigurationManager.GetConfigurationAsync(CancellationToken.None);


            var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
            // The token's issuer must equal the configured domain string exactly, its audience
            // must be the client id, and its signature must match a published key.
            var validationParameters = new TokenValidationParameters
            {
                ValidIssuer = domain,
                ValidAudiences = new[] { _settings.SSOSettings.ClientId },
                IssuerSigningKeys = openIdConfig.SigningKeys
            };

            // ValidateToken throws on a bad signature, issuer, audience or lifetime rather than
            // returning, so false comes back only if the resulting identity is unauthenticated.
            var validated = tokenHandler.ValidateToken(idToken, validationParameters,
                out SecurityToken validatedToken);
            if (validated.Identity.IsAuthenticated)
                return true;
            else
                return false;
        }
    }
}
