using ALDANIX.Business.Translation;

namespace ALDANIX.Repository.quaroMex
{
    /// <summary>
    /// Repository class to manage language translations
    /// </summary>
    public class LanguageRepository : Repository<Language>
    {
        /// <summary>
        /// Constructor for the LanguageRepository class
        /// </summary>
        public LanguageRepository()
        {

        }

        ///<inheritdoc/>
        protected override void AfterStartup() 
        { 
        }

        ///<inheritdoc/>
        protected override void BeforeAddOrUpdate(Language item, ALDANIX.Business.UserInfo user, out bool cancel)
        {
            // The item is marked clean before saving, so the stored copy never keeps the dirty
            // flag.
            item.IsDirty = false;
            cancel = false;
        }

        ///<inheritdoc/>
        protected override void AfterAddOrUpdate(Language item, ALDANIX.Business.UserInfo user, out bool canJournalize)
        {
            // Language changes are never written to the change journal.
            canJournalize = false;  
        }

        ///<inheritdoc/>
        protected override int PriorityOfSync { get; }

    }
}
