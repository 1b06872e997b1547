using MediatR;
using System;

namespace LabWebPortalCore.Controllers
{
  public partial class ChartsController
  {
    /// <summary>
    /// Services used by the other files of this partial controller; the setters stay private.
    /// </summary>
    private IServiceProvider Services { get; set; }
    private IMediator Mediator { get; set; }
  }
}
