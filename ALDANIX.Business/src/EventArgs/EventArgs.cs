using ALDANIX.Business.Entity;

namespace ALDANIX.Business.EventArgs
{
    public class RepositoryRecordEventArg<T> : System.EventArgs
    {
        public T Item { get; set; }
        public UserInfo CurrentUser { get; set; }
    }

    public class RepositoryCancelableEventArg<T> : RepositoryRecordEventArg<T>
    {
        /// <summary>
        /// False until a handler sets it.
        /// </summary>
        public bool Cancel { get; set; }
    }

    /// <summary>A record event of any entity, as plug-ins get it.</summary>
    public class EntityEventArg : System.EventArgs
    {
        /// <summary>
        /// All three values are fixed here; the properties have no setters.
        /// </summary>
        public EntityEventArg(UserInfo user, string entityName, EntityRecord item)
        {
            User = user;
            EntityName = entityName;
            Item = item;
        }

        public UserInfo User { get; }
        public string EntityName { get; }
        public EntityRecord Item { get; }
    }
}
