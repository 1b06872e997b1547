/*
 * Repository of translated namespace names that never cancels a save, clears IsDirty after each
 * save rather than before, turns journaling off, adds no indexes at startup, and leaves its sync
 * priority at the int default of zero.
 */
using ALDANIX.Business;
using ALDANIX.Business.Translation;

namespace ALDANIX.Repository.quaroMex
{
    public class NamespaceTranslationRepository : Repository<NamespaceTranslatedName>
    {
        protected override void AfterStartup()
        {
        }

        protected override void BeforeAddOrUpdate(NamespaceTranslatedName item, UserInfo user, out bool cancel)
        {
            cancel = false;
        }

        protected override void AfterAddOrUpdate(NamespaceTranslatedName item, UserInfo user, out bool canJournalize)
        {
            item.IsDirty = false;
            canJournalize = false;
        }

        protected override int PriorityOfSync { get; }
    }
}
