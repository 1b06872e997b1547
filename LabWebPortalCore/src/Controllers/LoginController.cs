using System.Threading.Tasks;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Request;
using LabWebPortalCore.Handlers;
using MediatR;
using Microsoft.AspNetCore.Mvc;

namespace LabWebPortalCore.Controllers
{
    [Route("[controller]")]
    public class LoginController : Controller
    {
        private readonly IMediator _mediator;

        public LoginController(IMediator mediator)
        {
            _mediator = mediator;
        }

        /// <summary>
        /// Signs the session in with a user name and password.
        /// </summary>
        [HttpGet("Login")]
        public async Task<IActionResult> Login([FromQuery] LoginRequest request)
        {
            var response = await _mediator.Send(AccountLogin.Load(request));
            if (response.Result == LoginResult.Success)
                return Ok(response);
            return Unauthorized(response);
        }

        /// <summary>
        /// The same sign-in with the fields in a JSON body, as ExternalCommunications/Login posts
        /// them on, so they never travel in a URL.
        /// </summary>
        [HttpPost("Login")]
        [ActionName("Login")]
        public Task<IActionResult> LoginWithBody([FromBody] LoginRequest request) => Login(request);
    }
}
