/*
 * Gives each new facility the current session user's key and name as its creator before the add.
 * Setup stores the settings and the service provider. Start must follow it: it resolves the
 * EntityManager from that provider, fetches the repository registered under "Facility" and
 * subscribes the two handlers.
 */
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.EventArgs;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Settings;
using ALDANIX.Repository.quaroMex;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace ALDANIX.CoreExtensions.quaroMex
{
    public class Facilities : IGenericExtensionService
    {
        GenericRepository<FacilityInfo> Repo; 

        IServiceProvider Services { get; set; }
        EntityManager Entities { get; set; }
        CoreSettings Settings { get; set; }

        public void Setup(CoreSettings settings, IServiceProvider services)
        {
            Settings = settings;
            Services = services;
        }

        public void Start()
        {
            Entities = Services.GetRequiredService<EntityManager>();
            // The repository is found by the name "Facility" and cast to the typed class, so a
            // repository of any other type throws InvalidCastException here.
            Repo = (GenericRepository<FacilityInfo>)Entities.GetRepo("Facility");

            Repo.BeforeAdd += Repo_BeforeAdd;
            Repo.BeforeUpdate += Repo_BeforeUpdate;
        }

        private void Repo_BeforeAdd(object sender, EntityEventArg e)
        {
            try
            {
                // A missing user or a non-facility item throws inside the try; the empty catch
                // then lets the add go on without creator fields.
                UserInfo user = SessionManager.CurrentUser;
                FacilityInfo item = e.Item as FacilityInfo;

                item.CreatedByKey = user.Key;
                item.CreatedByName = user.UserName;         
            }
            catch
            {

            }
        }

        private void Repo_BeforeUpdate(object sender, EntityEventArg e)
        {
            try
            {

            }
            catch
            {

            }
        }
    }
}
