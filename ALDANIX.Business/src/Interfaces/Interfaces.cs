/*
 * Declares the contracts the business layer codes against: a repository that stores, finds,
 * filters and syncs the records of one entity, a typed storage driver with indexes and keys, a
 * logger, a user store that also handles login and registration, an empty marker interface for the
 * entity manager, and a plug-in contract. Only members are declared here, with no behaviour, so
 * what each call does on a missing key or an empty filter rests with each implementation.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Journals;
using ALDANIX.Business.Notifications;
using ALDANIX.Business.Request;
using ALDANIX.Business.Responses;
using ALDANIX.Business.Settings;

namespace ALDANIX.Business.Interfaces
{
    /// <summary>
    /// A store of entity records that the entity manager reaches by entity name.
    /// </summary>
    public interface IRepository
    {
        bool IsReady { get; set; }
        bool HasStarted { get; set; }
        /// <summary>
        /// Setup is given the entity name and the service provider; IsReady and HasStarted have
        /// setters, so both callers and implementations can change them.
        /// </summary>
        void Setup(string entityName, IServiceProvider services);
        void Startup();
        void UpdateDirect(object item);
        string SyncFromClient(SyncRecord info);
        object GetNewRecord();
        IEnumerable<EntityRecord> GetAll();
        EntityRecord Find(string key);
        EntityRecord FindByClientKey(string clientName, string key);
        EntityRecord FindByClientKey(string fulllLimsKey);
        object AddOrUpdate(UpsertRequest request);
        object GetUpdated(string key);
        object Remove(string key);
        object FindRecord(object item);
        IEnumerable<EntityRecord> Fetch(string fieldName, object value);
        object FetchFirst(string fieldName, object value);
        IEnumerable<EntityRecord> Lookup(List<FieldFilterInfo> filters);
        /// <summary>
        /// Takes the same filter list as Lookup, but returns a count instead of the records.
        /// </summary>
        int LookupCount(List<FieldFilterInfo> filters);
        Type GetRecordType();
        /// <summary>
        /// The type name is written out in full because, inside ALDANIX.Business, a bare
        /// DataRequest resolves to the namespace ALDANIX.Business.DataRequest, not to the class.
        /// </summary>
        DataResults Get(ALDANIX.Business.DataRequest.DataRequest request, DataRequestFilter filter);
        void Dump();
        IEnumerable<NotificationEventInfo> GetEvents();
    }

    /// <summary>
    /// Storage of the records of one entity.
    /// </summary>
    public interface IDataDriver<T> where T : EntityRecord
    {
        string StorageFilePath { get; }
        string StorageLocation { get; }
        Dictionary<string, string> KEYS { get; set; }
        IEnumerable<T> GetAll();
        IEnumerable<T> GetHot(int days);
        T Get(string key);
        T GetByClientKey(string partialKey);
        string CheckLastKey(string prefix, string lastKey);
        bool Upsert(T item);
        int Delete(string key);
        void AddIndex(string field, bool isUnique);
        void DropIndex(string field);
        Task RefreshDatabase(DateTime fromDate);
        Task<bool> DisconnectDatabase();
        /// <summary>
        /// Takes the ILogger declared below and returns text rather than a success flag.
        /// </summary>
        string RebuildDataFile(ILogger logger);
    }

    /// <summary>
    /// The program's log of errors, events and messages.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Three overloads: an exception, plain text, or text with extra named values.
        /// </summary>
        void LogError(Exception ex);
        void LogError(string message);
        void LogError(string message, Dictionary<string, object> data);
        void LogEvent(string message);
        void LogMessage(string message);
    }

    /// <summary>
    /// The store of the portal's users.
    /// </summary>
    public interface IUserRepository
    {
        UserInfo Find(string key);
        IEnumerable<UserInfo> GetAll();
        void Remove(string key);
        UserInfo FindByUserName(string userName);
        void Update(UserInfo item);
        UserInfo FindUserByClientKey(string key);
        LoginResponse Login(string userName, string password);
        /// <summary>
        /// Unlike Login, this overload takes no password, only the client key.
        /// </summary>
        LoginResponse LoginByClientKey(string clientKey);
        MessageResponse Register(UserInfo request);
    }

    /// <summary>
    /// Marks the manager that reaches every repository by entity name.
    /// </summary>
    public interface IEntityManager
    {
    }

    /// <summary>
    /// A plug-in loaded from a DLL that acts on the repositories.
    /// </summary>
    public interface IGenericExtensionService
    {
        /// <summary>
        /// Setup is the only member that receives the core settings and the service provider; Start
        /// takes no arguments.
        /// </summary>
        void Setup(CoreSettings settings, IServiceProvider services);
        void Start();
    }
}
