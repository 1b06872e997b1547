using System.Collections.Generic;
using ALDANIX.Business;
using ALDANIX.Business.Entity;

namespace ALDANIX.Repository.quaroMex
{
    /// <summary>
    /// Handles operations related to laboratory locations, encapsulating business logic.
    /// </summary>
    public class LabLocationRepository : Repository<LabLocatioInfo>
    {
        /// <summary>
        /// Perform any processing needed after the app has finished start-up.
        /// </summary>
        protected override void AfterStartup()
        {

        }

        /// <summary>
        /// Overrides the synchronization priority for this repository.
        /// </summary>
        protected override int PriorityOfSync => 990;

        /// <summary>
        /// Perform operations before ading or updating an item.
        /// </summary>
        protected override void BeforeAddOrUpdate(LabLocatioInfo item, UserInfo user, out bool cancel)
        {
            // The checks here never cancel. They only clear the item's error state before it is
            // saved.
            Repo_BeforeAddOrUpdate(item, out cancel);
        }

        /// <summary>
        /// After the fact, after updating an item.
        /// </summary>
        protected override void AfterAddOrUpdate(LabLocatioInfo item, UserInfo user, out bool canJournalize)
        {
            Repo_AfterAddOrUpdate(item);
            // Unlike keys and languages, location changes are always written to the change
            // journal.
            canJournalize = true;
        }

        /// <summary>
        /// Resets the error state of the item before it is saved.
        /// </summary>
        /// <param name="item">The item about to be saved.</param>
        /// <param name="cancel">Always false.</param>
        private void Repo_BeforeAddOrUpdate(LabLocatioInfo item, out bool cancel)
        {
            cancel = false;
            // Errors from an earlier save are cleared, so only problems found in this pass remain
            // on the item.
            item.HasErrors = false;
            if (item.Errors == null)
            {
                // A null error list is replaced first so that Clear and any later additions never
                // run on null.
                item.Errors = new List<string>();
            }
            item.Errors.Clear();
        }

        private void Repo_AfterAddOrUpdate(LabLocatioInfo item)
        {
        }
    }
}
