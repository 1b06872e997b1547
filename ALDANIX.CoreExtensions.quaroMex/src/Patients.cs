/*
 * Setup keeps the settings and the provider. Start must run after it, because it resolves the
 * EntityManager and the typed patient repository from that provider before subscribing both
 * handlers. The handlers change the item carried by the event argument in place. Each handler body
 * sits in a try with an empty catch, so a failure ends the remaining steps silently and the save
 * is not stopped.
 */
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.EventArgs;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Settings;
using ALDANIX.Repository.quaroMex;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Globalization;

namespace ALDANIX.CoreExtensions.quaroMex
{
    /// <summary>
    /// Stamps the creator on new patients and rewrites DateOfBirth as a MM/dd/yyyy string of the
    /// same day on both add and update.
    /// </summary>
    public class Patients : IGenericExtensionService
    {
        GenericRepository<PatientInfo> Repo;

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
            Repo = Services.GetRequiredService<GenericRepository<PatientInfo>>();

            Repo.BeforeAdd += Repo_BeforeAdd;
            Repo.BeforeUpdate += Repo_BeforeUpdate;
        }       

        private void Repo_BeforeAdd(object sender, EntityEventArg e)
        {
            try
            {
                // The user is read first but used only after the date conversion, so an unparsable
                // DateOfBirth throws before the creator is stamped and the creator fields stay
                // unset.
                UserInfo user = SessionManager.CurrentUser;
                PatientInfo item = e.Item as PatientInfo;
                
                // The day is kept as given. For example, "1980-03-05" becomes "03/05/1980".
                if (!string.IsNullOrEmpty(item.DateOfBirth))
                    item.DateOfBirth = Convert.ToDateTime(item.DateOfBirth, CultureInfo.InvariantCulture).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);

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
                // Only the birth date is touched on update; the creator fields set on add are left
                // as they are.
                PatientInfo item = e.Item as PatientInfo;

                // Running this again on a stored value changes nothing: "03/05/1980" parses under
                // the invariant culture as March 5 and is written back as "03/05/1980".
                if (!string.IsNullOrEmpty(item.DateOfBirth))
                    item.DateOfBirth = Convert.ToDateTime(item.DateOfBirth, CultureInfo.InvariantCulture).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            }
            catch
            {

            }
        }
    }
}
