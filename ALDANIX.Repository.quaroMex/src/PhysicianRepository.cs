/*
 * Stores physician records and registers indexes on facility key, contact type and name at
 * startup. Apart from its sync priority, other behavior comes from the base repository.
 */
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.EventArgs;

namespace ALDANIX.Repository.quaroMex
{
    public class PhysicianRepository : Repository<PhysicianInfo>
    {
        #region [ Overrides ]

        protected override int PriorityOfSync { get => 400; }

        protected override void AfterStartup()
        {
            AddIndex("FacilityKey");
            AddIndex("ContactType");
            AddIndex("Name");
        }

        #endregion
    }
}
