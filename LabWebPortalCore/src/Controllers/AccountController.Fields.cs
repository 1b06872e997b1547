using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Settings;
using MediatR;

namespace LabWebPortalCore.Controllers
{
    public partial class AccountController
    {
        /// <summary>
        /// Dependencies used by the actions in the other files of this partial controller.
        /// </summary>
        private readonly CoreSettings _settings;
        private readonly IUserRepository _users;
        private readonly IMediator _mediator;
    }
}
