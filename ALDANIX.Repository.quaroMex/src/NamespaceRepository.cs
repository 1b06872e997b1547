/*
 * Repository of NameSpace items whose pre-save hook clears IsDirty and never cancels, whose
 * post-save hook turns journaling off, whose startup adds no indexes, and whose sync priority
 * stays at the int default of zero.
 */
using ALDANIX.Business;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Translation;

namespace ALDANIX.Repository.quaroMex
{
    public class NamespaceRepository : Repository<NameSpace>
    {
        protected override void AfterStartup()
        {
        }

        protected override int PriorityOfSync { get; }

        protected override void BeforeAddOrUpdate(NameSpace item, UserInfo user, out bool cancel)
        {
            item.IsDirty = false;
            cancel = false;
        }

        protected override void AfterAddOrUpdate(NameSpace item, UserInfo user, out bool canJournalize)
        {
            canJournalize = false;
        }
    }
}
