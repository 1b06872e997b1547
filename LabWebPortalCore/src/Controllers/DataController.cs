using ALDANIX.Repository.quaroMex;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using System;

namespace LabWebPortalCore.Controllers
{
    /// <summary>
    /// The data lookups of the portal. The chart actions create one over their own services,
    /// entity manager and mediator.
    /// </summary>
    public class DataController : Controller
    {
        private IServiceProvider Services { get; }
        private EntityManager Entities { get; }
        private IMediator Mediator { get; }

        public DataController(IServiceProvider services, EntityManager entities, IMediator mediator)
        {
            Services = services;
            Entities = entities;
            Mediator = mediator;
        }
    }
}
