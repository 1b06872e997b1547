/*
 * Repository of FormInfo items with sync priority 1000 that stamps LastModified with the current
 * UTC time before every save, never cancels a save, adds no indexes at startup, and turns
 * journaling off after each save and delete.
 */
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using System;

namespace ALDANIX.Repository.quaroMex
{
    public class OldFormRepository : Repository<FormInfo>
    {
        protected override int PriorityOfSync => 1000;

        protected override void AfterStartup()
        {
        }

        protected override void BeforeAddOrUpdate(FormInfo item, UserInfo user, out bool cancel)
        {
            item.LastModified = DateTime.UtcNow;
            cancel = false;
        }

        protected override void AfterAddOrUpdate(FormInfo item, UserInfo user, out bool canJournalize)
        {
            canJournalize = false;
        }

        protected override void AfterDelete(FormInfo item, out bool canJournalize)
        {
            canJournalize = false;
        }
    }
}
