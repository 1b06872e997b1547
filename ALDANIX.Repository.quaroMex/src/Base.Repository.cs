/*
 * Keeps every record of one entity type in a shared in-memory dictionary and writes each add,
 * update and delete straight through to a storage driver. Setup wires the services and the driver,
 * and Startup then loads the dictionary from storage in the background, imports any pending add or
 * upsert files, and starts a six-hour timer. Add, Update and Remove all follow the same order:
 * validate, run the cancellable before-hooks and before-events, save, update the cache, run the
 * after-hooks and after-events, then write a sync journal entry. Reads come from the cache, with
 * CanYouFindRecord as a fallback to storage. Get combines filters, global search, master/details
 * joins, ordering, projection, after-lookup events and paging over the cache, using dynamic LINQ
 * query strings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ALDANIX.Business;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.EventArgs;
using ALDANIX.Business.Helpers;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Journals;
using ALDANIX.Business.Notifications;
using ALDANIX.Business.Request;
using ALDANIX.Business.Responses;
using ALDANIX.Business.Settings;
using ALDANIX.Repository.quaroMex.DatabaseDrivers;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALDANIX.Repository.quaroMex
{
    /// <summary>
    /// Base repository for iConnect entity records.
    /// </summary>
    /// <typeparam name="T">Anything that inherits from EntityRecord</typeparam>
    public abstract class Repository<T> : GenericRepository<T>, IRepository where T : EntityRecord
    {

        /// <summary>
        /// The property is static in a generic class, so every repository instance with the same T
        /// shares one dictionary, while each different T gets its own. Keys compare with
        /// OrdinalIgnoreCase, so "smp001" and "SMP001" reach the same entry, and the ToUpper calls
        /// elsewhere do not change which record is hit. InitializeData replaces the whole
        /// dictionary, so code holding the old instance keeps seeing the old contents.
        /// </summary>
        internal static ConcurrentDictionary<string, T> Records { get; set; } = new ConcurrentDictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Created once in Setup by GetDataStorage. Every persist, delete, index change and key
        /// check goes through this driver, so Setup must run before Startup or any write.
        /// </summary>
        internal IDataDriver<T> DataStorage { get; set; }

        public string LastKey { get; set; } = null;
        public string EntityName { get; set; }
        public bool IsReady { get; set; }
        private bool _isDumping { get; set; }
        public bool HasStarted { get; set; }
        protected CoreSettings Settings { get; private set; }
        protected IServiceProvider Services { get; set; }
        protected IUserRepository Users { get; private set; }
        protected ILogger Logger { get; private set; }
        protected Journalizer Journal { get; private set; }
        protected KeyRepository KeyKeeper { get; private set; }
        protected DataRequestRepository DataRequests { get; private set; }
        protected GridViewRepository GridViewRepo { get; private set; }
        protected FormRepository FormRepo { get; private set; }
        protected LoginPageRepository LoginPage { get; private set; }
        private bool UseSearchEngine { get; set; }
        /// <summary>
        /// Set only by SetupFullTextEngine. UseSearchEngine stays false until that method has
        /// loaded data into the engine, and Get checks that flag to decide whether global search
        /// goes through the engine or through dynamic LINQ filters.
        /// </summary>
        private ISearchEngine _searchEngine;
        /// <summary>
        /// On each read it asks SessionManager for the current manager. When there is none, it
        /// builds a new EntityManager from Settings and Services, so outside a session each access
        /// creates a fresh instance. Settings and Services only exist after Setup.
        /// </summary>
        protected EntityManager Entities
        {
            get
            {
                var manager = SessionManager.GetManager();
                if (manager == null)
                    manager = new EntityManager(Settings, Services);

                return manager;
            }
        }

        #region Setup

        /// <summary>
        /// Settings is read before GetDataStorage because the driver is built from EntityName and
        /// Settings. IUserRepository is fetched with GetRequiredService, which throws when it is
        /// not registered. The other services use GetService, which returns null when a service is
        /// missing, so those properties can stay null.
        /// </summary>
        public void Setup(string entityName, IServiceProvider services)
        {
            EntityName = entityName;

            Settings = services.GetService<CoreSettings>();

            DataStorage = GetDataStorage();

            Journal = services.GetService<Journalizer>();
            KeyKeeper = services.GetService<KeyRepository>();
            DataRequests = services.GetService<DataRequestRepository>();

            Users = services.GetRequiredService<IUserRepository>();

            GridViewRepo = services.GetService<GridViewRepository>();
            FormRepo = services.GetService<FormRepository>();
            LoginPage = services.GetService<LoginPageRepository>();
            Logger = services.GetService<ILogger>();
            Services = services;

            DoCoreVersionDataUpdates();
        }

        /// <summary>
        /// Builds the engine for the given info type and awaits the load of the current cache
        /// contents. UseSearchEngine is switched on only after that load finishes, so Get never
        /// queries an engine that has not received the records yet.
        /// </summary>
        public async Task SetupFullTextEngine(Type infoType)
        {
            _searchEngine = new GlobalSearchEngine(infoType);

            await _searchEngine.AddData(Repository<T>.Records.Values.Cast<TestInfo>().ToList());

            UseSearchEngine = true;
        }

        #endregion

        #region Storage Related Logic

        /// <summary>
        /// Get the driver to use to store this entity.
        /// </summary>
        /// <returns>An instance of a driver.</returns>
        private IDataDriver<T> GetDataStorage()
        {
            // Each entity gets its own driver, keyed by EntityName and configured from Settings.
            // CheckForAdds and CheckForUpdates open a second driver of the same type on a
            // temporary file.
            return new LiteDbDriver<T>(EntityName, Settings);
        }
        #endregion

        #region Startup & Initialization
        /// <summary>
        /// This is called when the domain instance for this entity is initialized.
        /// </summary>
        public virtual void Startup()
        {
            // HasStarted and the key-keeper sync happen on the caller's thread, so the next
            // generated key is correct as soon as Startup returns, even though the cache is still
            // loading. Callers that need data must wait for IsReady.
            HasStarted = true;

            UpdateKeyKeeper();

            // The order inside the background task matters. The cache must be loaded before
            // AfterStartup and before the add and upsert imports, because AddOrUpdate matches
            // incoming records against Records. IsReady is set last, so if any step throws, the
            // exception stays inside the task and IsReady remains false.
            Task.Run(() =>
            {
                InitializeData();

                AddBaseIndexes();

                AfterStartup();

                CheckForAdds();

                CheckForUpdates();

                SetupTimer();

                IsReady = true;

                GC.Collect();
            });
        }

        protected abstract void AfterStartup();

        protected abstract int PriorityOfSync { get; }

        /// <summary>
        /// Adds three non-unique indexes on the driver for Key, LimsKey and Stamp. This runs after
        /// InitializeData and before the import steps.
        /// </summary>
        private void AddBaseIndexes()
        {
            AddIndex(nameof(EntityRecord.Key), false);
            AddIndex(nameof(EntityRecord.LimsKey), false);
            AddIndex(nameof(EntityRecord.Stamp), false);
        }

        /// <summary>
        /// Replaces the cache with a fresh dictionary that uses the same case-insensitive comparer,
        /// then fills it with everything in storage. Each loaded item is marked not dirty because
        /// it matches what is stored. When storage holds two keys that differ only by case, TryAdd
        /// keeps the first one and drops the later one.
        /// </summary>
        protected virtual void InitializeData()
        {
            var dataResults = DataStorage.GetAll();
            Records.Clear();
            Records = null;
            Records = new ConcurrentDictionary<string, T>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in dataResults)
            {
                item.IsDirty = false;
                Records.TryAdd(item.Key, item);
            }
        }

        /// <summary>
        /// Update the KeyKeeper with the last used key based on the data set.
        /// </summary>
        private void UpdateKeyKeeper()
        {
            // GetNewRecord provides the Prefix for this entity type. An empty Prefix means keys
            // for this type are not generated through KeyKeeper, so nothing is synced.
            var item = GetNewRecord();
            if (string.IsNullOrEmpty(item.Prefix)) return; // do not track this type of entity...

            string currentEntityKey = KeyKeeper.GetLastKey(item.Prefix);

            // The driver is given the keeper's current last key and returns a later key found in
            // storage, or an empty value when there is none, in which case the keeper's value
            // stays.
            string lastKey = DataStorage.CheckLastKey(item.Prefix, currentEntityKey);
            if (string.IsNullOrEmpty(lastKey)) return; // keep our current key...no other key found

            // The numeric part starts after the prefix, the client code and two more characters.
            // For example, with prefix "SMP", client code "AB" and a stored key "SMPAB240123",
            // prefixLen is 7, the substring is "0123", non-digits are stripped, and the keeper is
            // set to 123. A suffix with no digits left would make Convert.ToInt64 throw.
            int prefixLen = (item.Prefix + Settings.ClientCode + "YY").Length;
            long keyNum = Convert.ToInt64(Regex.Replace(lastKey.Substring(prefixLen), "[^0-9]", ""));

            KeyKeeper.SetLastKey(item.Prefix, keyNum);
        }

        /// <summary>
        /// With recreate true, the index is dropped before it is added again, which allows the
        /// uniqueness to change. With recreate false, the driver is asked to add the index
        /// directly.
        /// </summary>
        public virtual void AddIndex(string field, bool unique = false, bool recreate = false)
        {
            if (recreate)
                DropIndex(field);

            DataStorage.AddIndex(field, unique);
        }

        public virtual void DropIndex(string field)
        {
            DataStorage.DropIndex(field);
        }

        #endregion

        #region Event - Logic

        public event EventHandler<RepositoryCancelableEventArg<T>> OnBeforeAdd;
        public event EventHandler<RepositoryRecordEventArg<T>> OnAfterAdd;
        public event EventHandler<RepositoryCancelableEventArg<T>> OnBeforeUpdate;
        public event EventHandler<RepositoryRecordEventArg<T>> OnAfterUpdate;
        public event EventHandler<RepositoryCancelableEventArg<T>> OnBeforeDelete;
        public event EventHandler<RepositoryRecordEventArg<T>> OnAfterDelete;


        /// <summary>
        /// The entity-level event from the base class fires first and cannot cancel. After that,
        /// the instance event handlers all receive the same argument object, so any handler can set
        /// Cancel, and a later handler can set it back. The out value is whatever Cancel holds
        /// after the last handler.
        /// </summary>
        protected void RaiseBeforeAdd(T item, UserInfo user, out bool cancel)
        {
            cancel = false;
            RaiseBeforeAddEvent(EntityName, item);
            if (OnBeforeAdd is not null)
            {
                var e = new RepositoryCancelableEventArg<T>
                {
                    Item = item, Cancel = cancel, CurrentUser = user
                };
                OnBeforeAdd(this, e);
                cancel = e.Cancel;
            }
        }

        /// <summary>
        /// Returns a completed true task, so the async add path can await it. Handlers run
        /// synchronously before it returns.
        /// </summary>
        protected Task<bool> RaiseAfterAdd(T item, UserInfo user)
        {
            RaiseAfterAddEvent(EntityName, item);
            if (OnAfterAdd is not null)
            {
                var e = new RepositoryRecordEventArg<T> {Item = item, CurrentUser = user};
                OnAfterAdd(this, e);
            }

            return Task.FromResult(true);
        }

        protected void RaiseBeforeUpdate(T item, UserInfo user, out bool cancel)
        {
            cancel = false;
            RaiseBeforeUpdateEvent(EntityName, item);
            if (OnBeforeUpdate is not null)
            {
                var e = new RepositoryCancelableEventArg<T>
                {
                    Item = item, CurrentUser = user, Cancel = cancel
                };
                OnBeforeUpdate(this, e);
                cancel = e.Cancel;
            }
        }

        protected Task<bool> RaiseAfterUpdate(T item, UserInfo user)
        {
            RaiseAfterUpdateEvent(EntityName, item);
            if (OnAfterUpdate is not null)
            {
                var e = new RepositoryRecordEventArg<T>
                {
                    Item = item, CurrentUser = user
                };
                OnAfterUpdate(this, e);
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Unlike the add and update raisers, the delete raisers call only the instance event, not
        /// the base class entity-level event.
        /// </summary>
        protected void RaiseBeforeDelete(T item, UserInfo user, out bool cancel)
        {
            cancel = false;
            if (OnBeforeDelete is not null)
            {
                var e = new RepositoryCancelableEventArg<T>
                {
                    Item = item, Cancel = cancel, CurrentUser = user
                };
                OnBeforeDelete(this, e);
                cancel = e.Cancel;
            }
        }

        /// <summary>
        /// The argument carries no CurrentUser, unlike the other after-event raisers.
        /// </summary>
        protected Task<bool> RaiseAfterDelete(T item)
        {
            if (OnAfterDelete is not null)
            {
                var e = new RepositoryRecordEventArg<T> {Item = item};
                OnAfterDelete(this, e);
            }

            return Task.FromResult(true);

        }

        #endregion

        #region Business Logic

        /// <summary>
        /// Converts any object through JSON into T and upserts it into storage only. It does not
        /// touch the cache, run hooks or events, or write a journal entry, so Records keeps its old
        /// value until InitializeData runs again.
        /// </summary>
        public virtual void UpdateDirect(object item)
        {
            T dataItem = JObject.FromObject(item).ToObject<T>();
            DataStorage.Upsert(dataItem);
        }


        /// <summary>
        /// Search the storage for the given key OR Lims Key.
        /// </summary>
        /// <param name="key">The system key to search for.</param>
        /// <param name="partialLimsKey">The Lims Key to search for.</param>
        /// <returns>The record based on either search or NULL if nothing is found.</returns>
        protected virtual T CanYouFindRecord(string key, string partialLimsKey)
        {
            // assume no store, so always return null...
            return default(T);
        }

        /// <summary>
        /// Saves a dirty record and persists it to the database store right away.
        /// </summary>
        /// <param name="action">Add, Update, or Delete</param>
        /// <param name="item">The item to save.</param>
        /// <returns>The dirty record as a COPY of the item that was given to store, resolving references.</returns>
        protected virtual T SaveDirtyRecord(string action, T item)
        {
            // Before persisting, the item is marked with a pending update, a new UTC stamp and
            // IsDirty. IsDirty stays true on the cached copy, which is what StoreData later
            // selects. The action is compared case-insensitively, so "Delete" and "DELETE" both
            // take the delete branch.
            item.HasPendingUpdate = true;
            item.Stamp = GetStamp();
            item.IsDirty = true;
            if (action.ToUpper() == "DELETE")
            {
                var key = item.Key;
                DataStorage.Delete(key);
            }
            else
            {
                // realtime!
                DataStorage.Upsert(item);
            }

            // The caller gets CloneAs<T> of the saved item. Add and Update put this returned
            // object into the cache, not the item that was passed in.
            return item.CloneAs<T>();
        }

        /// <summary>
        /// Called before an add or update to validate pass-thru the item to add or update.
        /// </summary>
        /// <param name="item">The item as it exists always.</param>
        /// <param name="cancel">Allow a cancel if not valid.</param>
        protected virtual void BeforeAddOrUpdate(T item, UserInfo user, out bool cancel)
        {
            // ValidateRecord can change item.Key to the key of an existing duplicate, so
            // validation runs before the save. This base version never cancels.
            ValidateRecord(item);
            cancel = false;
        }

        /// <summary>
        /// In the async variant, the returned bool is the cancel flag. False here means go ahead.
        /// </summary>
        protected virtual Task<bool> BeforeAddOrUpdate(T item, UserInfo user)
        {
            ValidateRecord(item);
            return Task.FromResult(false);
        }

        /// <summary>
        /// Called after an add or update to pass-thru the item as it exists after the add or update.
        /// </summary>
        /// <param name="item">The item as it exists always.</param>
        /// <param name="user">The user who made the change.</param>
        protected virtual void AfterAddOrUpdate(T item, UserInfo user, out bool canJournalize)
        {
            // The async hook below returns true, meaning the journal entry may be written. Derived
            // classes return false to suppress it.
            canJournalize = true;
        }

        protected virtual Task<bool> AfterAddOrUpdate(T item, UserInfo user)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Called before a delete in case we need to check dependent data prior to remove it.
        /// </summary>
        /// <param name="item">Item about to be removed.</param>
        /// <param name="cancel">If required condition to remove it exists...then cancel it...</param>
        protected virtual void BeforeDelete(T item, out bool cancel)
        {
            cancel = false;
        }

        /// <summary>
        /// Called after delete for flexible reuse and to pass-thru the item deleted.
        /// </summary>
        /// <param name="item">Item that was removed.</param>
        protected virtual void AfterDelete(T item, out bool canJournalize)
        {
            canJournalize = true;
        }


        /// <summary>
        /// Get a new, brand new, record.
        /// </summary>
        /// <returns>A blank instance of this entity type.</returns>
        public T GetNewItem()
        {
            // Looks up a public method named DefaultNewItem on T and invokes it with this
            // repository as the target. When no such method exists, or it returns null, the
            // parameterless constructor of T is used, which throws when T has none. GetNewRecord
            // uses the same logic.
            T item = default;

            MethodInfo mi = typeof(T).GetMethod("DefaultNewItem");
            if (mi is not null)
                item = (T)mi.Invoke(this, null);

            return item ?? (T)typeof(T).GetConstructor(new Type[0]).Invoke(new object[0]);
        }

        /// <summary>
        /// Add the given item to the database
        /// </summary>
        /// <param name="request">The request holding the new data item and the user making it.</param>
        /// <returns>Added item as a new object to the caller.</returns>
        protected virtual T Add(UpsertRequest request)
        {
            // Works on the JSON held in request.Item. On success, request.Item is replaced with
            // the saved item's JSON. On cancel, it holds the item as validated, including any key
            // already assigned, and the method returns null.
            var itemBefore = request.Item.ToObject<T>();

            // Runs before validation, so even a cancelled add uses up a key from KeyKeeper.
            AssignNewKey(itemBefore);

            string lKey = itemBefore.KeyEncoded;

            // Checked before the events are raised. Both the hook and the event handlers can
            // cancel, and if the hook cancels, OnBeforeAdd is never raised.
            BeforeAddOrUpdate(itemBefore, request.User, out var cancel);

            if (cancel)
            {
                request.Item = JObject.FromObject(itemBefore);
                return default;
            }

            RaiseBeforeAdd(itemBefore, request.User, out cancel);

            if (cancel)
            {
                request.Item = JObject.FromObject(itemBefore);
                return default;
            }

            // "Update" is passed so the driver upserts; only "DELETE" changes the branch. The
            // returned object is the one that gets cached and reported.
            T itemAfter = SaveDirtyRecord("Update", itemBefore);

            // TryAdd leaves an existing entry under the same key in place. This happens when
            // ValidateRecord matched a duplicate and took its key, and in that case storage holds
            // the new values while the cache keeps the old object.
            Records.TryAdd(itemAfter.Key.ToUpper(), itemAfter);

            // The hook runs before the after-event, and its out flag can only switch journaling
            // off. A request that already had RecordJournal false stays false.
            AfterAddOrUpdate(itemAfter, request.User, out var canJournalize);

            RaiseAfterAdd(itemAfter, request.User);

            if (!canJournalize)
                request.RecordJournal = canJournalize;

            RecordJournal(itemAfter, "Add", request.RecordJournal);

            // Replacing request.Item is what lets AddOrUpdate return the saved state by
            // deserializing request.Item again.
            request.Item = JObject.FromObject(itemAfter);
            return itemAfter;
        }

        /// <summary>
        /// Add the given item to the database asychronously.
        /// </summary>
        /// <param name="request">The request holding the new data item and the user making it.</param>
        /// <returns>Added item as a new object to the caller.</returns>
        protected virtual async Task<T> AddAsync(UpsertRequest request)
        {
            // Same sequence as Add, except that the before and after hooks are the awaited
            // overloads, whose return values are the cancel flag and the journal flag
            // respectively.
            var itemBefore = request.Item.ToObject<T>();

            AssignNewKey(itemBefore);

            string lKey = itemBefore.KeyEncoded;

            // A true result cancels before OnBeforeAdd is raised, leaving request.Item with the
            // item as validated, as in the synchronous path.
            var cancel = await BeforeAddOrUpdate(itemBefore, request.User);

            if (cancel)
            {
                request.Item = JObject.FromObject(itemBefore);
                return default;
            }

            RaiseBeforeAdd(itemBefore, request.User, out cancel);

            if (cancel)
            {
                request.Item = JObject.FromObject(itemBefore);
                return default;
            }

            T itemAfter = SaveDirtyRecord("Update", itemBefore);

            Records.TryAdd(itemAfter.Key.ToUpper(), itemAfter);

            // A false result from the async hook turns journaling off for this request. A true
            // result leaves the request's own RecordJournal unchanged.
            var officalCanJournalize = await AfterAddOrUpdate(itemAfter, request.User);

            await RaiseAfterAdd(itemAfter, request.User);

            if (!officalCanJournalize)
                request.RecordJournal = officalCanJournalize;

            RecordJournal(itemAfter, "Add", request.RecordJournal);

            request.Item = JObject.FromObject(itemAfter);
            return itemAfter;
        }


        /// <summary>
        /// Assigns a new key from the keykeeper to the item given.
        /// </summary>
        /// <param name="er">Data item to receive new key.</param>
        protected void AssignNewKey(EntityRecord er)
        {
            // Only items without a key get one, so an item that already has a key keeps it. Keys
            // are drawn repeatedly until one is not in the cache. For example, if the keeper
            // returns a key that is already cached, the next key is tried.
            if (string.IsNullOrEmpty(er.Key))
            {
                var key = KeyKeeper.GetNextKey(er.Prefix, true);
                while (Records.ContainsKey(key))
                    key = KeyKeeper.GetNextKey(er.Prefix, true);

                er.Key = key;
                // Clearing KeyEncoded makes it be rebuilt from the new key when it is next read.
                er.KeyEncoded = string.Empty;
            }
        }

        /// <summary>
        /// Remove the item from the repository and the database store.
        /// </summary>
        /// <param name="key">Key of item to remove.</param>
        public virtual T Remove(string key)
        {
            // Find returns null for an empty or unknown key, so nothing is raised or journaled.
            // The record that is removed is the one Find returns after CloneAs.
            var item = Find(key);
            if (item is null) return null;

            BeforeDelete(item, out var cancel);
            // A cancelled removal returns the found item, not null. Callers can therefore tell
            // "not found" apart from "cancelled", but they cannot tell "cancelled" apart from
            // "removed" by the return value alone.
            if (cancel)
                return item;

            // Delete events take the user from SessionManager.CurrentUser, because Remove receives
            // only a key.
            RaiseBeforeDelete(item, SessionManager.CurrentUser, out cancel);
            if (cancel)
                return item;

            // The record is deleted from storage before the cache entry is removed. If TryRemove
            // then fails, storage and cache disagree until the next InitializeData.
            var dbItem = SaveDirtyRecord("Delete", item);

            // The comparer ignores case, so ToUpper does not affect the match. TryRemove fails
            // only when the key is not cached, and that case is only logged.
            if (!Records.TryRemove(key.ToUpper(), out var value))
            {
                Logger.LogError("Could not removed the record from the Repository!\nError: no error report, was a TryRemove from Memory.\nKey: " + key + "\nStack: Repository.Remove");
            }

            // AfterDelete's flag becomes the journal flag directly. The delete journal entry gets
            // the sync priority plus 2.
            AfterDelete(dbItem, out var canJournalize);
            RaiseAfterDelete(dbItem);
            RecordJournal(dbItem, "Delete", canJournalize);
            return dbItem;
        }

        /// <summary>
        /// Update the given item in the database.
        /// </summary>
        /// <param name="request">The request holding the item to update/set and the user making it.</param>
        /// <remarks>This only applies to already existing records.</remarks>
        protected virtual T Update(UpsertRequest request)
        {
            // Updates the existing record under the item's key and fills request.Item with the
            // saved state.
            var item = request.Item.ToObject<T>();
            // An item without a key is treated as new and goes through Add, which assigns a key.
            if (string.IsNullOrEmpty(item.Key))
                return Add(request);

            BeforeAddOrUpdate(item, request.User, out var cancel);
            if (cancel)
            {
                request.Item = JObject.FromObject(item);
                return default;
            }

            RaiseBeforeUpdate(item, request.User, out cancel);

            if (cancel)
            {
                request.Item = JObject.FromObject(item);
                return default;
            }

            // Compares the incoming item with the cached record through UpdateInfo.Fill. Because
            // CanJournal is applied only while RecordJournal is true, it can only switch
            // journaling off.
            var d = UpdateInfo.Fill(Find(item.Key), item);
            if (request.RecordJournal)
                request.RecordJournal = d.CanJournal;

            // The item is saved with the key it came with. The cache assignment below adds the
            // entry if that key was not cached yet, or replaces the existing one.
            T itemAfter = SaveDirtyRecord("Update", item);

            Records[item.Key] = itemAfter;

            AfterAddOrUpdate(itemAfter, request.User, out var canJournalize);

            RaiseAfterUpdate(itemAfter, request.User);

            if (!canJournalize)
                request.RecordJournal = canJournalize;

            RecordJournal(itemAfter, "Update", request.RecordJournal);

            request.Item = JObject.FromObject(itemAfter);

            return itemAfter;
        }


        /// <summary>
        /// Update the given item in the database.
        /// </summary>
        /// <param name="request">The request holding the item to update/set and the user making it.</param>
        /// <remarks>This only applies to already existing records.</remarks>
        protected virtual async Task<T> UpdateAsync(UpsertRequest request)
        {
            var itemBefore = request.Item.ToObject<T>();
            // An item without a key takes the synchronous Add path, not AddAsync.
            if (string.IsNullOrEmpty(itemBefore.Key))
                return Add(request);

            var cancel = await BeforeAddOrUpdate(itemBefore, request.User);
            if (cancel)
            {
                request.Item = JObject.FromObject(itemBefore);
                return default;
            }

            RaiseBeforeUpdate(itemBefore, request.User, out cancel);

            if (cancel)
            {
                request.Item = JObject.FromObject(itemBefore);
                return default;
            }
            // Same journaling rule as in Update: CanJournal can only switch journaling off.
            var d = UpdateInfo.Fill(Find(itemBefore.Key), itemBefore);
            if (request.RecordJournal == true)
                request.RecordJournal = d.CanJournal;

            T itemAfter = SaveDirtyRecord("Update", itemBefore);

            Records[itemBefore.Key] = itemAfter;

            var officalCanJournalize = await AfterAddOrUpdate(itemAfter, request.User);

            await RaiseAfterUpdate(itemAfter, request.User);

            if (!officalCanJournalize)
                request.RecordJournal = officalCanJournalize;

            RecordJournal(itemAfter, "Update", request.RecordJournal);

            request.Item = JObject.FromObject(itemAfter);
            return itemAfter;
        }

        internal virtual void RecordJournal(T dbItem, string action, bool canJournalize)
        {
            // The base priority comes from the derived class and is raised by action. With
            // PriorityOfSync 10, "Add" gives 10, "Update" 11 and "Delete" 12. The comparison
            // ignores case, and any other action keeps the base value.
            int priority = PriorityOfSync;
            if (action.ToLower() == "update")
                priority += 1;
            if (action.ToLower() == "delete")
                priority += 2;

            // The entry records the entity, the UTC time, the action, the priority and the
            // record's keys, and names this side as the sync source.
            SyncIndex info = new SyncIndex
            {
                ALDANIXEntityName = EntityName, Stamp = DateTime.Now.ToUniversalTime(), CrudAction = action, Priority = priority,
                Keys = dbItem.KeysAsDictionary, SyncFrom = "ALDANIX"
            };
            // Adds the record's own key to the entry, stored under the same name used as SyncFrom.
            info.SetKey("ALDANIX", dbItem.Key);

            // The entry is passed to Journal.Add together with canJournalize.
            Journal.Add(info, canJournalize);
        }

        /// <summary>
        /// Update the given list of items into the data storage.
        /// </summary>
        /// <param name="items">The items to Update or Add as required.</param>
        protected virtual void Update(List<T> items)
        {
            // Each item is wrapped in a request with journaling on and routed through AddOrUpdate,
            // so existing records are matched by Key or LimsKey before deciding whether to add or
            // update.
            foreach (var item in items)
            {
                UpsertRequest request = new UpsertRequest { Item = JObject.FromObject(item), RecordJournal = true };
                AddOrUpdate(request);
            }
        }

        /// <summary>
        /// Just return the data we have without locks.
        /// </summary>
        public virtual IEnumerable<T> Fetch(Func<T, bool> predicate)
        {
            // The predicate runs lazily over the live cache values. The results are the cached
            // objects themselves, not clones, so changes to them alter the cache.
            return Records.Values.Where(predicate);
        }

        public virtual T FetchFirst(Func<T, bool> predicate)
        {
            return Records.Values.FirstOrDefault(predicate);
        }

        /// <summary>
        /// Get all data that we have for this type.
        /// </summary>
        /// <returns>Data object set.</returns>
        public virtual IEnumerable<T> GetAll()
        {
            return Records.Values.AsEnumerable();
        }

        /// <summary>
        /// Search the entity based on key,  returning a match.
        /// </summary>
        /// <param name="key">The key to search.</param>
        /// <returns>The 'key' matching item or NULL as it doesn't exist.</returns>
        /// <remarks>This is an internal only lookup that does not guard against NULLs.</remarks>
        public virtual T Find(string key)
        {
            // A null or empty key returns null before the dictionary is touched, because
            // ConcurrentDictionary throws on a null key.
            if (string.IsNullOrEmpty(key)) return null;

            // On a cache miss, the storage fallback is asked. A record it returns is cached under
            // the requested key, so later lookups skip the fallback.
            if (!Records.ContainsKey(key))
            {
                var item = CanYouFindRecord(key, null);
                if (item is not null)
                    Records.TryAdd(key, item);
                else
                    return null;
            }

            // Callers receive CloneAs<T> of the cached entry, unlike Fetch and FindRecord, which
            // hand out the cached object.
            return Records[key].CloneAs<T>();
        }

        /// <summary>
        /// Find an item by the foreign key - deprecated.
        /// </summary>
        /// <param name="clientName">Client to key by.</param>
        /// <param name="key">The key value.</param>
        /// <returns>A match or null.</returns>
        /// <remarks>**this is deprecated, do not use.**</remarks>
        public virtual T FindByClientKey(string clientName, string key)
        {
            if (string.IsNullOrEmpty(clientName)) return null;
            if (string.IsNullOrEmpty(key)) return null;

            // Builds the lowercase client key form; for example, ("LIMS", "S-001") becomes
            // "<lims|s-001>". The string Contains check below is ordinal and case-sensitive, so it
            // matches only LimsKey values stored in lowercase.
            string lKey = string.Format("<{0}|{1}>", clientName, key).ToLower();

            var item = FetchFirst(x => x.LimsKey.Contains(lKey));
            if (item is null)
            {
                // On a miss, the storage fallback is searched by the client key alone.
                item = CanYouFindRecord(null, lKey);
                if (item is not null)
                {
                    string itemKey = item.Key;
                    // If the record found in storage is already cached under its own key, the
                    // cached instance is used and gets the client key added through UpsertKey.
                    // Otherwise the stored record is added to the cache.
                    if (Records.ContainsKey(itemKey))
                    {
                        item = Records[itemKey];
                        item.UpsertKey(clientName, key);
                    }
                    else
                        Records.TryAdd(itemKey, item);
                }
            }

            if (item is not null)
                return item.CloneAs<T>();
            else
                return null;
        }

        /// <summary>
        /// Find an item by the full foreign key.
        /// </summary>
        /// <param name="fullLimsKey">The value in the form of CLIENT|KEY</param>
        /// <returns>A match or null.</returns>
        public virtual T FindByClientKey(string fullLimsKey)
        {
            if (string.IsNullOrEmpty(fullLimsKey)) return null;
            // Accepts both "LIMS|S-001" and "<LIMS|S-001>". The first form is wrapped in angle
            // brackets, and both end up as "<lims|s-001>".
            string lKey = fullLimsKey.ToLower();
            if (!fullLimsKey.StartsWith("<"))
                lKey = ("<" + fullLimsKey + ">").ToLower();

            var item = FetchFirst(x => x.LimsKey.Contains(lKey));
            if (item is null)
            {
                item = CanYouFindRecord(null, lKey);
                if (item is not null)
                {
                    string itemKey = item.Key;
                    if (Records.ContainsKey(itemKey))
                    {
                        // The parts come from the original argument, not the lowercased one. When
                        // the argument already starts with "<", parts[0] keeps the "<" and
                        // parts[1] keeps the ">".
                        var parts = fullLimsKey.Split('|');
                        var key = parts[1];
                        var client = parts[0];
                        item = Records[itemKey];
                        item.UpsertKey(client, key);
                    }
                    else
                        Records.TryAdd(itemKey, item);
                }
            }

            if (item is not null)
                return item.CloneAs<T>();
            else
                return null;
        }

        /// <summary>
        /// Add or update the given item depending on whether it exists.
        /// </summary>
        /// <param name="item">Item to find/add/update.</param>
        public virtual T AddOrUpdate(T item)
        {
            // Journaling is not set here, so it keeps UpsertRequest's default.
            UpsertRequest request = new UpsertRequest { Item = JObject.FromObject(item) };
            return AddOrUpdate(request);
        }

        public override T Update(T item) => AddOrUpdate(item);

        /// <summary>
        /// Add or update the given item depending on whether it exists.
        /// </summary>
        /// <param name="item">Item to find/add/update.</param>
        /// <param name="canJournalize">Whether the change is journalized.</param>
        public virtual T AddOrUpdate(T item, bool canJournalize)
        {
            UpsertRequest request = new UpsertRequest { Item = JObject.FromObject(item), RecordJournal = canJournalize };
            return AddOrUpdate(request);
        }

        /// <summary>
        /// Existence is decided by FindRecord. A miss goes through Add, which assigns a key if the
        /// item has none. A hit goes through Update under the existing record's key.
        /// </summary>
        public virtual T AddOrUpdate(UpsertRequest request)
        {
            T newItem = request.Item.ToObject<T>();
            // FindRecord matches by Key first, then by LimsKey, then through the storage fallback.
            // So an incoming item with no key but a known LimsKey updates that record instead of
            // creating a new one.
            var rItem = FindRecord(newItem);
            if (rItem is null)
                Add(request);
            else
            {
                // Taking over Key and Id from the existing record makes storage treat the save as
                // an overwrite. Clearing KeyEncoded lets it be rebuilt from the adopted key.
                newItem.Key = rItem.Key;
                newItem.KeyEncoded = string.Empty;
                newItem.Id = rItem.Id;
                string lKey = newItem.KeyEncoded; // rebuild the encoded key
                request.Item = JObject.FromObject(newItem);
                Update(request);
            }

            // Add and Update have replaced request.Item with the saved state, or with the item as
            // validated if they cancelled, so this returns a newly deserialized copy of that.
            return request.Item.ToObject<T>(); // return the post-updated item
        }

        public virtual async Task<T> AddOrUpdateAsync(UpsertRequest request)
        {
            T newItem = request.Item.ToObject<T>();
            var rItem = FindRecord(newItem);
            if (rItem is null)
                await AddAsync(request);
            else
            {
                newItem.Key = rItem.Key;
                newItem.KeyEncoded = string.Empty;
                newItem.Id = rItem.Id;
                string lKey = newItem.KeyEncoded; // rebuild the encoded key
                request.Item = JObject.FromObject(newItem);
                await UpdateAsync(request);
            }

            return request.Item.ToObject<T>(); // return the post-updated item
        }

        /// <summary>
        /// Write all our dirty data to our store.
        /// </summary>
        /// <remarks>This is async with no result, fire and forget.</remarks>
        public virtual void Dump()
        {
            // heads down on another thread and run the store...fire and forget...
            Task.Run(() => { StoreData(); });
        }

        protected virtual void StoreData()
        {
            // Selects cached records whose IsDirty flag is set and upserts each one. The selection
            // is lazy, so records added while the loop runs may or may not be included.
            var items = Records.Values.Where(x => x.IsDirty);
            foreach (var item in items)
            {
                DataStorage.Upsert(item);
            }
        }

        /// <summary>
        /// Find the corresponding item in storage for the given item.
        /// </summary>
        /// <param name="item">The item to look for.</param>
        public virtual T FindRecord(T item)
        {
            // With neither key there is nothing to match on, so null is returned without calling
            // the storage fallback.
            if (string.IsNullOrEmpty(item.Key) && string.IsNullOrEmpty(item.LimsKey)) return null;
            // A Key hit returns the cached object itself, not a clone.
            if (!string.IsNullOrEmpty(item.Key) && Records.ContainsKey(item.Key))
                return Records[item.Key];

            // The LimsKey match is a lowercase substring test against cached LimsKey values, so it
            // finds the first cached record whose LimsKey contains the incoming one.
            if (!string.IsNullOrEmpty(item.LimsKey))
            {
                string lKey = item.LimsKey.ToLower();
                var fItem = FetchFirst(x => x.LimsKey.Contains(lKey));
                if (fItem is not null) return fItem;
            }

            // This fallback to storage runs only when both cache checks miss. The base
            // implementation returns null, so only derived repositories reach storage here.
            var dItem = CanYouFindRecord(item.Key, item.LimsKey);

            if (dItem is not null)
            {
                // The stored record is cached under its own key. If that key is already present,
                // TryAdd leaves the existing entry, but the stored object is still returned.
                Records.TryAdd(dItem.Key, dItem);
                return dItem;
            }

            return null;
        }

        #endregion

        #region GET - Requests

        /// <summary>
        /// Get the latest update for the given item in the database.
        /// </summary>
        /// <param name="key">Key of item to retrieve.</param>
        /// <returns>Item with the latest values as it exists in the database.</returns>
        public virtual T GetUpdated(string key)
        {
            // Runs the cached record through a full Update with journaling on, so hooks and events
            // fire and the stamp is refreshed. The result is CloneAs<T> of the saved item. A
            // cancelled update returns null from Update, and CloneAs is then called on that null.
            var item = Find(key);
            if (item is null) return null;

            UpsertRequest request = new UpsertRequest { Item = JObject.FromObject(item), RecordJournal = true };
            return Update(request).CloneAs<T>();
        }

        /// <summary>
        /// Return the item type of our entity class.
        /// </summary>
        /// <returns>Type of class that represents a record.</returns>
        public virtual Type GetRecordType()
        {
            return typeof(T);
        }

        public virtual IEnumerable<T> Lookup(List<FieldFilterInfo> filters, string linqClause = null)
        {
            // Records whether filters were supplied. If they produce an empty clause, the method
            // returns an empty list instead of every record.
            var linqApplied = false;
            List<string> where = new List<string>();
            if (filters is not null && filters.Count > 0)
            {
                linqApplied = true;
                where.Add(CreateQuery(filters));
            }


            var values = new List<object>();
            if (!string.IsNullOrEmpty(linqClause))
            {
                // Parameter names found in the clause are resolved for the current user. Each name
                // is replaced in the text by its value in double quotes, and the value is also
                // collected into values, which is passed to the dynamic Where as positional
                // arguments.
                var parms = Entities.GetParameters(linqClause, SessionManager.CurrentUser);

                foreach (var parm in parms)
                {
                    linqClause = linqClause.Replace(parm.Key, string.Format("\"{0}\"", parm.Value));
                    values.Add(parm.Value);
                }

                where.Add((linqClause ?? ""));
            }

            // Combines the filter clause and the custom clause. For example, `Status == "Open"`
            // and `Owner == "jdoe"` give `Status == "Open" AND Owner == "jdoe"`.
            var lClause = string.Join(" AND ", where.ToArray());

            // Doubling backslashes keeps them literal inside the quoted strings of the dynamic
            // LINQ expression; for example, a value containing `a\b` is parsed back as `a\b`.
            lClause = lClause.Replace(@"\", @"\\");

            // The query runs over the live cache values, lazily, so the results reflect the cache
            // when they are enumerated, not when Lookup returns.
            var qData = Records.Values.AsQueryable();
            if (!string.IsNullOrEmpty(lClause))
                return qData.Where(lClause, values);

            // Reached only when filters were given but produced an empty clause.
            if (linqApplied)
                return new List<T>(); // no hit inside the linq clause no reason to continue for counts...no results, right?

            return qData;
        }

        public virtual int LookupCount(List<FieldFilterInfo> filters = null)
        {
            return Lookup(filters).Count();
        }

        public virtual int LookupCount(List<FieldFilterInfo> filters, List<RepoCommandRequest> afterEvents, string linqClause = null)
        {
            // Unlike the overload above, this count includes the custom LINQ clause and applies
            // the after-lookup events, which can drop or reshape rows before they are counted.
            IEnumerable<object> fData = Lookup(filters, linqClause);

            if (afterEvents != null && afterEvents.Any())
                fData = Entities.CheckForAfterEvents(afterEvents, fData, SessionManager.CurrentUser);

            return fData.Count();
        }


        /// <summary>
        /// Turns each filter into a where clause against the record type, or against recordType
        /// when given, for example a details element type. The clauses are then joined with "and".
        /// </summary>
        private string CreateQuery(List<FieldFilterInfo> filters, Type recordType = null)
        {
            List<string> where = new List<string>();
            foreach (var filter in filters)
            {
                string wClause = filter.ConvertToWhereClause(recordType ?? GetRecordType());
                if (filter.OrFilter is not null)
                {
                    var wOrClause = new List<string>();
                    if (!string.IsNullOrEmpty(wClause))
                        wOrClause.Add(wClause);
                    // An OR chain starts from the filter itself, so its own clause is produced
                    // again. The Contains check removes that repeat and any other duplicates. For
                    // example, A with OrFilter B, followed by C, gives "(a OR b) and c".
                    FieldFilterInfo next = filter;
                    do
                    {
                        var wOrWClause = next.ConvertToWhereClause(GetRecordType());
                        if (!string.IsNullOrEmpty(wOrWClause) && !wOrClause.Contains(wOrWClause))
                            wOrClause.Add(wOrWClause);
                        // Follows the OrFilter links until one is null.
                        next = next.OrFilter is not null ? next.OrFilter : null;
                    } while (next is not null);

                    where.Add("(" + string.Join(" OR ", wOrClause) + ")");
                }
                else
                    where.Add(wClause);
            }

            // A single filter is returned without joining. An empty filter list gives an empty
            // string, which Lookup treats as no clause.
            if (where.Count == 1) return where[0];

            return string.Join(" and ", where.ToArray());
        }
        #endregion

        #region GetStamp

        /// <summary>
        /// Get the current Date/Time of this repository as UTC (universal).
        /// </summary>
        public DateTime GetStamp()
        {
            return DateTime.Now.ToUniversalTime();
        }
        #endregion

        #region IRepository Interface

        object IRepository.GetNewRecord()
        {
            return GetNewRecord();
        }

        /// <summary>
        /// Shares the DefaultNewItem lookup and constructor fallback with GetNewItem.
        /// UpdateKeyKeeper and the IRepository interface use this name.
        /// </summary>
        public T GetNewRecord()
        {
            T item = default;

            MethodInfo mi = typeof(T).GetMethod("DefaultNewItem");
            if (mi is not null)
                item = (T)mi.Invoke(this, null);

            return item ?? (T)typeof(T).GetConstructor(new Type[0]).Invoke(new object[0]);
        }

        /// <summary>
        /// Perform a client to server repository sync.
        /// </summary>
        /// <param name="info">Information from the other side to sync.</param>
        /// <returns>The new/updated key or empty string when something failed.</returns>
        public string SyncFromClient(SyncRecord info)
        {
            // The incoming JSON is checked for a lowercase "key" property. A non-empty value means
            // the sender already knows this system's key.
            bool hasKey = !string.IsNullOrEmpty(info.EntityObject["key"]?.Value<string>());
            // Also looks for an existing record by the sender's own key for this record, using the
            // sender's name as the client.
            var match = FindByClientKey(info.SyncFrom, info.GetKey(info.SyncFrom));
            bool found = match is not null;
            T item = info.EntityObject.ToObject<T>();
            UpsertRequest request = new UpsertRequest { Item = info.EntityObject, RecordJournal = false };
            // An incoming key, or a match found by client key, becomes an update with journaling
            // off. Only records that are new to this side are added, and those are journaled.
            if (hasKey)
                item = Update(request);
            else if (found)
            {
                // request.Item is this same JObject, so writing the matched key here is what
                // Update sees.
                info.EntityObject["key"] = match.Key;
                item = Update(request);
            }
            else
            {
                request.RecordJournal = true;
                item = Add(request);
            }

            // Add and Update return null when a hook or handler cancels, which the caller receives
            // as an empty string.
            if (item is null)
                return "";

            return item.Key;
        }

        /// <summary>
        /// Get ALL of the records as a typed entity.
        /// </summary>
        IEnumerable<EntityRecord> IRepository.GetAll()
        {
            return GetAll().Cast<EntityRecord>();
        }

        /// <summary>
        /// Find an existing item by key.
        /// </summary>
        /// <param name="key">The key to find.</param>
        /// <returns>The record or null.</returns>
        EntityRecord IRepository.Find(string key)
        {
            var er = Find(key);
            return er is not null ? er : null;
        }

        /// <summary>
        /// Remove the item from the repository and the database store.
        /// </summary>
        /// <param name="key">Key of item to remove.</param>
        object IRepository.Remove(string key)
        {
            return Remove(key);
        }

        /// <summary>
        /// Find a client record by client and key.
        /// </summary>
        /// <param name="clientName">The client to search under.</param>
        /// <param name="key">The primary key on their end.</param>
        EntityRecord IRepository.FindByClientKey(string clientName, string key)
        {
            var er = FindByClientKey(clientName, key);
            return er is not null ? er : null;
        }

        /// <summary>
        /// Find a client record by the key.
        /// </summary>
        /// <param name="fulllLimsKey">Value in the form of CLIENT|KEY</param>
        EntityRecord IRepository.FindByClientKey(string fulllLimsKey)
        {
            var er = FindByClientKey(fulllLimsKey);
            return er is not null ? er : null;
        }

        /// <summary>
        /// Add or Update an item depending if it exists.
        /// </summary>
        /// <param name="request">Request holding the item to add or update.</param>
        /// <returns>Newly added/updated item.</returns>
        object IRepository.AddOrUpdate(UpsertRequest request)
        {
            return AddOrUpdate(request);
        }

        public object FindRecord(object item)
        {
            return FindRecord((T)item);
        }

        /// <summary>
        /// Get the latest update for the given item in the database.
        /// </summary>
        /// <param name="key">Key of item to retrieve.</param>
        /// <returns>Item with the latest values as it exists in the database.</returns>
        object IRepository.GetUpdated(string key)
        {
            return GetUpdated(key);
        }

        /// <summary>
        /// Provide a value of things with the data.
        /// </summary>
        /// <param name="fieldName">The field to match.</param>
        /// <param name="value">The value the field must have on an object.</param>
        /// <returns>Results if any.</returns>
        /// <remarks>Uses inherited entity as the base class type so that entity specifics can be used as required.
        /// This really is just a base function, intentionally, as that if derived entities which use the results
        /// are implemented then they also must override this to use the functionality desired.
        /// </remarks>
        IEnumerable<EntityRecord> IRepository.Fetch(string fieldName, object value)
        {
            // Builds a dynamic LINQ equality on the string form of the value; for example,
            // ("Status", "Open") gives `Status == "Open"`. The field must be a property of T that
            // can be compared with a string.
            string rClause = string.Format("{0} == \"{1}\"", fieldName, value);
            return Records.Values.AsQueryable().Where(rClause);
        }

        /// <summary>
        /// Get the first matching data record.
        /// </summary>
        /// <typeparam name="TModelType">The model type to be returned. (override lost in interface implementation)</typeparam>
        /// <param name="fieldName">The field to match.</param>
        /// <param name="value">The value to use in comparison.</param>
        /// <returns>Returns the first matching instance.</returns>
        public TModelType FetchFirst<TModelType>(string fieldName, object value)
        {
            // Same clause as the interface Fetch, but the value is trimmed, so " Open " matches
            // "Open". The first hit is converted with CloneAs into the requested model type.
            string rClause = string.Format("{0} == \"{1}\"", fieldName, value.ToString().Trim());

            var query = Records.Values.AsQueryable().Where(rClause);
            if (!query.Any()) return default;
            return query.First().CloneAs<TModelType>();
        }

        /// <summary>
        /// Provide a value of things with the data but really only return the first value.
        /// </summary>
        /// <param name="fieldName">The field to match.</param>
        /// <param name="value">The value the field must have on an object.</param>
        /// <returns>Results if any.</returns>
        /// <remarks>Uses inherited entity as the base class type so that entity specifics can be used as required.
        /// This really is just a base function, intentionally, as that if derived entities which use the results
        /// are implemented then they also must override this to use the functionality desired.
        /// </remarks>
        public T FetchFirst(string fieldName, object value)
        {
            // The value is not trimmed here, and the first match is returned as CloneAs<T>.
            string rClause = string.Format("{0} == \"{1}\"", fieldName, value);
            var query = Records.Values.AsQueryable().Where(rClause);
            if (!query.Any()) return null;
            return query.First().CloneAs<T>();
        }


        IEnumerable<EntityRecord> IRepository.Lookup(List<FieldFilterInfo> filters)
        {
            return Lookup(filters);
        }

        object IRepository.FetchFirst(string fieldName, object value) => FetchFirst(fieldName, value);

        /// <summary>
        /// Builds one page of results. Request and filter filters are combined with details filters
        /// and global search into a single filter list, which Lookup runs over the cache. The
        /// result is then ordered, projected to the requested columns, passed through after-lookup
        /// events, optionally flattened to a nested collection, counted and paged.
        /// </summary>
        public DataResults Get(DataRequest request, DataRequestFilter filter)
        {
            List<FieldFilterInfo> filters = new List<FieldFilterInfo>();

            // The request's own filters and the caller's filters are combined; all of them must
            // match.
            if (request.Filters.Any())
                filters.AddRange(request.Filters);

            if (filter.Filters.Any())
                filters.AddRange(filter.Filters);

            // Details filters narrow the master rows in one of three ways: through a nested
            // collection property (MapToProp), through a lookup in another repository, or directly
            // when both sides use the same repository.
            if (filter.DetailsFilter is not null && filter.DetailsFilter.Filters.Any())
            {
                var grid = GridViewRepo.GetGridView(filter.GridViewKey);
                var detailsRequest = DataRequests.GetRequest(filter.DetailsFilter.DataRequestKey);
                detailsRequest.Filters.AddRange(filter.DetailsFilter.Filters);

                // With MapToProp, field names get the property prefix; for example, "status" under
                // MapToProp "Tests" becomes "Tests.status". When the grid defines master details,
                // only filters on its detail columns are kept.
                if (!string.IsNullOrEmpty(detailsRequest.MapToProp))
                {
                    if (grid.MasterDetails is null)
                        filters.AddRange(filter.DetailsFilter.Filters.Select(f => new FieldFilterInfo
                        {
                            FieldName = detailsRequest.MapToProp + "." + f.FieldName, ColumnDisplayType = f.ColumnDisplayType, Operator = f.Operator,
                            Values = f.Values
                        }));
                    else
                        filters.AddRange(
                            filter.DetailsFilter.Filters.Where(f => grid.MasterDetails.Columns.Any(c => c.FieldName.ToLower() == f.FieldName.ToLower())).Select(f => new FieldFilterInfo
                            {
                                FieldName = detailsRequest.MapToProp + "." + f.FieldName, ColumnDisplayType = f.ColumnDisplayType, Operator = f.Operator,
                                Values = f.Values
                            }));
                }
                else if (request.RepoName != detailsRequest.RepoName)
                {
                    // The foreign lookup is blocked on with Result. The values of the property
                    // named by MasterDetailsFilter.FieldName are then collected into a set of
                    // distinct strings.
                    var foreignData = Entities.Lookup(detailsRequest, null).Result;

                    var set = new HashSet<string>();
                    var leftKeyName = grid.MasterDetailsFilter.FieldName;
                    // Upper-cases the first letter to match the C# property name, so "sampleKey"
                    // becomes "SampleKey". An empty name would make First throw.
                    leftKeyName = leftKeyName.First().ToString().ToUpper() + leftKeyName.Substring(1);
                    foreach (dynamic item in foreignData)
                    {
                        var p = item.GetType().GetProperty(leftKeyName);
                        var pVal = p.GetValue(item);
                        set.Add(pVal);
                    }
                    // The master-side field is the first value of MasterDetailsFilter. It receives
                    // a filter with operator value 1 holding the collected keys, sorted descending
                    // and limited to 2000.
                    var detailsKeyName = grid.MasterDetailsFilter.Values[0].ToString();
                    detailsKeyName = detailsKeyName.First().ToString().ToUpper() + detailsKeyName.Substring(1);
                    // If the foreign side has no matches, no master row can match either, so an
                    // empty result is returned at once.
                    if (set.Any())
                        filters.Add(new FieldFilterInfo
                        {
                            FieldName = detailsKeyName,
                            Values = new List<object>(set.OrderByDescending(s => s).Take(Math.Min(set.Count, 2000))), Operator = 1
                        });
                    else
                        return new DataResults();
                }
                else
                {
                    // Same repository on both sides: the details filters apply unchanged to the
                    // master records, with a null field name replaced by an empty string.
                    filters.AddRange(filter.DetailsFilter.Filters.Select(f => new FieldFilterInfo
                    {
                        FieldName = f.FieldName ?? "", ColumnDisplayType = f.ColumnDisplayType, Operator = f.Operator,
                        Values = f.Values
                    }));
                }
            }

            // Returns an empty string when the request uses MapToProp. Nested rows are ordered
            // separately after they are flattened.
            var orderBy = CreateOrderBy(request, filter);
            // The projected column list. An empty value means whole records are returned without
            // projection.
            string properties = CorrectedDataRequest.RefactorList(request.Columns);

            IEnumerable<T> fData = null;
            int searchEngineTotal = -1;

            // A non-empty global search value takes one of two paths: the full-text engine when it
            // is enabled, otherwise an OR chain of Contains filters over the searchable columns.
            if (!string.IsNullOrEmpty(filter.GlobalSearchValue))
            {
                if (UseSearchEngine)
                {
                    // Reloads the engine with the current cache on every search and blocks until
                    // the load finishes, so the results include records added since the last
                    // search.
                    _searchEngine.AddData(Repository<T>.Records.Values.Cast<TestInfo>().ToList()).Wait();
                    var resultIds = _searchEngine.Search(filter.GlobalSearchValue);
                    var newData = new List<T>();
                    foreach (var itemId in resultIds)
                    {
                        // Result ids are looked up in the cache. Ids whose records are no longer
                        // cached are skipped, and the total is the number that remain.
                        var item = Repository<T>.Records.GetValueOrDefault(itemId);
                        var oi = JSON.Serialize(item);
                        if (item is not null)
                        {
                            newData.Add(item);
                        }
                    }
                    fData = newData;
                    searchEngineTotal = newData.Count;
                }
                else
                {
                    // By default, the searched columns are the requested columns.
                    List<string> searchColumns = new List<string>(request.Columns);

                    GridViewInfo grid = string.IsNullOrEmpty(filter.GridViewKey) ? null : GridViewRepo.GetGridView(filter.GridViewKey);
                    // When a grid is configured, its ranked search columns go first, followed by
                    // each requested grid column and its separate search column, with no
                    // duplicates. For example, ranked ["Key"] with requested "Name" gives ["Key",
                    // "Name"].
                    if (!string.IsNullOrEmpty(filter.GridViewKey) && grid is not null)
                    {
                        searchColumns.Clear();
                        if (grid.GlobalSearchRankSort.Any())
                            foreach (var rankedColumn in grid.GlobalSearchRankSort)
                                searchColumns.Add(rankedColumn);

                        foreach (var column in grid.Columns)
                        {
                            if (request.Columns.Any(c => c.ToLower() == column.FieldName.ToLower()))
                            {
                                if (!searchColumns.Contains(column.FieldName))
                                    searchColumns.Add(column.FieldName);
                                if (!string.IsNullOrEmpty(column.SearchColumnName) && !searchColumns.Contains(column.SearchColumnName))
                                    searchColumns.Add(column.SearchColumnName);
                            }
                        }
                    }

                    FieldFilterInfo extraFilter = null;
                    // If the grid enables details search, fields from the details side are
                    // searched too. They are added as columns for a nested property or the same
                    // repository, or as an extra key filter taken from another repository.
                    if (grid is not null && grid.DetailsGlobalSearchEnabled && filter.DetailsFilter is not null)
                    {
                        var detailsRequest = DataRequests.GetRequest(filter.DetailsFilter.DataRequestKey);
                        if (!string.IsNullOrEmpty(detailsRequest.MapToProp))
                        {
                            if (grid.MasterDetails is null)
                                searchColumns.AddRange(detailsRequest.MapToPropFields.Select(f => detailsRequest.MapToProp + "." + f));
                            else
                                searchColumns.AddRange(detailsRequest.MapToPropFields.Where(f => grid.MasterDetails.Columns.Where(c => c.IsExportable)
                                                                                                    .Any(c => c.FieldName.ToLower() == f.ToLower()))
                                                                     .Select(f => detailsRequest.MapToProp + "." + f));
                        }
                        else
                        {
                            List<string> detailsSearchColumns = new List<string>(detailsRequest.Columns);

                            if (grid is not null)
                            {
                                var details = GridViewRepo.GetGridView(grid.MasterDetailsKey);
                                if (details is not null)
                                {
                                    detailsSearchColumns.Clear();
                                    foreach (var column in details.Columns)
                                        if (detailsRequest.Columns.Any(c => c.ToLower() == column.FieldName.ToLower()))
                                            detailsSearchColumns.Add(column.FieldName);
                                }
                            }
                            // Same repository: the details columns are simply searched as more
                            // columns of the master records.
                            if (request.RepoName == detailsRequest.RepoName)
                                searchColumns.AddRange(detailsSearchColumns);
                            else
                            {
                                // Another repository: the details records matching the search are
                                // looked up, their link values collected, and an OR filter on the
                                // master link field is built, so master rows whose details match
                                // are included as well.
                                var detailsSearchFilter = BuildGlobalSearchFilter(filter, detailsSearchColumns);
                                List<FieldFilterInfo> detailsFilters = new List<FieldFilterInfo>(detailsRequest.Filters);
                                detailsFilters.Add(detailsSearchFilter);
                                var foreignData = Entities.Lookup(detailsRequest, detailsFilters).GetAwaiter().GetResult();

                                var set = new HashSet<string>();
                                var leftKeyName = grid.MasterDetailsFilter.FieldName;
                                leftKeyName = leftKeyName.First().ToString().ToUpper() + leftKeyName.Substring(1);
                                foreach (dynamic item in foreignData)
                                {
                                    var p = item.GetType().GetProperty(leftKeyName);
                                    var pVal = p.GetValue(item);
                                    set.Add(pVal);
                                }
                                var detailsKeyName = grid.MasterDetailsFilter.Values[0].ToString();
                                detailsKeyName = detailsKeyName.First().ToString().ToUpper() + detailsKeyName.Substring(1);

                                extraFilter = new FieldFilterInfo
                                {
                                    FieldName = detailsKeyName,
                                    Values = new List<object>(set), Operator = 1
                                };
                            }
                        }
                    }

                    // The whole search becomes one OR chain that is appended to the filter list,
                    // so it is combined with AND against the other filters.
                    var gfilter = BuildGlobalSearchFilter(filter, searchColumns, extraFilter);
                    filters.Add(gfilter);

                    fData = Lookup(filters, request.LinqClause);
                }

            }
            else
            {
                fData = Lookup(filters, request.LinqClause);
            }

            // For exports with details, the nested collection property is added to the projection
            // so that exported rows carry their details.
            if (filter.IsOnExport && filter.DetailsFilter is not null)
            {
                var detailsRequest = DataRequests.GetRequest(filter.DetailsFilter.DataRequestKey);
                if (!string.IsNullOrEmpty(detailsRequest.MapToProp) && !request.Columns.Contains(detailsRequest.MapToProp))
                    properties += "," + detailsRequest.MapToProp;
            }

            IEnumerable<dynamic> listing;
            // With no properties, whole records are passed on, ordered if an ordering exists.
            // Otherwise each row is projected into a dynamic object through New(...), after
            // ordering.
            if (string.IsNullOrEmpty(properties))
            {
                if (string.IsNullOrEmpty(orderBy))
                    listing = fData;
                else
                    listing = fData.AsQueryable().OrderBy(orderBy);
            }
            else
            {
                if (string.IsNullOrEmpty(orderBy))
                    listing = (IEnumerable<dynamic>)fData.AsQueryable().Select(string.Format("New({0})", properties));
                else
                    listing = (IEnumerable<dynamic>)fData.AsQueryable().OrderBy(orderBy).Select(string.Format("New({0})", properties));
            }

            // With page 3 and 25 per page, 50 rows are skipped and 25 taken. These values are only
            // used by the last branch of the paging at the end.
            int skip = (filter.PageNumber - 1) * filter.NumberPerPage;
            int take = filter.NumberPerPage;

            var data = listing;

            DataResults beforePagingResults = null;

            // Exports run only the after-lookup events marked as working on exports, over all
            // rows. Non-export requests with events hand paging to those events instead.
            if (filter.IsOnExport)
            {
                var afterEvents = request.AfterLookup.Where(x => x.WorksOnExport).ToList();
                data = Entities.CheckForAfterEvents(afterEvents, data, SessionManager.CurrentUser);
            }
            else if (request.AfterLookup.Any())
            {
                // When this is set, its value replaces everything below as the method's result,
                // including the MapToProp work and the count.
                beforePagingResults = RunBeforePagingEvents(request, filter, data, SessionManager.CurrentUser);
            }

            // With MapToProp, every row's nested collection is appended into one flat list, so the
            // page is made of detail rows rather than master rows.
            if (!string.IsNullOrEmpty(request.MapToProp))
            {
                var temp = new List<dynamic>();
                foreach (dynamic t in data)
                {
                    var p = t.GetType().GetProperty(request.MapToProp);
                    var pValue = p.GetValue(t);
                    if (pValue is not null)
                        temp.AddRange(pValue);
                }

                data = temp;
                if (temp.Any())
                {
                    // Filters written against the nested property are reapplied to the flat rows,
                    // keeping only the last segment of each name; for example, "Tests.status"
                    // becomes "status". The element type of the first row is used to build the
                    // clause.
                    var detailsFilter = filters.Where(f => f.FieldName.StartsWith(request.MapToProp + ".")).Select(f => new FieldFilterInfo
                    {
                        FieldName = f.FieldName.Split('.').Last(), ColumnDisplayType = f.ColumnDisplayType, Operator = f.Operator, Values = f.Values
                    }).ToList();

                    string wClauseD = CreateQuery(detailsFilter, temp.First().GetType());
                    string orderByD = CreateOrderByDetails(request, filter);
                    // Ordering is applied before the where clause. When neither exists, the flat
                    // list is used as it is.
                    if (!string.IsNullOrEmpty(wClauseD))
                        if (!string.IsNullOrEmpty(orderByD))
                            data = temp.ToAnonymousList().AsQueryable().OrderBy(orderByD).Where(wClauseD).ToDynamicList();
                        else
                            data = temp.ToAnonymousList().AsQueryable().Where(wClauseD).ToDynamicList();
                    else if (!string.IsNullOrEmpty(orderByD))
                        data = temp.ToAnonymousList().AsQueryable().OrderBy(orderByD).ToDynamicList();
                    else
                        data = temp;
                }
            }

            if (beforePagingResults is not null)
                return beforePagingResults;

            var results = new DataResults();

            // The search engine total is used when the engine ran. Otherwise LookupCount runs the
            // filtered lookup again, including the global search filter and the after-lookup
            // events, to count matching master records.
            if (searchEngineTotal >= 0)
                results.TotalItems = searchEngineTotal;
            else
                results.TotalItems = LookupCount(filters, request.AfterLookup, request.LinqClause);

            // Page 1 takes the first page, page 0 returns every row, and any other page skips the
            // earlier pages.
            if (filter.PageNumber == 1)
                results.Data = data.Take(take).ToList();
            else if (filter.PageNumber == 0)
                results.Data = data.ToList();
            else
                results.Data = data.Skip(skip).Take(take).ToList();

            return results;
        }

        /// <summary>
        /// Every after-lookup command gets the page number and page size, the commands are run, and
        /// the Finals of the last command becomes the result.
        /// </summary>
        private DataResults RunBeforePagingEvents(DataRequest request, DataRequestFilter filter, IEnumerable<dynamic> listing, UserInfo currentUser)
        {
            DataResults results = new DataResults();

            var rc = request.AfterLookup[0];
            foreach (var rcItem in request.AfterLookup)
            {
                rcItem.PageNumber = filter.PageNumber;
                rcItem.PageLimit = filter.NumberPerPage;
                rc = rcItem;
            }

            listing = Entities.CheckForAfterEvents(request.AfterLookup, listing, SessionManager.CurrentUser);
            return rc.Finals;
        }

        /// <summary>
        /// Produces a chain of Contains filters on the search value, one per column, linked through
        /// OrFilter in column order, with extra at the tail. searchColumns must not be empty,
        /// because First throws on an empty list.
        /// </summary>
        private static FieldFilterInfo BuildGlobalSearchFilter(DataRequestFilter filter, List<string> searchColumns, FieldFilterInfo extra = null)
        {
            var filterInfo = new FieldFilterInfo
            {
                FieldName = searchColumns.First(),
                Operator = (int)FilterOperator.Contains,
                Values = new List<dynamic> { filter.GlobalSearchValue }
            };

            var prev = filterInfo;
            // prev always points at the tail of the chain, so each new column is linked after the
            // previous one.
            foreach (var coln in searchColumns.Skip(1))
            {
                prev.OrFilter = new FieldFilterInfo
                {
                    FieldName = coln,
                    Operator = (int)FilterOperator.Contains,
                    Values = new List<dynamic> { filter.GlobalSearchValue }
                };
                prev = prev.OrFilter;
            }

            if (extra is not null)
                prev.OrFilter = extra;

            return filterInfo;
        }

        /// <summary>
        /// A reflection-based search. A row matches when any readable, non-indexed property value
        /// contains the search text, ignoring case. A row whose skip property has one of the skip
        /// keys is kept regardless of the text.
        /// </summary>
        private async Task<IEnumerable<dynamic>> DoGlobalSearch(string globalSearchValue, IEnumerable<dynamic> data, IEnumerable<dynamic> skipKeys = null, string skipOnProp = null)
        {
            // A null, empty or whitespace-only search value returns the data unchanged.
            if (string.IsNullOrEmpty(globalSearchValue?.Trim())) return data;

            Func<string, IEnumerable<dynamic>, IEnumerable<dynamic>> gSearch = (searchValue, dataToSearch) =>
            {
                List<dynamic> gData = new List<dynamic>();
                foreach (object item in dataToSearch)
                {
                    foreach (var pInfo in item.GetType().GetProperties())
                    {
                        // Indexer properties are skipped, because GetValue without index arguments
                        // would throw on them.
                        var idxs = pInfo.GetIndexParameters().Length != 0;
                        if (!idxs)
                        {
                            var value = pInfo.GetValue(item);
                            if (pInfo.CanRead && value is not null)
                            {
                                if (skipKeys is not null && skipOnProp is not null && pInfo.Name == skipOnProp && skipKeys.Contains(value))
                                {
                                    gData.Add(item);
                                    break;
                                }
                                // The break after a match adds each row at most once, even when
                                // several properties match.
                                if (value.ToString().ToLower().Contains(searchValue.ToLower()))
                                {
                                    gData.Add(item);
                                    break;
                                }
                            }
                        }
                    }
                }
                return gData;
            };

            return await Task.FromResult(gSearch(globalSearchValue, data));
        }

        private string CreateOrderBy(DataRequest request, DataRequestFilter filter)
        {
            // skip if onto details for now...
            if (!string.IsNullOrEmpty(request.MapToProp))
                return "";

            return CreateOrderByQuery(request, filter);
        }

        /// <summary>
        /// Caller orderings in filter.Ordering take precedence. The request's default orderings are
        /// used only when the filter has none. Invalid terms are skipped, and the valid ones are
        /// joined with commas.
        /// </summary>
        private string CreateOrderByQuery(DataRequest request, DataRequestFilter filter)
        {
            List<string> qualifiedOrders = new List<string>();
            if (filter.Ordering.Any())
            {
                foreach (OrderingInfo order in filter.Ordering)
                {
                    if (!IsOrderingTerm(order.FieldName, order.Direction))
                        continue;

                    string fieldName = order.FieldName;
                    // Upper-cases the first letter to match the C# property name. For example,
                    // "sampleDate" with "desc" becomes "SampleDate DESC". An empty field name
                    // never reaches this line, because IsOrderingTerm rejects it.
                    if (!Char.IsUpper(order.FieldName[0]))
                        fieldName = order.FieldName[0].ToString().ToUpper() + order.FieldName.Substring(1);
                    else
                        fieldName = order.FieldName;

                    // For details ordering, the nested property prefix is removed so the term
                    // applies to the flat rows. The Replace is case-sensitive, so the prefix must
                    // match exactly.
                    if (!string.IsNullOrEmpty(request.MapToProp))
                        fieldName = fieldName.Replace(request.MapToProp + ".", "");
                    
                   // Any field whose name contains "dateofbirth", in any case, is wrapped in a
                   // conversion, so ordering uses the converted DateTime. For example,
                   // "dateOfBirth" with "asc" becomes "Convert.ToDateTime(DateOfBirth) ASC".
                   if (fieldName.ToLower().Contains("dateofbirth"))
                    {
                        fieldName = "Convert.ToDateTime(" + fieldName + ")";
                    }
                    var qualified = fieldName + " " + order.Direction.ToUpper();
                    qualifiedOrders.Add(qualified);
                }
            }
            else if (request.Orderings.Any())
            {
                // The same rules applied to the request's default orderings.
                foreach (OrderingInfo order in request.Orderings)
                {
                    if (!IsOrderingTerm(order.FieldName, order.Direction))
                        continue;

                    string fieldName = order.FieldName;
                    if (!Char.IsUpper(order.FieldName[0]))
                        fieldName = order.FieldName[0].ToString().ToUpper() + order.FieldName.Substring(1);
                    else
                        fieldName = order.FieldName;

                    if (!string.IsNullOrEmpty(request.MapToProp))
                        fieldName = fieldName.Replace(request.MapToProp + ".", "");

                    if (fieldName.ToLower().Contains("dateofbirth"))
                    {
                        fieldName = "Convert.ToDateTime(" + fieldName + ")";
                    }
                    var qualified = fieldName + " " + order.Direction.ToUpper();
                    qualifiedOrders.Add(qualified);
                }
            }

            if (qualifiedOrders.Count > 0)
            {
                return string.Join(", ", qualifiedOrders.ToArray());
            }

            return String.Empty;
        }

        /// <summary>
        /// Only dotted identifiers are accepted as fields, such as "Name" or "Tests.Status".
        /// Directions may be empty or ASC, DESC, ASCENDING or DESCENDING in any case, with
        /// surrounding spaces ignored. Any other term is left out of the ordering string.
        /// </summary>
        private static bool IsOrderingTerm(string fieldName, string direction)
        {
            if (!Regex.IsMatch(fieldName ?? string.Empty, @"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)*$"))
                return false;

            var dir = (direction ?? string.Empty).Trim().ToUpper();
            return dir == "" || dir == "ASC" || dir == "DESC" || dir == "ASCENDING" || dir == "DESCENDING";
        }

        private string CreateOrderByDetails(DataRequest request, DataRequestFilter filter)
        {
            return CreateOrderByQuery(request, filter);
        }

        public virtual IEnumerable<NotificationEventInfo> GetEvents()
        {
            return Enumerable.Empty<NotificationEventInfo>();
        }

        #endregion

        #region Core Entity Validation
        /// <summary>
        /// Check for the uniqueness of an entity record...always revert to explicitly checking for a key match
        /// from *derived repositories.
        /// </summary>
        protected void ValidateRecord(T item)
        {
            // Duplicate checking runs unless the login page settings exist and set
            // ValidateRecordsForDuplication to false. Missing settings leave it on.
            if (LoginPage.Get()?.ValidateRecordsForDuplication == false) return;

            // Only unsaved items (empty Id) that have a form model are checked. Each required form
            // field becomes an equality filter, or a contains-all filter for array values.
            if (item.Id == Guid.Empty && !string.IsNullOrEmpty(item.ModelKey))
            {
                List<FieldFilterInfo> temps = new List<FieldFilterInfo>();
                var fm = FormRepo.GetModel(item.ModelKey);
                if (fm is not null)
                {
                    var o = JObject.FromObject(item);
                    foreach (var fKv in fm.FieldsAsDictionary())
                    {
                        if (fKv.Value.Options.Required)
                        {
                            var newField = new FieldFilterInfo { FieldName = fKv.Key };
                            // Array values are compared as a set of strings. Every other value is
                            // compared through its string form.
                            if (o[fKv.Key].Type == JTokenType.Array)
                            {
                                newField.Operator = (int)FilterOperatorsList.ContainsAll;
                                newField.Values = o[fKv.Key].ToObject<List<string>>().Select(i => (object)i).ToList();
                            }
                            else
                            {
                                newField.Operator = (int)FilterOperatorsList.Equal;
                                newField.Values.Add(Convert.ToString(o[fKv.Key]));
                            }
                            temps.Add(newField);
                        }
                    }
                }


                if (temps.Count > 0)
                {
                    // When exactly one existing record matches all required fields, the item takes
                    // that record's key, so the save lands on that record. Zero or several matches
                    // leave the item unchanged.
                    var lookups =  Entities.Lookup(this.EntityName, temps);
                    if (lookups.Count() == 1)
                    {
                        // we have a match so we can return an set it on the item that we have...
                        item.Key = ((T)lookups.First()).Key;
                    }
                }
            }
        }
        #endregion

        #region Boot Startup Checks

        /// <summary>
        /// Imports a file named like the storage file with extension ".Upsert". Each imported
        /// record is matched and then added or updated through AddOrUpdate.
        /// </summary>
        private void CheckForUpdates()
        {
            var refreshFile = Path.ChangeExtension(DataStorage.StorageFilePath, ".Upsert");

            if (!File.Exists(refreshFile))
            {
                return;
            }

            // The file is renamed first, so an upsert file dropped later is not mixed into this
            // run. A pending file left from an earlier run is deleted before the rename.
            var tempFile = Path.ChangeExtension(refreshFile, ".PendingUpsert");

            if (File.Exists(tempFile))
                File.Delete(tempFile);

            File.Move(refreshFile, tempFile);

            // The driver for the import file is opened with a copy of the settings whose EncKey
            // and IV are emptied, so the live Settings stay unchanged.
            var currentSettings = JObject.FromObject(Settings).ToObject<CoreSettings>();
            currentSettings.EncKey = "";
            currentSettings.IV = "";
            var datastorage = new LiteDbDriver<T>(EntityName, currentSettings, tempFile);
            
            var all = datastorage.GetAll();

            // Clearing Id lets AddOrUpdate take the Id of the matching cached record, or save the
            // item as new.
            foreach (var item in all)
            {
                item.Id = Guid.Empty;
                UpsertRequest request = new UpsertRequest { Item = JObject.FromObject(item) };
                AddOrUpdate(request);
            }
            datastorage.CloseDB();
            File.Delete(tempFile);
        }
        /// <summary>
        /// Like CheckForUpdates, but for a file with extension ".Add". Clearing both Id and Key
        /// means each record is matched only by LimsKey, and is otherwise added with a new key from
        /// KeyKeeper.
        /// </summary>
        private void CheckForAdds()
        {
            var refreshFile = Path.ChangeExtension(DataStorage.StorageFilePath, ".Add");

            if (!File.Exists(refreshFile))
            {
                return;
            }

            var tempFile = Path.ChangeExtension(refreshFile, ".PendingAdd");

            if (File.Exists(tempFile))
                File.Delete(tempFile);

            File.Move(refreshFile, tempFile);

            var currentSettings = JObject.FromObject(Settings).ToObject<CoreSettings>();
            currentSettings.EncKey = "";
            currentSettings.IV = "";
            var datastorage = new LiteDbDriver<T>(EntityName, currentSettings, tempFile);
            
            var all = datastorage.GetAll();

            foreach (var item in all)
            {
                item.Id = Guid.Empty;
                item.Key = string.Empty;
                UpsertRequest request = new UpsertRequest { Item = JObject.FromObject(item) };
                AddOrUpdate(request);
            }
            datastorage.CloseDB();
            File.Delete(tempFile);

        }
        #endregion

        #region Where

        /// <summary>
        /// Just return the data we have without locks.
        /// </summary>
        public IEnumerable<T> Where(Func<T, bool> predicate)
        {
            return Records.Values.Where(predicate);
        }
        #endregion

        #region Extended updates and should be coded away..

        public void DoCoreVersionDataUpdates()
        {
        }

        #endregion

        #region File Maintenance

        public string StoragePath
        {
            get
            {
                return DataStorage.StorageLocation;
            }
        }

        /// <summary>
        /// Cleans our the files leftover by other clients/connections.
        /// </summary>
        private void CleanOutFiles()
        {
            // Deletes every file ending in ".Completed" in the storage location.
            var files = Directory.GetFiles(StoragePath, "*.Completed");
            foreach (var file in files)
                File.Delete(file);
        }

        #endregion

        #region Scheduling

        /// <summary>
        /// Run a delayed Action after a given gap to the execution time.
        /// </summary>
        /// <param name="action">Action to run.</param>
        /// <param name="executionTime">Date/Time of when to execute.</param>
        public void ScheduleAction(Action action, DateTime executionTime)
        {
            // The delay is the number of milliseconds from now until executionTime, and the action
            // runs on a continuation after the delay.
            var task = Task.Delay((int)executionTime.Subtract(DateTime.Now).TotalMilliseconds);
            task.ContinueWith(_ => action());
        }
        #endregion

        #region Timer Event
        private System.Threading.Timer _timer;
        /// <summary>
        /// Derived repositories override this to run work on each timer tick. It runs on a
        /// thread-pool thread.
        /// </summary>
        protected virtual void SixHourTimerElapsed(object state)
        {

        }
        /// <summary>
        /// The timer first fires six hours after setup and then every six hours. Keeping it in
        /// _timer holds a reference to it for the repository's lifetime.
        /// </summary>
        private void SetupTimer()
        {
            var timer = new System.Threading.Timer(SixHourTimerElapsed);
            DateTime nowTime = DateTime.Now;
            DateTime startTime = DateTime.Now.AddHours(6);
            if (nowTime > startTime)
                startTime = startTime.AddDays(1);

            TimeSpan dueTime = startTime - nowTime;

            timer.Change(dueTime, TimeSpan.FromHours(6));
            _timer = timer;
        }
        #endregion

        #region First Time Entity Requirements

        /// <summary>
        /// Updates an existing entity in place to meet a new type of requirements. This will:
        /// 1. Recreate the data file from the bottom up.
        /// 2. Update the Enumerations as required.
        /// 3. Reload the data.
        /// </summary>
        /// <param name="startCreationDate">The date the updates are counted from.</param>
        public Task RefreshDatabase(DateTime startCreationDate)
        {
            // The driver rebuilds its data, and the cache is then reloaded from storage, so cached
            // records match the refreshed file.
            return Task.Run(() =>
            {
                DataStorage.RefreshDatabase(startCreationDate);
                InitializeData();
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// Disconnect the database.
        /// </summary>
        public Task<bool> DisconnectDatabase()
        {
            return DataStorage.DisconnectDatabase();
        }

        /// <summary>
        /// Rebuilds the data file on a background task, passing the logger to the driver. The cache
        /// is not reloaded afterwards.
        /// </summary>
        public virtual Task RebuildDatabase()
        {
            return Task.Run(() =>
            {
                DataStorage.RebuildDataFile(Logger);
                return Task.CompletedTask;
            });
        }

        #endregion
    }
}
