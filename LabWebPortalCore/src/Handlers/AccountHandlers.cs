using System.Threading;
using System.Threading.Tasks;
using ALDANIX.Business;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Responses;
using ALDANIX.Repository.quaroMex;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace LabWebPortalCore.Handlers;

/// <summary>
/// Signs the session in as the user of a successful login.
/// </summary>
public abstract class AccountHandlerBase
{
    protected IUserRepository Users { get; }
    private IHttpContextAccessor Accessor { get; }

    protected AccountHandlerBase(IUserRepository users, IHttpContextAccessor accessor)
    {
        Users = users;
        Accessor = accessor;
    }

    protected void SignIn(LoginResponse response, string userLocalTime)
    {
        // Writing to the session keeps its id, which SessionManager keys the user on.
        Accessor.HttpContext.Session.SetString("UserKey", response.User.Key);
        SessionManager.Add(new SessionInfo { SessionId = Accessor.HttpContext.Session.Id, User = response.User, UserLocalTime = userLocalTime });
    }
}

/// <summary>
/// Only a Success result signs the session in. Any other result comes back unchanged, with the
/// session left as it was.
/// </summary>
public class AccountLoginHandler : AccountHandlerBase, IRequestHandler<AccountLogin, LoginResponse>
{
    public AccountLoginHandler(IUserRepository users, IHttpContextAccessor accessor) : base(users, accessor) { }

    public Task<LoginResponse> Handle(AccountLogin request, CancellationToken cancellationToken)
    {
        var response = Users.Login(request.UserName, request.Password);
        if (response.Result == LoginResult.Success)
            SignIn(response, request.UserLocalTime);
        return Task.FromResult(response);
    }
}

/// <summary>
/// Logs in by client key alone. A failed result becomes a 401 carrying the response and a success
/// becomes a 200. No user local time is stored for the session.
/// </summary>
public class AccountSSOValidateHandler : AccountHandlerBase, IRequestHandler<AccountSSOValidate, IActionResult>
{
    public AccountSSOValidateHandler(IUserRepository users, IHttpContextAccessor accessor) : base(users, accessor) { }

    public Task<IActionResult> Handle(AccountSSOValidate request, CancellationToken cancellationToken)
    {
        var response = Users.LoginByClientKey(request.ClientUserKey);
        if (response.Result != LoginResult.Success)
            return Task.FromResult<IActionResult>(new UnauthorizedObjectResult(response));

        SignIn(response, null);
        return Task.FromResult<IActionResult>(new OkObjectResult(response));
    }
}
