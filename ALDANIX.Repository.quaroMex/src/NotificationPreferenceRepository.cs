/*
 * Two repositories, one for notification preferences and one for notification records, both with
 * sync priority zero and with journaling turned off after every save and delete. At startup the
 * preference repository indexes UserKey, Type and Event, and the notification repository indexes
 * Status and Type.
 */
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Notifications;
using System;

namespace ALDANIX.Repository.quaroMex
{
    public class NotificationPreferenceRepository : Repository<NotificationPreferenceInfo>
    {
        protected override int PriorityOfSync => 0;

        protected override void AfterStartup()
        {
            AddIndex("UserKey", false, false);
            AddIndex("Type", false, false);
            AddIndex("Event", false, false);
        }

        /// <summary>
        /// Setting the out flag to false keeps preference changes out of the journal.
        /// </summary>
        protected override void AfterAddOrUpdate(NotificationPreferenceInfo item, UserInfo user, out bool canJournalize)
        {
            canJournalize = false;
        }

        protected override void AfterDelete(NotificationPreferenceInfo item, out bool canJournalize)
        {
            canJournalize = false;
        }
    }

    public class NotificationRepository : Repository<NotificationInfo>
    {
        protected override int PriorityOfSync => 0;

        protected override void AfterStartup()
        {
            AddIndex("Status", false, false);
            AddIndex("Type", false, false);
        }

        protected override void AfterAddOrUpdate(NotificationInfo item, UserInfo user, out bool canJournalize)
        {
            canJournalize = false;
        }

        /// <summary>
        /// Deleting a notification record is not journaled either; only the hooks shown here decide
        /// that.
        /// </summary>
        protected override void AfterDelete(NotificationInfo item, out bool canJournalize)
        {
            canJournalize = false;
        }
    }
}
