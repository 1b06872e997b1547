/*
 * Stores patient insurance records and registers indexes on patient key and name at startup.
 * Before each save, it copies details from the linked insurance provider, records a retirement
 * time and user once for an inactive record, and refreshes the stamp. Dump first deletes old
 * inactive records and then runs the base dump.
 */
using System;
using System.Collections.Generic;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business;
using ALDANIX.Business.Enums;
using System.Linq;
using LiteDB;
using ALDANIX.Business.EventArgs;
using ALDANIX.Repository.quaroMex.Extensions;
using ALDANIX.Business.Request;
using Newtonsoft.Json.Linq;

namespace ALDANIX.Repository.quaroMex
{
    public class PatientInsuranceRepository : Repository<PatientInsuranceInfo>
    {
        #region [ Overrides ]

        protected override int PriorityOfSync { get => 800; }

        protected override void AfterStartup()
        {
            AddIndex("PatientKey");
            AddIndex("Name");
        }
        public override void Dump()
        {
            // A record is removed only when both filters hold: it was created before one day ago
            // in local time, and it is marked inactive.
            foreach (var item in Lookup(
                new List<FieldFilterInfo>()
                {
                    new FieldFilterInfo {FieldName = "CreationDate",Operator = Comparison.Lt,Values = new List<Object>{DateTime.Now.AddDays(-1)} },
                    new FieldFilterInfo {FieldName = "InternalStatus", Operator = Comparison.Eq, Values = new List<Object> { InternalPortalStatus.Inactive}}
                }))
            {
                Remove(item.Key);
            }
            base.Dump();
        }

        protected override void BeforeAddOrUpdate(PatientInsuranceInfo item, UserInfo user, out bool cancel)
        {
            // Provider details are copied again on every save, so changes to the provider reach
            // this record the next time it is saved.
            if (!string.IsNullOrEmpty(item.InsuranceProviderKey))
            {
                FillInsuranceProviderInfo(item);
            }

            if (item.InternalStatus == PortalStatus.Inactive)
            {
                // An existing DateRetired is kept, so saving an inactive record again does not
                // move its retirement time. RetiredBy stays unset when no user is given.
                if (!item.DateRetired.HasValue)
                {
                    item.DateRetired = DateTime.UtcNow;
                    if (user != null) item.RetiredBy = user.AddressingName;
                }
            }
            item.Stamp = DateTime.UtcNow;
            cancel = false;
        }

        private void FillInsuranceProviderInfo(PatientInsuranceInfo info)
        {
            if (string.IsNullOrEmpty(info.InsuranceProviderKey)) return;
            
                // When no provider has this key, the record keeps whatever provider details it
                // already carries.
                var provider = (InsuranceProviderInfo)Entities.Get("InsuranceProvider", info.InsuranceProviderKey);
                if (provider != null)
                {
                    info.FillInsuranceProviderInfo(provider);
                }
            
        }
        #endregion
    }
}
