/*
 * Stores patient records and indexes facility key, first, last and full name, and social security
 * number at startup, when it also adds a global "PatientLoaded" flag. Each save normalizes the
 * date of birth, runs ValidateRecord and copies the facility name from the facility repository.
 * Any failure in these steps is logged and rethrown. Dump deletes inactive patients created over a
 * day ago before the base dump runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALDANIX.Business;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.EventArgs;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Request;
using ALDANIX.Repository.quaroMex.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace ALDANIX.Repository.quaroMex
{
    public class PatientRepository : Repository<PatientInfo>
    {
        protected override int PriorityOfSync { get => 500; }

        /// <summary>
        /// The facility repository is resolved from the service provider on each access rather than
        /// held in a field.
        /// </summary>
        private FacilityRepository Facilities => Services.GetService<FacilityRepository>();
        protected override void AfterStartup()
        {
            AddIndex("FacilityKey");
            AddIndex("FirstName");
            AddIndex("LastName");
            AddIndex("FullName");
            AddIndex("SocialSecurityNumber");
            Common.GlobalVaribles.TryAdd("PatientLoaded", true);
        }
        /// <summary>
        /// Any failure here is logged and thrown again, so the save does not go ahead.
        /// </summary>
        protected override void BeforeAddOrUpdate(PatientInfo item, UserInfo user, out bool cancel)
        {
            try
            {
                // Date of birth is stored as a date string of the same day, for example
                // "1980-05-02" becomes "05/02/1980"; an unparseable value throws and is logged.
                if (!string.IsNullOrEmpty(item.DateOfBirth))
                    item.DateOfBirth = Convert.ToDateTime(item.DateOfBirth, CultureInfo.InvariantCulture).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);

                // An exception from validation takes the same log-and-rethrow path, so the record
                // is not saved.
                ValidateRecord(item);

                if(!string.IsNullOrEmpty(item.FacilityKey))
                {
                    this.FillPatientFacilityInfo(item); 
                }
            }
            catch (Exception err)
            {
                Logger.LogError("Error before add or update of " + this.EntityName + " info: " + err.ToString());
                throw;
            }
            cancel = false;
        }

        public override void Dump()
        {
            // Patients are removed only when both hold: created before one day ago in local time,
            // and marked inactive.
            foreach (var item in Lookup(
                new List<FieldFilterInfo>()
                {
                    new FieldFilterInfo {FieldName = "CreationDate",Operator = Comparison.Lt,Values = new List<Object>{DateTime.Now.AddDays(-1)} },
                    new FieldFilterInfo {FieldName = "InternalStatus", Operator = Comparison.Eq, Values = new List<Object> { InternalPortalStatus.Inactive}}
                }))
            {
                Remove(item.Key);
            }
            // The base dump runs only while CanDump is true, which is its initial value.
            if(CanDump)
                base.Dump();
        }

        private void FillPatientFacilityInfo(PatientInfo patient)
        {
            if (string.IsNullOrEmpty(patient.FacilityKey)) return;
            var facility = this.Facilities.Find(patient.FacilityKey);
            // If no facility has the key, FacilityName keeps its current value.
            if(facility != null)
            {
                patient.FacilityName = facility.Name;
            }
        }
        private bool CanDump { get; set; } = true; 
    }
}
