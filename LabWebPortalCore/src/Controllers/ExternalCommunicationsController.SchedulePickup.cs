/*
 * Handles a PUT whose JSON body is a string dictionary carrying a CNPJ, and answers with a
 * permanent redirect to an external pickup authentication page, passing the CNPJ and a return URL
 * both as cookies and as query parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hangfire;
using ALDANIX.Business;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Helpers;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Request;
using ALDANIX.Business.Responses;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using ALDANIX.Repository.quaroMex;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ALDANIX.Business.Settings;

namespace LabWebPortalCore.Controllers
{
    public partial class ExternalCommunicationsController
    {

        [HttpPut("LORBEREXSchedulePickup")]
        public IActionResult LORBEREXSchedulePickup([FromBody]Dictionary<string, string> parameters)
        {
            // A missing key and a null value both end in the same 404 message, so callers cannot
            // tell the two apart.
            if (!parameters.ContainsKey("cnpj"))
            {
                return NotFound("There was no CNPJ number found!");
            }

            string cnpj = parameters["cnpj"];
            if (cnpj == null)
            {
                return NotFound("There was no CNPJ number found!");
            }


            var request = this.Request.HttpContext.Request;
            string baseUrl = request.Scheme + "://" + request.Host + request.PathBase;


            // The return URL sent onward is this fixed address, whatever host the request arrived
            // on.
            baseUrl = "https://sandbox-web.portal.example/lab-br";

            // Set the information for validation by Brudam
            Response.Cookies.Append("Tracy", cnpj,
                new CookieOptions { HttpOnly = false, Secure = false }
            );

            Response.Cookies.Append("RedirectTo", baseUrl,
                new CookieOptions { HttpOnly = false, Secure = false }
            );

            // Both values are escaped, so characters such as '/', ':' or '&' in them cannot break
            // the query string.
            var RedirectURL = $@"https://pickup-test.courier.example/portal/auth.php?tracy={Uri.EscapeDataString(cnpj)}&RedirectTo={Uri.EscapeDataString(baseUrl)}";

            RedirectResponse response = new RedirectResponse()
            {
                RedirectURL = RedirectURL,
                AddTab = false
            };

            // The true flag makes this a permanent (301) redirect.
            return new RedirectResult(RedirectURL, true);
        }
    }
}
