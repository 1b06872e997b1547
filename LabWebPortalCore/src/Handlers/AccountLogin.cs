/*
 * Defines MediatR request messages for the account login flows, where the request type fixes what
 * a handler returns. AccountLogin carries credentials, expects a LoginResponse, and is built from
 * either a regular or an admin login request. AccountAutoLogin and AccountSSOValidate expect an
 * IActionResult.
 */
using System;
using System.Collections.Generic;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Request;
using ALDANIX.Business;
using ALDANIX.Business.Responses;


namespace LabWebPortalCore.Handlers;

#region Models

public class AccountLogin : IRequest<LoginResponse>
{
    public string UserName { get; set; }

    public string Password { get; set; }

    public string UserLocalTime { get; set; }

    /// <summary>
    /// Starts empty rather than null, so a login built from a regular request still has a value
    /// here; only the admin overload fills it.
    /// </summary>
    public string AsUser { get; set; }= string.Empty;

    public static AccountLogin Load(LoginRequest request)
    {
        return new AccountLogin{ UserLocalTime = request.UserLocalTime , UserName = request.UserName, Password = request.Password };
    }

    public static AccountLogin Load(AdminLoginRequest request)
    {
        // UserLocalTime stays null on this path.
        return new AccountLogin{ AsUser = request.ExternalUser, UserName = request.UserName, Password = request.Password };
    }
}

public class AccountAutoLogin : IRequest<IActionResult>
{
}

public class AccountSSOValidate : IRequest<IActionResult>
{
    public string ClientUserKey { get; set; }

    public string UserEmail { get; set; }

    public DateTime ExpiresWhen { get; set; }

    public Dictionary<string, object> Parameters { get; set; }

    /// <summary>
    /// Parameters is null unless a dictionary is passed.
    /// </summary>
    public static AccountSSOValidate Load(string clientUserKey, string userEmail, DateTime expiresWhen, Dictionary<string, object> parameters = null)
    {
        return new AccountSSOValidate { ExpiresWhen = expiresWhen, ClientUserKey = clientUserKey, UserEmail = userEmail, Parameters = parameters };
    }
}
#endregion
