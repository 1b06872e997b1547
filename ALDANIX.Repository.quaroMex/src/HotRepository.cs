/*
 * Keeps every record of entity type T in a static, case-insensitive in-memory dictionary that is
 * shared by all repositories of the same T, backed by a LiteDbDriver store. Setup must run first:
 * it resolves the services and storage that every other member reads. Startup then seeds the key
 * counter and, on a background task, loads recent records, builds indexes, imports pending side
 * files and starts an hourly flush-and-evict timer. Writes pass through Add, Update or Remove,
 * which run the override hooks and the cancelable events, persist the record, refresh the cache,
 * raise the after-events and write a sync journal entry. Reads serve from the cache and fall back
 * to CanYouFindRecord. Get turns filter, search, ordering and paging requests into Dynamic LINQ
 * strings over the cached values.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using ALDANIX.Business;
using ALDANIX.Business.EventArgs;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Journals;
using ALDANIX.Business.Request;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Notifications;
using ALDANIX.Business.Settings;
using ALDANIX.Business.Responses;
using ALDANIX.Repository.quaroMex.DatabaseDrivers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ALDANIX.Business.Helpers;
using System.Linq.Dynamic.Core;
using Microsoft.Extensions.DependencyInjection;

namespace ALDANIX.Repository.quaroMex
{
    /// <summary>
    /// a base class for Table Repositories
    /// </summary>
    public abstract class HotRepository<T>  : IRepository where T: EntityRecord
    {
        /// <summary>
        /// Being static in a generic class, there is one dictionary per closed type T, shared by
        /// every instance that uses that T. The OrdinalIgnoreCase comparer makes "ab1" and "AB1"
        /// the same entry, so the ToUpper calls applied to keys elsewhere do not change which entry
        /// is hit.
        /// </summary>
        internal static ConcurrentDictionary<string, T> Records { get; set; } = new ConcurrentDictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Created in Setup and null until then; every persistence call and the side-file paths
        /// depend on it.
        /// </summary>
        internal LiteDbDriver<T> DataStorage { get; set; }
        public string LastKey { get; set; }
        public string EntityName { get; set; }
        /// <summary>
        /// Set to true only after every step of the Startup task has finished; if a step throws
        /// inside that task, this flag stays false.
        /// </summary>
        public bool IsReady { get; set; } = false;
        /// <summary>
        /// Set to true at the very start of the background task, before any data has been loaded.
        /// </summary>
        public bool HasStarted { get; set; } = false;
       
        protected CoreSettings Settings { get; private set; }
        protected IServiceProvider Services { get; set; }
        protected IUserRepository Users { get; private set; }
        protected ILogger Logger { get; private set; }
        protected Journalizer Journal { get; private set; }
        protected KeyRepository KeyKeeper { get; private set; }
        protected DataRequestRepository DataRequests { get; private set; }
        protected GridViewRepository GridViewRepo { get; private set; }
        /// <summary>
        /// Base priority of the journal entries; RecordJournal adds 1 for updates and 2 for
        /// deletes.
        /// </summary>
        protected abstract int PriorityOfSync { get; }
        /// <summary>
        /// Prefers the session's manager; otherwise each read builds a new EntityManager from
        /// Settings and Services, so Setup has to have run first.
        /// </summary>
        protected EntityManager Entities
        {
            get
            {
                var em = SessionManager.GetManager();
                if (em == null) { em = new  EntityManager(this.Settings, this.Services); }
                return em;
            }
        }
        /// <summary>
        /// Must be called before Startup or any read or write. GetService returns null for an
        /// unregistered service, while GetRequiredService throws, so IUserRepository is the only
        /// dependency checked here.
        /// </summary>
        public void Setup(string entityName, IServiceProvider services)
        {
            this.EntityName = entityName;
            Settings = services.GetService<CoreSettings>();
            // Uses the EntityName assigned just above, so the order of these two assignments
            // matters.
            DataStorage = new LiteDbDriver<T>(EntityName, Settings);
            Journal = services.GetService<Journalizer>();
            KeyKeeper = services.GetService<KeyRepository>();
            DataRequests = services.GetService<DataRequestRepository>();
            Users = services.GetRequiredService<IUserRepository>();
            GridViewRepo = services.GetService<GridViewRepository>();
            Logger = services.GetService<ILogger>();
            Services = services;
            DoCoreVersionDataUpdates();
        }
        /// <summary>
        /// UpdateKeyKeeper runs on the caller's thread; everything else runs on a thread-pool task,
        /// so this method returns before the cache is loaded.
        /// </summary>
        public virtual void Startup()
        {
            UpdateKeyKeeper();
            Task.Run(() =>
            {
                // Order matters: the cache is filled before CheckForAdds and CheckForUpdates so
                // that their AddOrUpdate calls can match existing records, and the timer starts
                // only after the imports.
                HasStarted = true;
                InitializeData();
                AddBaseIndexes();
                AfterStartup();
                CheckForAdds();
                CheckForUpdates();
                SetupTimer();
                IsReady = true;
            });
        }
        /// <summary>
        /// Builds non-unique storage indexes on the three fields that the lookups and cache
        /// eviction use.
        /// </summary>
        private void AddBaseIndexes()
        {
            this.AddIndex("Key", false);
            this.AddIndex("LimsKey", false);
            this.AddIndex("Stamp", false);
        }
        protected abstract void AfterStartup();
        /// <summary>
        /// Loads the records that storage returns for the HotCacheDays window. Each one is marked
        /// clean so the timer flush does not write back records that were just read.
        /// RefreshDatabase also calls this method.
        /// </summary>
        protected virtual void InitializeData()
        {
            var hotCacheDays = this.Settings.RepositorySettings.HotCacheDays;
            foreach (T i in this.DataStorage.GetHot(hotCacheDays))
            {
                EntityRecord item = i;
                item.IsDirty = false;
                // The indexer overwrites any cached entry with the same key, so the stored version
                // wins over an in-memory change.
                Records[item.Key] = i;
            }
        }
        /// <summary>
        /// Aligns the key counter with the highest key found in storage. Entities whose new record
        /// has an empty Prefix are skipped, and nothing changes when storage reports no last key.
        /// </summary>
        private void UpdateKeyKeeper()
        {
            var sample = this.GetNewRecord();
            if (string.IsNullOrEmpty(sample.Prefix)) { return; }
            var lastKeyInProps = this.KeyKeeper.GetLastKey(sample.Prefix);
            var lastKeys = this.DataStorage.CheckLastKey(sample.Prefix, lastKeyInProps);
            if (string.IsNullOrEmpty(lastKeys)) { return; }
            // The numeric part starts after the prefix, the ClientCode and two more characters.
            // For example, Prefix "SM" and ClientCode "AB" give a length of 6, so "SMAB24000123"
            // yields "000123".
            var len = (sample.Prefix + this.Settings.ClientCode + "YY").Length;
            var numAsString = lastKeys.Substring(len);
            // Every non-digit is stripped before conversion, so "000123" becomes 123. A key
            // shorter than len makes Substring throw, and a suffix with no digits makes
            // Convert.ToInt64 throw on the empty string.
            var num = Convert.ToInt64(Regex.Replace(numAsString, "[^0-9]", ""));
            this.KeyKeeper.SetLastKey(sample.Prefix, num);
        }
        public Task<bool> DisconnectDatabase()
        {
            return this.DataStorage.DisconnectDatabase();
        }
        /// <summary>
        /// Writes straight to storage and bypasses the cache, the hooks, the events and the
        /// journal. The object must be a T, or the cast throws InvalidCastException.
        /// </summary>
        public void UpdateDirect(object item)
        {
            var realItem = (T)item;
            this.DataStorage.Upsert(realItem);
        }
        /// <summary>
        /// With recreate set, the existing index is dropped first so it can be rebuilt with the new
        /// uniqueness setting.
        /// </summary>
        public virtual void AddIndex(string field, bool isUnique, bool recreate = false)
        {
            if (recreate) { this.DropIndex(field); }
            this.DataStorage.AddIndex(field, isUnique);
        }
        public virtual void DropIndex(string field)
        {
            this.DataStorage.DropIndex(field);
        }
        #region "Events"
        public event EventHandler<RepositoryCancelableEventArg<T>> OnBeforeAdd;
        public event EventHandler<RepositoryRecordEventArg<T>> OnAfterAdd;
        public event EventHandler<RepositoryCancelableEventArg<T>> OnBeforeUpdate;
        public event EventHandler<RepositoryRecordEventArg<T>> OnAfterUpdate;
        public event EventHandler<RepositoryCancelableEventArg<T>> OnBeforeDelete;
        public event EventHandler<RepositoryRecordEventArg<T>> OnAfterDelete;
        /// <summary>
        /// Cancel starts as false and handlers may set it. All subscribers share one event-args
        /// object, so the value left by the last handler is the one returned.
        /// </summary>
        protected void RaiseBeforeAdd(T item, UserInfo user, out bool cancel)
        {
            cancel = false;
            if (this.OnBeforeAdd != null)
            {
                var e = new RepositoryCancelableEventArg<T>()
                {
                    Item = item,
                    Cancel = cancel,
                    CurrentUser = user
                };
                // Handlers run synchronously on the caller's thread, before anything is persisted.
                this.OnBeforeAdd(this, e);
                cancel = e.Cancel;
            }
        }
        /// <summary>
        /// Handlers run synchronously and the returned task is already complete with true; callers
        /// in this class do not await it.
        /// </summary>
        protected Task<bool> RaiseAfterAdd(T item, UserInfo user)
        {
            if (this.OnAfterAdd != null)
            {
                var e = new RepositoryRecordEventArg<T>()
                {
                    Item = item,
                    CurrentUser = user
                };
                this.OnAfterAdd(this, e);
            }
            return Task.FromResult(true);
        }
        protected void RaiseBeforeUpdate(T item, UserInfo user, out bool cancel)
        {
            cancel = false;
            if (this.OnBeforeUpdate != null)
            {
                var e = new RepositoryCancelableEventArg<T>()
                {
                    Item = item,
                    CurrentUser = user,
                    Cancel = cancel
                };
                this.OnBeforeUpdate(this, e);
                cancel = e.Cancel;
            }
        }
        protected Task<bool> RaiseAfterUpdate(T item, UserInfo user)
        {
            if (this.OnAfterUpdate != null)
            {
                var e = new RepositoryRecordEventArg<T>()
                {
                    Item = item,
                    CurrentUser = user
                };
                this.OnAfterUpdate(this, e);
            }
            return Task.FromResult(true);
        }
        protected void RaiseBeforeDelete(T item,UserInfo user, out bool cancel)
        {
            cancel = false;
            if (this.OnBeforeDelete != null)
            {
                var e = new RepositoryCancelableEventArg<T>()
                {
                    Item = item,
                    Cancel = cancel,
                    CurrentUser = user
                };
                this.OnBeforeDelete(this, e);
                cancel = e.Cancel;
            }
        }
        /// <summary>
        /// Unlike the other events, the delete after-event carries no CurrentUser.
        /// </summary>
        protected Task<bool> RaiseAfterDelete(T item)
        {
            if (this.OnAfterDelete != null)
            {
                var e = new RepositoryRecordEventArg<T>()
                {
                    Item = item
                };
                this.OnAfterDelete(this, e);
            }
            return Task.FromResult(true);
        }
        #endregion
        #region private/protected methods
        /// <summary>
        /// Fallback for keys or client keys that are missing from the cache. The base version
        /// returns null, so a miss is final unless a derived class overrides this. Callers insert
        /// whatever it returns into Records.
        /// </summary>
        protected virtual T CanYouFindRecord(string key, string partialLimsKey)
        {
            return null;
        }
        /// <summary>
        /// Marks the record as pending and dirty and gives it a fresh UTC stamp before persisting
        /// it. The returned value from JSON.CloneAs, not the argument, is what callers put in the
        /// cache.
        /// </summary>
        protected virtual T SaveDirtyRecord(string action, T item)
        {
            item.HasPendingUpdate = true;
            item.Stamp = this.GetStamp();
            item.IsDirty = true;
            // The action is compared case-insensitively; only "DELETE" removes the row by key, and
            // any other string upserts it.
            if (action.ToUpper() == "DELETE")
            {
                var key = item.Key;
                this.DataStorage.Delete(key);
            }
            else
            {
                this.DataStorage.Upsert(item);
            }
            return JSON.CloneAs<T>(item);
        }
        protected virtual void BeforeAddOrUpdate(T item, UserInfo user, out bool cancel)
        {
            cancel = false;
        }
        protected virtual void AfterAddOrUpdate(T item, UserInfo user, out bool canJournalize)
        {
            canJournalize = true;
        }
        protected virtual void BeforeDelete(T item, out bool cancel)
        {
            cancel = false;
        }
        protected virtual void AfterDelete(T item, out bool canJournalize)
        {
            canJournalize = true;
        }
        /// <summary>
        /// GetMethod finds a public method named DefaultNewItem, static or instance; for a static
        /// method Invoke ignores the target. If there is no such method, or it returns null, the
        /// public parameterless constructor is used. If T has no such constructor, GetConstructor
        /// returns null and Invoke throws.
        /// </summary>
        public T GetNewItem()
        {
            T item = default;
            //see if there is a static method for the entity to create a new instance
            var getItem = typeof(T).GetMethod("DefaultNewItem");
            if (getItem != null)
            {
                item = (T)getItem.Invoke(this, null);
            }
            if (item == null)
            {
                //some do not like the generic approach for creating the record, therefore look to the entity itself...
                item = (T)typeof(T).GetConstructor(Array.Empty<Type>()).Invoke(Array.Empty<object>());
            }
            return item;

        }
        /// <summary>
        /// The key is assigned before the hooks run, so hooks and handlers see the final key. On
        /// cancellation request.Item is rewritten with that keyed item and default is returned.
        /// Otherwise the save happens, the after-hook and event run, and the journal entry is
        /// written.
        /// </summary>
        protected virtual T Add(UpsertRequest request)
        {
            var item = request.Item.ToObject<T>();
            // Only records without a Key get a new one.
            this.AssignNewKey(item);
            var keyEncoded = item.KeyEncoded;
            this.BeforeAddOrUpdate(item, request.User, out bool cancel);
            if (cancel)
            {
                request.Item = JObject.FromObject(item);
                return default;
            }
            this.RaiseBeforeAdd(item, request.User, out cancel);
            if (cancel)
            {
                request.Item = JObject.FromObject(item);
                return default;
            }
            var newItem = this.SaveDirtyRecord("Update", item);
            // TryAdd leaves an existing entry with the same key in place and silently returns
            // false; storage has already been upserted by this point.
            Records.TryAdd(newItem.Key.ToUpper(), newItem);
            this.AfterAddOrUpdate(newItem, request.User, out bool canJournalize);
            this.RaiseAfterAdd(newItem, request.User);
            // A hook can only switch journaling off here; a true value leaves the request's own
            // setting unchanged.
            if (!canJournalize)
            {
                request.RecordJournal = canJournalize;
            }
            this.RecordJournal(newItem, "Add", request.RecordJournal);
            request.Item = JObject.FromObject(newItem);
            return newItem;
        }
        /// <summary>
        /// Draws keys from KeyKeeper until one is found that is not in the cache, and clears
        /// KeyEncoded for the new key. Uniqueness is checked only against Records.
        /// </summary>
        protected void AssignNewKey(EntityRecord er)
        {
            if (string.IsNullOrEmpty(er.Key))
            {
                var nextKey = this.KeyKeeper.GetNextKey(er.Prefix, true);
                // The lookup is case-insensitive, so a drawn key that differs from a cached one
                // only in letter case is also skipped.
                while (Records.ContainsKey(nextKey))
                {
                    nextKey = this.KeyKeeper.GetNextKey(er.Prefix, true);
                }
                er.Key = nextKey;
                er.KeyEncoded = string.Empty;
            }
        }
        /// <summary>
        /// Returns default when the key cannot be found. On cancellation it returns the found
        /// record untouched. Otherwise the record is deleted from storage, then from the cache, and
        /// the delete is journaled.
        /// </summary>
        public virtual T Remove(string key)
        {
            var item = this.Find(key);
            if(item == null) { return default; }
            this.BeforeDelete(item, out bool cancel);
            if (cancel)
            {
                return item;
            }
            this.RaiseBeforeDelete(item, SessionManager.CurrentUser, out cancel);
            if (cancel)
            {
                return item;
            }
            // Storage is deleted before the cache entry is removed, so a failed TryRemove only
            // leaves a stale in-memory entry, which is logged rather than thrown.
            var newItem = this.SaveDirtyRecord("Delete", item);
            if(!Records.TryRemove(key.ToUpper(), out T removedItem))
            {
                Logger.LogError("Could not removed the record from the Repository!\n" + 
                    "Error: no error report, was a TryRemove from Memory." + 
                    "\nKey: " + key + 
                    "\nStack: Repository.Remove");
            }
            this.AfterDelete(newItem, out bool canJournalize);
            this.RaiseAfterDelete(newItem);
            this.RecordJournal(newItem, "Delete", canJournalize);
            return newItem;
        }
        /// <summary>
        /// The incoming item replaces the cached record wholesale, under the item's own key, after
        /// the hooks and the before-event have had their chance to cancel.
        /// </summary>
        protected virtual T Update(UpsertRequest request)
        {
            var item = request.Item.ToObject<T>();
            // With no key, the request is routed to Add, which assigns one.
            if (string.IsNullOrEmpty(item.Key))
            {
                return this.Add(request);
            }
            this.BeforeAddOrUpdate(item, request.User, out bool cancel);
            if (cancel)
            {
                request.Item = JObject.FromObject(item);
                return default;
            }
            this.RaiseBeforeUpdate(item, request.User, out cancel);
            if (cancel)
            {
                request.Item = JObject.FromObject(item);
                return default;
            }
            // UpdateInfo.Fill receives the current cached record and the incoming item. Its
            // CanJournal can only turn journaling off; a request already set to false stays false.
            var fillInfo = UpdateInfo.Fill(this.Find(item.Key), item);
            if (request.RecordJournal)
            {
                request.RecordJournal = fillInfo.CanJournal;
            }
            var newItem = this.SaveDirtyRecord("Update", item);
            // The indexer inserts the entry when the key is not yet cached, so an update for an
            // unknown key still ends up in the cache.
            Records[item.Key] = newItem;
            this.AfterAddOrUpdate(newItem, request.User, out bool canJournalize);
            this.RaiseAfterUpdate(newItem, request.User);
            if (!canJournalize)
            {
                request.RecordJournal = canJournalize;
            }
            this.RecordJournal(newItem, "Update", request.RecordJournal);
            request.Item = JObject.FromObject(newItem);
            return newItem;
        }
        /// <summary>
        /// Builds one sync-index entry keyed by this entity's key under the source "ALDANIX". The
        /// canJournalize value is handed on to Journal.Add rather than used to skip the call.
        /// </summary>
        internal virtual void RecordJournal(T dbItem, string action, bool canJournalize)
        {
            // Worked example: with PriorityOfSync 10, an "Add" gets 10, an "update" 11 and a
            // "Delete" 12, since the action is compared in lower case.
            var priority = this.PriorityOfSync;
            if (action.ToLower() == "update")
            {
                priority++;
            }
            if (action.ToLower() == "delete")
            {
                priority += 2;
            }
            var journEntry = new SyncIndex()
            {
                ALDANIXEntityName = this.EntityName,
                Stamp = DateTime.Now.ToUniversalTime(),
                CrudAction = action,
                Priority = priority,
                Keys = dbItem.KeysAsDictionary,
                SyncFrom = "ALDANIX"
            };
            journEntry.SetKey("ALDANIX", dbItem.Key);
            this.Journal.Add(journEntry, canJournalize);
        }
        /// <summary>
        /// Each item goes through AddOrUpdate with journaling on, so items without a matching
        /// record are added with new keys.
        /// </summary>
        protected virtual void Update(List<T> items)
        {
            foreach (var item in items)
            {
                UpsertRequest request = new ()
                {
                    Item = JObject.FromObject(item),
                    RecordJournal = true,
                };
                this.AddOrUpdate(request);
            }
        }
        /// <summary>
        /// Fetch, FetchFirst and GetAll return the cached objects themselves, so changing a
        /// returned object changes the cache without marking it dirty.
        /// </summary>
        public virtual IEnumerable<T> Fetch(Func<T, bool> predicate)
        {
            return Records.Values.Where(predicate);
        }
        public virtual T FetchFirst(Func<T, bool> predicate)
        {
            return Records.Values.FirstOrDefault(predicate);
        }
        public virtual IEnumerable<T> GetAll()
        {
            return Records.Values.AsEnumerable();
        }
        /// <summary>
        /// Returns default for a null or empty key. On a cache miss the fallback's record is cached
        /// under the key string that was asked for, and the result goes through JSON.CloneAs.
        /// </summary>
        public virtual T Find(string key)
        {
            if(string.IsNullOrEmpty(key)) { return default; }
            if (!Records.ContainsKey(key))
            {
                var record = this.CanYouFindRecord(key, null);
                if (record == null) { return default; }
                Records.TryAdd(key, record);
            }
            return JSON.CloneAs<T>(Records[key]);
        }
        /// <summary>
        /// Looks a record up by one client's key. On a cache miss the fallback may return a record
        /// whose Key is already cached. In that case the cached record gets the client key added
        /// through UpsertKey and is the one returned.
        /// </summary>
        public virtual T FindByClientKey(string clientName, string key)
        {
            if (string.IsNullOrEmpty(clientName)) { return default; }
            if (string.IsNullOrEmpty(key)) { return default; }
            // Example: clientName "Lab1" and key "X9" give "<lab1|x9>". Contains is
            // case-sensitive, so a stored LimsKey matches only where that token appears in lower
            // case.
            var limsKey = '<' + clientName + '|' + key + '>';
            limsKey = limsKey.ToLower();
            var record = this.FetchFirst((x => x.LimsKey.Contains(limsKey)));
            if (record == null)
            {
                record = this.CanYouFindRecord(null, limsKey);
                if (record != null)
                {
                    var recKey = record.Key;
                    if (Records.ContainsKey(recKey))
                    {
                        record = Records[recKey];
                        record.UpsertKey(clientName, key);
                    }
                    else
                    {
                        Records.TryAdd(recKey, record);
                    }
                }
            }
            return JSON.CloneAs<T>(record);
        }
        /// <summary>
        /// Accepts either "client|key" or "&lt;client|key&gt;". The first form is wrapped in angle
        /// brackets, and both are lowercased before the substring search in LimsKey.
        /// </summary>
        public virtual T FindByClientKey(string fullLimsKey)
        {
            if (string.IsNullOrEmpty(fullLimsKey)) { return default; }
            var limsKey = fullLimsKey.ToLower();
            if (!fullLimsKey.StartsWith("<")) { limsKey = ('<' + fullLimsKey + '>').ToLower(); }
            var record = this.FetchFirst((x => x.LimsKey.Contains(limsKey)));
            if (record == null)
            {
                record = this.CanYouFindRecord(null, limsKey);
                if (record != null)
                {
                    var recKey = record.Key;
                    if (Records.ContainsKey(recKey))
                    {
                        // The split uses the input as given: "Lab1|X9" yields "Lab1" and "X9",
                        // while "<Lab1|X9>" keeps the brackets on both parts. Input with no '|'
                        // makes parts[1] throw.
                        var parts = fullLimsKey.Split('|');
                        var key = parts[1];
                        var clientName = parts[0];
                        record = Records[recKey];
                        record.UpsertKey(clientName, key);
                    }
                    else
                    {
                        Records.TryAdd(recKey, record);
                    }
                }
            }
            return JSON.CloneAs<T>(record);
        }
        public virtual T AddOrUpdate(T item)
        {
            var request = new UpsertRequest()
            {
                Item = JObject.FromObject(item)
            };
            return this.AddOrUpdate(request);
        }
        public virtual T AddOrUpdate(T item, bool canJournalize)
        {
            var request = new UpsertRequest()
            {
                Item = JObject.FromObject(item),
                RecordJournal = canJournalize
            };
            return this.AddOrUpdate(request);
        }
        /// <summary>
        /// FindRecord decides the path: no match means Add, a match means Update of that record.
        /// The return value is rebuilt from request.Item, which Add and Update overwrite, so a
        /// canceled write still returns an object rather than null.
        /// </summary>
        public virtual T AddOrUpdate(UpsertRequest request)
        {
            //we want to ensure we are returning a clone from the Records cache.
            var item = request.Item.ToObject<T>();
            var currRecord = this.FindRecord(item);
            if (currRecord == null)
            {
                this.Add(request);
            }
            else
            {
                // Copying Key and Id from the match makes the update target the existing record
                // even when the incoming item matched only through its LimsKey.
                item.Key = currRecord.Key;
                item.KeyEncoded = string.Empty;
                item.Id = currRecord.Id;
                var keyEncoded = item.KeyEncoded;
                request.Item = JObject.FromObject(item);
                this.Update(request);
            }
            return request.Item.ToObject<T>();
        }
        /// <summary>
        /// Runs StoreData on a thread-pool task and returns at once. Unlike the timer flush, it
        /// leaves IsDirty set on the records it writes.
        /// </summary>
        public virtual void Dump()
        {
            Task.Run(() => { this.StoreData(); });
        }
        protected virtual void StoreData()
        {
            var dirtyEntities = Records.Values.Where(x => x.IsDirty);
            foreach (T rec in dirtyEntities)
            {
                this.DataStorage.Upsert(rec);
            }
        }
        /// <summary>
        /// Lookup order: null when both keys are empty, then a cache hit on Key, then a substring
        /// match on the lowercased LimsKey, then CanYouFindRecord with both keys. Fallback results
        /// are cached under their own Key. The cached object itself is returned, not a copy.
        /// </summary>
        public virtual T FindRecord(T item)
        {
            if (string.IsNullOrEmpty(item.Key) && string.IsNullOrEmpty(item.LimsKey)) { return null; }
            if (!string.IsNullOrEmpty(item.Key) && Records.ContainsKey(item.Key))
            {
                return Records[item.Key];
            }
            if(!string.IsNullOrEmpty(item.LimsKey))
            {
                var lKey = item.LimsKey.ToLower();
                var foundInMem = this.FetchFirst((x => x.LimsKey.Contains(lKey)));
                if (foundInMem != null) { return foundInMem; }
            }
            var record = this.CanYouFindRecord(item.Key, item.LimsKey);
            if (record != null)
            {
                Records.TryAdd(record.Key, record);
                return record;
            }
            return null;
        }
        /// <summary>
        /// Re-saves an existing record unchanged through Update with journaling on. This refreshes
        /// its Stamp and runs the hooks, events and journal again. Returns null when the key is
        /// unknown; a canceled update gives default.
        /// </summary>
        public virtual T GetUpdated(string key)
        {
            var item = this.Find(key);
            if(item == null) { return null; }
            var request = new UpsertRequest()
            {
                Item = JObject.FromObject(item),
                RecordJournal = true
            };
            var newItem = this.Update(request);
            return JSON.CloneAs<T>(newItem);
        }
        public virtual Type GetRecordType() { return typeof(T); }
        /// <summary>
        /// returns a List of T that contains the result of the criteria, using Linq as a where clause on the List of T elements.
        /// </summary>
        /// <param name="linqClause">The Where in Linq Syntax, example: x => x.Name == "Fred"</param>
        /// <returns></returns>
        public virtual IEnumerable<T> Lookup(List<FieldFilterInfo> filters, string linqClause = null)
        {
            // includeFilter tells two cases apart: a filter list that renders to an empty clause
            // yields no rows, while a call with no filters and no clause yields every cached
            // record.
            bool includeFilter = false;
            List<string> queryParams = new();
            if (filters?.Count > 0)
            {
                includeFilter = true;
                queryParams.Add(this.CreateQuery(filters));
            }
            var parms = new List<object>();
            if (!string.IsNullOrEmpty(linqClause))
            {
                // Each parameter name found by GetParameters is replaced in the clause by its
                // value in quotes. For example, a parameter named P1 with value 5 turns "Status ==
                // P1" into "Status == \"5\"". The values are also collected into parms for Dynamic
                // LINQ.
                var pms = Entities.GetParameters(linqClause, SessionManager.CurrentUser);
                foreach (KeyValuePair<string, object> entry in pms)
                {
                    linqClause = linqClause.Replace(entry.Key, $"\"{entry.Value}\"");
                    parms.Add(entry.Value);
                }
                queryParams.Add(linqClause ?? "");
            }
            string whereClause = string.Join(" AND ", queryParams.ToArray());
            // Unescape turns escape sequences such as \" in the combined clause into literal
            // characters before Dynamic LINQ parses it.
            whereClause = Regex.Unescape(whereClause);
            if (!string.IsNullOrEmpty(whereClause))
            {
                // Filter clauses and the LINQ clause are joined with AND and evaluated over a
                // snapshot of the cached values.
                return Records.Values.AsQueryable().Where(whereClause, parms);
            }
            else if (includeFilter)
            {
                return new List<T>();
            }
            return Records.Values.AsQueryable();
        }
        /// <summary>
        /// Runs the full Lookup and counts every matching record; no paging is applied.
        /// </summary>
        public virtual int LookupCount(List<FieldFilterInfo> filters)
        {
            return Lookup(filters).Count();
        }
        /// <summary>
        /// Creates a Linq query string "where" parameter based on filter information
        /// </summary>
        /// <param name="recordType">If you want to create a Linq Dynamic query against a different Type than the Repositiory, then pass in that Type</param>
        /// <returns></returns>
        private string CreateQuery(List<FieldFilterInfo> filters, Type recordType = null)
        {
            // Each filter becomes one clause; a filter with an OrFilter chain becomes one
            // parenthesized OR group. For example, filters A (with OrFilter B) and C give "(a OR
            // b) and c". A single clause is returned bare, and an empty list gives "".
            List<string> queryArr = new();
            foreach (var filter in filters)
            {
                var query = filter.ConvertToWhereClause(recordType ?? this.GetRecordType());
                if (filter.OrFilter != null)
                {
                    List<string> orFilterClauses = new();
                    if (!string.IsNullOrEmpty(query))
                    {
                        orFilterClauses.Add(query);
                    }
                    // The walk starts at the filter itself, so its own clause is checked again;
                    // the Contains test keeps duplicate clauses out of the group.
                    var thisFilter = filter;
                    while(true)
                    {
                        var or = thisFilter.ConvertToWhereClause(this.GetRecordType());
                        if (!string.IsNullOrEmpty(or) && !orFilterClauses.Contains(or))
                        {
                            orFilterClauses.Add(or);
                        }
                        if(thisFilter.OrFilter == null) { break; }
                        else { thisFilter = thisFilter.OrFilter; }
                    }
                    queryArr.Add("(" + string.Join(" OR ", orFilterClauses) + ")");
                }
                else
                {
                    queryArr.Add(query);
                }
            }
            if (queryArr.Count == 1)
            {
                return queryArr[0];
            }
            return string.Join(" and ", queryArr.ToArray());
        }
        /// <summary>
        /// Returns datetime in universal centralized time
        /// </summary>
        /// <returns></returns>
        public DateTime GetStamp()
        {
            return DateTime.Now.ToUniversalTime();
        }
        #endregion
        #region IRepository
        /// <summary>
        /// The explicit IRepository members expose T as object or EntityRecord for callers that
        /// work with repositories without knowing T.
        /// </summary>
        object IRepository.GetNewRecord()
        {
            return this.GetNewRecord();
        }
        /// <summary>
        /// Follows the same construction rules as GetNewItem. UpdateKeyKeeper calls it only to read
        /// the entity's Prefix.
        /// </summary>
        public T GetNewRecord()
        {
            T item = default;
            //see if there is a static method for the entity to create a new instance
            var getItem = typeof(T).GetMethod("DefaultNewItem");
            if (getItem != null)
            {
                item = (T)getItem.Invoke(this, null);
            }
            if (item == null)
            {
                //some do not like the generic approach for creating the record, therefore look to the entity itself...
                item = (T)typeof(T).GetConstructor(new Type[0]).Invoke(new object[0]);
            }
            return item;

        }
        /// <summary>
        /// Applies a record pushed from a client and returns the resulting ALDANIX key, or "" when
        /// the write was canceled. An explicit key or a match on the client's own key leads to an
        /// unjournaled Update; otherwise the record is added with journaling on.
        /// </summary>
        public string SyncFromClient(SyncRecord info)
        {
            // Reads the lowercase JSON property "key"; a missing or empty value counts as no key
            // from the client.
            var key = info.EntityObject["key"]?.Value<string>();
            var hasKeyFromClient = !string.IsNullOrEmpty(key);
            var match = this.FindByClientKey(info.SyncFrom, info.GetKey(info.SyncFrom));
            var foundFromClient = match != null;
            var newEntity = info.EntityObject.ToObject<T>();
            var request = new UpsertRequest()
            {
                Item = info.EntityObject,
                RecordJournal = false
            };
            if (hasKeyFromClient)
            {
                newEntity = Update(request);
            }
            else if(foundFromClient)
            {
                // request.Item refers to the same JObject, so setting the key here makes the
                // following Update target the matched record.
                info.EntityObject["key"] = match.Key;
                newEntity = Update(request);
            }
            else
            {
                request.RecordJournal = true;
                newEntity = Add(request);
            }
            if (newEntity ==  null) { return ""; }
            return newEntity.Key;
        }
        IEnumerable<EntityRecord> IRepository.GetAll()
        {
            return this.GetAll().Cast<EntityRecord>();
        }
        EntityRecord IRepository.Find(string key)
        {
            var result = this.Find(key);
            if(result == null) { return null; }
            return result;
        }
        object IRepository.Remove(string key)
        {
            return this.Remove(key);
        }
        EntityRecord IRepository.FindByClientKey(string clientName, string key)
        {
            var result = this.FindByClientKey(clientName, key);
            if (result == null) { return null; }
            return result;
        }
        EntityRecord IRepository.FindByClientKey(string fulllLimsKey)
        {
            var result = this.FindByClientKey(fulllLimsKey);
            if (result == null) { return null; }
            return result;
        }
        object IRepository.AddOrUpdate(UpsertRequest request)
        {
            return this.AddOrUpdate(request);
        }
        public object FindRecord(object item)
        {
            return this.FindRecord((T)item);
        }
        object IRepository.GetUpdated(string key)
        {
            return this.GetUpdated(key);
        }
        /// <summary>
        /// Builds a Dynamic LINQ equality on the value's string form; for example ("Status",
        /// "Open") becomes Status == "Open". The value is always quoted, so the field is compared
        /// as a string.
        /// </summary>
        IEnumerable<EntityRecord> IRepository.Fetch(string fieldName, object value)
        {
            var q = $"{fieldName} == \"{value}\"";
            return Records.Values.AsQueryable().Where(q).AsEnumerable<EntityRecord>();
        }
        /// <summary>
        /// Uses the same quoted equality as Fetch; the first match goes through JSON.CloneAs, and
        /// null means no match.
        /// </summary>
        public object FetchFirst(string fieldName, object value)
        {
            var q = $"{fieldName} == \"{value}\"";
            var pagedResult = Records.Values.AsQueryable().Where(q);
            if (pagedResult.Any())
            {
                return JSON.CloneAs<T>(pagedResult.First());
            }
            return null;
        }
        IEnumerable<EntityRecord> IRepository.Lookup(List<FieldFilterInfo> filters)
        {
            return Lookup(filters);
        }
        /// <summary>
        /// Merges request filters, view filters and detail filters, adds an optional global search,
        /// queries the cache, then orders, projects, runs after-lookup events, optionally flattens
        /// a child collection, and pages. TotalItems is counted before paging.
        /// </summary>
        public DataResults Get(DataRequest request, DataRequestFilter filter)
        {
            List<FieldFilterInfo> filers = new List<FieldFilterInfo>();
            if (request.Filters.Any())
            {
                filers.AddRange(request.Filters);
            }
            if (filter.Filters.Any())
            {
                filers.AddRange(filter.Filters);
            }
            // Detail filters are prefixed with the detail request's MapToProp; for example,
            // MapToProp "Lines" and field "Qty" give "Lines.Qty", so they filter through the
            // parent's child collection.
            if (filter.DetailsFilter != null && filter.DetailsFilter.Filters.Any())
            {
                var dr = DataRequests.GetRequest(filter.DetailsFilter.DataRequestKey);
                filers.AddRange(filter.DetailsFilter.Filters.Select(f => new FieldFilterInfo()
                {
                    FieldName = dr.MapToProp + "." + f.FieldName,
                    ColumnDisplayType = f.ColumnDisplayType,
                    Operator = f.Operator,
                    Values = f.Values
                }));
            }

            // Ordering is applied before the projection, so it can use fields that the projection
            // leaves out.
            var orderBy = this.CreateOrderBy(request, filter);
            var strCols = CorrectedDataRequest.RefactorList(request.Columns);
            if (!string.IsNullOrEmpty(filter.GlobalSearchValue))
            {


                // Search columns default to the requested columns. When a grid view is found, they
                // become the view's columns that also appear in the request, compared
                // case-insensitively and kept in the view's order. An empty column list makes
                // First throw.
                var colNames = new List<string>(request.Columns);
                if (!string.IsNullOrEmpty(filter.GridViewKey))
                {
                    var gridView = this.GridViewRepo.GetGridView(filter.GridViewKey);
                    if (gridView != null)
                    {
                        colNames.Clear();
                        foreach (var column in gridView.Columns)
                        {
                            if (request.Columns.Any(c => c.ToLower() == column.FieldName.ToLower()))
                            {
                                colNames.Add(column.FieldName);
                            }
                        }
                    }
                }
                // The first column is the head of an OR chain; every other column becomes the next
                // link, so CreateQuery renders one parenthesized group that is true when any
                // column contains the search text.
                var f = new FieldFilterInfo()
                {
                    FieldName = colNames.First(),
                    Operator = FilterOperators.Contains,
                    Values = new List<object>() { filter.GlobalSearchValue }
                };
                // Detail columns are appended after the head filter has taken the first column, so
                // they join the OR chain as well.
                if (filter.DetailsFilter != null)
                {
                    var dr = this.DataRequests.GetRequest(filter.DetailsFilter.DataRequestKey);
                    if(!string.IsNullOrEmpty(dr.MapToProp))
                    {
                        var dprops = dr.MapToPropFields.Select(f => dr.MapToProp + "." + f);
                        colNames.AddRange(dprops);
                    }
                    else
                    {
                        colNames.AddRange(dr.Columns);
                    }
                }
                var tmp = f;
                foreach (var colName in colNames.Skip(1))
                {
                    tmp.OrFilter = new FieldFilterInfo()
                    {
                        FieldName = colName,
                        Operator = FilterOperators.Contains,
                        Values = new List<object>() { filter.GlobalSearchValue }
                    };
                    tmp = tmp.OrFilter;
                }
                filers.Add(f);
            }
            var result = this.Lookup(filers, request.LinqClause);
            if (filter.IsOnExport && filter.DetailsFilter!=null)
            {
                var dr = this.DataRequests.GetRequest(filter.DetailsFilter.DataRequestKey);
                if(!string.IsNullOrEmpty(dr.MapToProp) && !request.Columns.Contains(dr.MapToProp))
                {
                    strCols += "," + dr.MapToProp;
                }
            }
            List<object> data;

            // Without a column list the full records are returned; otherwise Dynamic LINQ's
            // New(...) projects each record onto just those columns.
            if (string.IsNullOrEmpty(strCols))
            {
                if (string.IsNullOrEmpty(orderBy))
                {
                    data = result.ToDynamicList();
                }
                else
                {
                    data = result.AsQueryable().OrderBy(orderBy).ToDynamicList();
                }
            }
            else
            {
                if (string.IsNullOrEmpty(orderBy))
                {
                    data = result.AsQueryable().Select("New(" + strCols + ")").ToDynamicList();
                }
                else
                {
                    data = result.AsQueryable().OrderBy(orderBy).Select("New(" + strCols + ")").ToDynamicList();
                }
            }

            // Example: page 3 with 25 per page skips 50 rows and takes 25. Page 1 takes the first
            // 25, and page 0 returns every row.
            var skip = (filter.PageNumber - 1) * filter.NumberPerPage;
            var take = filter.NumberPerPage;
            #region "secondary events"
            var drOut = data;
            // After-lookup events see the whole ordered result before paging.
            drOut = Entities.CheckForAfterEvents(request.AfterLookup, drOut, SessionManager.CurrentUser).ToList();
            
            // Each row's MapToProp value is read by reflection and its items are added to the
            // list, so child items replace parent rows. The property value must be enumerable.
            if (!string.IsNullOrEmpty(request.MapToProp))
            {
                List<dynamic> updDrOut = new();
                foreach (dynamic dr in drOut)
                {
                    var tp = ((object)dr).GetType();
                    dynamic fieldVal = tp.GetProperty(request.MapToProp).GetValue(dr);
                    updDrOut.AddRange(fieldVal);
                }
                drOut = updDrOut;
                if(updDrOut.Any())
                {
                    // Filters aimed at the child collection are re-applied to the flattened rows
                    // with the prefix removed; "Lines.Qty" becomes "Qty", typed against the first
                    // child's runtime type.
                    var df = filers
                    .Where(f => f.FieldName.StartsWith(request.MapToProp + "."))
                    .Select(f => new FieldFilterInfo()
                    {
                        FieldName = f.FieldName.Split('.').Last(),
                        ColumnDisplayType = f.ColumnDisplayType,
                        Operator = f.Operator,
                        Values = f.Values
                    }).ToList();
                    string query1 = CreateQuery(df, updDrOut.First().GetType());
                    if (!string.IsNullOrEmpty(query1))
                    {
                        drOut = updDrOut.ToAnonymousList().AsQueryable().Where(query1).ToDynamicList<object>();
                    }
                    else
                    {
                        drOut = updDrOut;
                    }
                }
            }
            #endregion
            // The count is taken after after-events and flattening, so it reflects the rows that
            // paging will cut from.
            DataResults output = new()
            {
                TotalItems = drOut.Count()
            };
            if (filter.PageNumber == 1)
            {
                output.Data = drOut.Take(take).ToList();
            }
            else if (filter.PageNumber == 0)
            {
                output.Data = drOut.ToList();
            }
            else
            {
                output.Data = drOut.Skip(skip).Take(take).ToList();
            }
            return output;
        }
        /// <summary>
        /// Keeps a row when the string form of any readable, non-indexed property contains the
        /// search text, ignoring case, or when its skipOnProp value is in skipKeys. The break keeps
        /// each row from being added more than once. Blank search text returns the data unchanged.
        /// </summary>
        private async Task<IEnumerable<dynamic>> DoGlobalSearch(string globalSearchValue, IEnumerable<dynamic> data, IEnumerable<dynamic> skipKeys = null, string skipOnProp = null)
        {
            if (string.IsNullOrEmpty(globalSearchValue?.Trim())) { return data; }
            
            // The search runs synchronously while the task is built; the awaited task is already
            // complete.
            var t = Task.FromResult(new Func<string, IEnumerable<dynamic>, IEnumerable<dynamic>>((searchValue, dataToSearch) =>
            {

                var temp = new List<dynamic>();
                foreach (object r in dataToSearch)
                {
                    foreach (var prop in r.GetType().GetProperties())
                    {
                        if (prop.GetIndexParameters().Length == 0)
                        {
                            var val = prop.GetValue(r);
                            if (prop.CanRead)
                            {
                                if (val != null)
                                {
                                    if (skipKeys != null && skipOnProp != null && prop.Name == skipOnProp && skipKeys.Contains(val))
                                    {
                                        temp.Add(r);
                                        break;
                                    }
                                    if (val.ToString().ToLower().Contains(searchValue.ToLower()))
                                    {
                                        temp.Add(r);
                                        break;
                                    }
                                }
                            }
                        }
                    }

                }
                return temp;

            }).Invoke(globalSearchValue, data));

            return await t;
        }
        /// <summary>
        /// The view filter's orderings take precedence; the request's orderings are used only when
        /// the filter has none. The clauses are joined with ", ", and "" is returned when neither
        /// has any.
        /// </summary>
        private string CreateOrderBy(DataRequest request, DataRequestFilter filter)
        {
            List<string> orderings = new();
            if (filter.Ordering.Any()) //WFS takes priority
            {
                foreach (var ord in filter.Ordering)
                {
                    var colOrder = ord.FieldName;
                    // The first letter is uppercased to match the property name; for example,
                    // "name" with direction "desc" becomes "Name DESC". An empty FieldName makes
                    // the index throw.
                    if (!Char.IsUpper(ord.FieldName[0]))
                    {
                        colOrder = ord.FieldName[0].ToString().ToUpper() + ord.FieldName.Substring(1);
                    }
                    // Any field whose name contains "dateofbirth" is wrapped, giving
                    // "Convert.ToDateTime(DateOfBirth) ASC", so the sort is by date rather than by
                    // text.
                    if(colOrder.ToLower().Contains("dateofbirth"))
                    {
                        colOrder = "Convert.ToDateTime(" + colOrder + ")";
                    }
                    var order = colOrder + " " + ord.Direction.ToUpper();
                    orderings.Add(order);
                }
            }
            else if (request.Orderings.Any())
            {
                foreach (var ord in request.Orderings) //from the DataRequest - client filled in orderby values
                {
                    var colOrder = ord.FieldName;
                    if (!Char.IsUpper(ord.FieldName[0]))
                    {
                        colOrder = ord.FieldName[0].ToString().ToUpper() + ord.FieldName.Substring(1);
                    }
                    if(colOrder.ToLower().Contains("dateofbirth"))
                    {
                        colOrder = "Convert.ToDateTime(" + colOrder + ")";
                    }
                    var order = colOrder + " " + ord.Direction.ToUpper();
                    orderings.Add(order);
                }
            }
            if (orderings.Count > 0)
            {
                return string.Join(", ", orderings.ToArray());
            }
            return string.Empty;
        }
        /// <summary>
        /// returns a NotificationEventsInfo that a consuming application may use to subscribe to.
        /// </summary>
        public virtual IEnumerable<NotificationEventInfo> GetEvents()
        {
            return Enumerable.Empty<NotificationEventInfo>();
        }
        private void CheckForUpdates()
        {
            //Upsert is used for Retrospective as no way to determine if the query is for Update or Add
            var fileName = Path.ChangeExtension(this.DataStorage.StorageFilePath, ".Upsert");
            // Imports "<storage name>.Upsert" if it exists. The file is renamed to .PendingUpsert
            // first, so the same import is not repeated, and any earlier pending copy is deleted
            // before the rename.
            if (File.Exists(fileName))
            {
                var updFileName = Path.ChangeExtension(fileName, ".PendingUpsert");
                if (File.Exists(updFileName))
                {
                    File.Delete(updFileName);
                }
                File.Move(fileName, updFileName);
                // A JSON round trip copies the settings so that blanking EncKey and IV for the
                // side file leaves the live Settings untouched.
                var cloned = JObject.FromObject(this.Settings).ToObject<CoreSettings>();
                cloned.EncKey = "";
                cloned.IV = "";
                var ld = new LiteDbDriver<T>(this.EntityName, cloned, updFileName);
                var tmpData = ld.GetAll();
                foreach (var e in tmpData)
                {
                    // Id is cleared so the imported row does not carry the side file's storage id;
                    // matching then relies on Key or LimsKey in AddOrUpdate.
                    e.Id = Guid.Empty;
                    var request = new UpsertRequest()
                    {
                        Item = JObject.FromObject(e),
                    };
                    this.AddOrUpdate(request);
                }
                ld.CloseDB();
                File.Delete(updFileName);
            }
        }
        /// <summary>
        /// Works like CheckForUpdates for "&lt;storage name&gt;.Add", but clears each Key as well,
        /// so imported records match only by LimsKey or are added with new keys.
        /// </summary>
        private void CheckForAdds()
        {
            var fileName = Path.ChangeExtension(this.DataStorage.StorageFilePath, ".Add");
            if (File.Exists(fileName))
            {
                var addFileName = Path.ChangeExtension(fileName, ".PendingAdd");
                if (File.Exists(addFileName))
                {
                    File.Delete(addFileName);
                }
                File.Move(fileName, addFileName); //ensure it does not loop endlessly
                var cloned = JObject.FromObject(this.Settings).ToObject<CoreSettings>();
                cloned.EncKey = "";
                cloned.IV = "";
                var ld = new LiteDbDriver<T>(this.EntityName, cloned, addFileName);
                var tmpData = ld.GetAll();
                foreach (var e in tmpData)
                {
                    e.Id = Guid.Empty;
                    e.Key = string.Empty;
                    var request = new UpsertRequest()
                    {
                        Item = JObject.FromObject(e),
                    };
                    this.AddOrUpdate(request);
                }
                ld.CloseDB();
                File.Delete(addFileName);
            }
        }
        /// <summary>
        /// Filters the cached objects themselves, the same as Fetch.
        /// </summary>
        public IEnumerable<T> Where(Func<T, bool> predicate)
        {
            return Records.Values.Where(predicate);
        }
        #endregion
        #region "version management"
        /// <summary>
        /// Empty here; Setup calls it on every setup.
        /// </summary>
        public void DoCoreVersionDataUpdates()
        {
        }
        #endregion
        #region "Repository Lite DB functionality for hot and cached"
        /// <summary>
        /// Deletes every *.Completed file in the storage directory.
        /// </summary>
        private void CleanOutFiles()
        {
            var files = Directory.GetFiles(this.StoragePath, "*.Completed");
            foreach (var f in files)
            {
                File.Delete(f);
            }
        }

        public string StoragePath
        {
            get
            {
                return this.DataStorage.StorageLocation;
            }
        }
        #endregion
        #region "Timer Functionality"
        /// <summary>
        /// Plain flag that makes a timer callback return at once while a previous run is still
        /// working.
        /// </summary>
        private bool _isDumping {get;set;}
        private Timer _cleanupTimer;
        /// <summary>
        /// Writes dirty records to storage and clears their flags, then evicts old clean records
        /// from the cache. Errors are logged, and the finally block resets the guard even on the
        /// early return.
        /// </summary>
        protected virtual void CleanUpRepository(object state)
        {
            //moved out of seperate task, this way the dump task is not competing with the cleanup task...
            if (_isDumping) { return; }
            _isDumping = true;
            try
            {
                foreach (T item in Records.Values.Where(x => x.IsDirty))
                {
                    this.DataStorage.Upsert(item);
                    item.IsDirty = false;
                }
                int hotCacheDays = this.Settings.RepositorySettings.HotCacheDays;
                // HotCacheDays 0 turns eviction off, so the cache keeps every record.
                if (hotCacheDays == 0)
                {
                    return;
                }
                // Example: with HotCacheDays 30, a clean record stamped 31 days ago leaves the
                // cache, while one stamped 29 days ago stays. Stamps are UTC, matching UtcNow.
                var cutoff = DateTime.UtcNow.AddDays(hotCacheDays * -1);
                // The keys are collected with ToList before any are removed. Dirty records are
                // never evicted.
                foreach (var key in Records.Values.Where(x => x.Stamp < cutoff).Where(x => x.IsDirty == false).Select(x=>x.Key).ToList())
                {
                    Records.TryRemove(key, out T val);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("There was an Error in the Dump code of a Cached Table (Repo.StoreData): " + ex.ToString());
            }
            finally
            {
                _isDumping = false;
            }
        }
        /// <summary>
        /// The first run comes one hour after startup, and later runs come every hour.
        /// </summary>
        private void SetupTimer()
        {
            Timer objTmr = new Timer(CleanUpRepository);
            TimeSpan dueTime = new TimeSpan(1, 0, 0);
            objTmr.Change(dueTime, new TimeSpan(1, 0, 0));
            // Keeping the reference in a field stops the timer from being garbage collected, which
            // would end the callbacks.
            _cleanupTimer = objTmr;
        }
        /// <summary>
        /// The delay is measured against local DateTime.Now, so executionTime should be a local
        /// time. The action runs on a continuation and nothing observes its exceptions.
        /// </summary>
        public void ScheduleAction(Action action, DateTime executionTime)
        {
            // A past time gives a negative count, which Task.Delay rejects, except for exactly -1,
            // which waits indefinitely.
            var t1 = Task.Delay((int)executionTime.Subtract(DateTime.Now).TotalMilliseconds);
            t1.ContinueWith(_ => action());
        }
        /// <summary>
        /// Use to update the repository from an external (Direct) process
        /// </summary>
        public Task RefreshDatabase(DateTime startCreationDate)
        {
            // The reload overwrites cached entries with the stored versions and marks them clean,
            // so unsaved in-memory changes to those keys are replaced. The work is synchronous,
            // and the returned task is already complete.
            this.DataStorage.RefreshDatabase(startCreationDate);
            //rebuild
            this.InitializeData();
            return Task.CompletedTask;
        }
        #endregion
    }
}
