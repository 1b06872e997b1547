/*
 * Stores sample test records with no business rules of their own. After startup it adds non-unique
 * indexes on CreationDate and Stamp. The before-save hook never cancels, and the after-save hook
 * always allows journalizing. Both hooks pass through to private methods that hold no logic.
 */
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Entity.Environmental;
using ALDANIX.Business.EventArgs;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Request;
using ALDANIX.Repository.quaroMex.Extensions;
using Microsoft.Extensions.DependencyInjection;
using ALDANIX.Business.SupportClasses;
#pragma warning disable 169

namespace ALDANIX.Repository.quaroMex.Environmental
{
    public class SampleTestRepository : Repository<SampleTestInfo>
    {
        protected override int PriorityOfSync => 200;

        protected override void AfterStartup()
        {
            // Both indexes are non-unique, so any number of samples may share a creation date or a
            // stamp.
            AddIndex("CreationDate", unique: false);
            AddIndex("Stamp", unique: false);
        }

        protected override void BeforeAddOrUpdate(SampleTestInfo info, UserInfo user, out bool cancel)
        {
            // The private hook sets cancel to false unconditionally, so no save is ever cancelled
            // here.
            Repo_BeforeAddOrUpdate(info, user, out cancel);
        }

        protected override void AfterAddOrUpdate(SampleTestInfo info, UserInfo user, out bool canJournalize)
        {
            Repo_AfterAddOrUpdate(info, user);
            // Journalizing is allowed for every save, and it is set only after the private hook
            // returns.
            canJournalize = true;
        }

        private void Repo_BeforeAddOrUpdate(SampleTestInfo item, UserInfo user, out bool cancel)
        {
            cancel = false;
        }

        private void Repo_AfterAddOrUpdate(SampleTestInfo item, UserInfo user)
        {
        }
    }
}
