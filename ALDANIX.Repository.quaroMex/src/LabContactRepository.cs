using ALDANIX.Business.Entity;

namespace ALDANIX.Repository.quaroMex
{
    /// <summary>
    /// Manages contact records for laboratories.
    /// </summary>
    public class LabContactRepository : Repository<LabContactInfo>
    {
        /// <summary>
        /// Sets the priority for synchronization operations of laboratory contacts.
        /// </summary>
        protected override int PriorityOfSync => 200;

        /// <summary>
        /// Sets indices to optimize queries related to lab contact details.
        /// </summary>
        protected override void AfterStartup()
        {
            // Contacts are found by type, CLIA number and HAI coordinator ID; all three indexes
            // are non-unique.
            AddIndex("Type", false, false);
            AddIndex("CliaNumber", false, false);
            AddIndex("HAICoordinatorID", false, false);
        }
    }
}
