using ALDANIX.Business.Entity;

namespace ALDANIX.Repository.quaroMex
{
    /// <summary>
    /// Manages insurance provider information.
    /// </summary>
    public class InsuranceProviderRepository : Repository<InsuranceProviderInfo>
    {
        /// <summary>
        /// Sets the priority for synchronization operations of insurance providers.
        /// </summary>
        protected override int PriorityOfSync => 300;

        /// <summary>
        /// Sets indices to facilitate search operations by name and insurance type.
        /// </summary>
        protected override void AfterStartup()
        {
            // Index by name and by insurance type; both are non-unique, so several providers may
            // share a name or a type.
            AddIndex("Name", false, false);
            AddIndex("InsuranceType", false, false);
        }
    }
}
