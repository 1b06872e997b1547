using ALDANIX.Business.Entity;

namespace ALDANIX.Repository.quaroMex
{
    /// <summary>
    /// Handles operations related to ICD (International Classification of Diseases) codes.
    /// </summary>
    public class IcdCodeRepository : Repository<IcdCodeInfo>
    {
        /// <summary>
        /// Gets the priority of synchronization for ICD codes, used in ordering sync operations.
        /// </summary>
        protected override int PriorityOfSync => 200;

        /// <summary>
        /// Configures indices for efficient querying by code and display description.
        /// </summary>
        protected override void AfterStartup()
        {
            // Codes and display texts are looked up by value, so both get an index; the two false
            // arguments leave them non-unique, which lets the same code or text appear on more
            // than one record.
            AddIndex("Code", false, false);
            AddIndex("Display", false, false);
        }
    }
}
