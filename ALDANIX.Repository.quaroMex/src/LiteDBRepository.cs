/*
 * Provides the shared storage layer for one entity type: every create, update and delete passes
 * through key assignment, virtual hooks in derived classes, cancelable events, a dirty-flagged
 * write to the local driver, and a sync journal entry. Setup must run first, because it builds the
 * driver and resolves the services that every later method reads. Startup then syncs the key
 * counter and, on a background task, loads data, adds indexes, replays pending add and upsert
 * files and starts a six-hour timer. Read paths build field filters and then apply Dynamic LINQ
 * text for extra where clauses, ordering and column projection, and page the results in Get.
 */
using Hangfire;
using ALDANIX.Business;
using ALDANIX.Business.DataRequest;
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
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ALDANIX.Business.Entity;
using Newtonsoft.Json;

namespace ALDANIX.Repository.quaroMex {
    /// <summary>
    /// Base for one entity's repository, where T is the stored record type; derived classes must
    /// supply PriorityOfSync and AfterStartup and may override the virtual hooks that the add,
    /// update and delete paths call.
    /// </summary>
    public abstract class LiteDBRepository<T>: IRepository where T: EntityRecord {
        #region Fields and Property
        /// <summary>
        /// Runs inside the Startup background task after InitializeData and the base indexes, and
        /// before pending add and upsert files are replayed, so records written here are already in
        /// storage when those files are merged.
        /// </summary>
        protected abstract void AfterStartup();

        /// <summary>
        /// Built in Setup; every storage call in this class goes through it, so none of them work
        /// before Setup has run.
        /// </summary>
        internal LiteDbDriver<T> DataStorage { get; set; }
        public string LastKey { get; set; }
        public string EntityName { get; set; }
        /// <summary>
        /// Set only as the last step of the Startup background task, after pending files are
        /// replayed and the timer is running.
        /// </summary>
        public bool IsReady { get; set; }
        /// <summary>
        /// Set at the start of the background task, so it can be true while data is still loading
        /// and IsReady is still false.
        /// </summary>
        public bool HasStarted { get; set; }
        protected CoreSettings Settings { get; private set; }
        protected IServiceProvider Services { get; set; }
        protected IUserRepository Users { get; private set; }
        protected ILogger Logger { get; private set; }
        protected Journalizer Journal { get; private set; }
        protected KeyRepository KeyKeeper { get; private set; }
        protected DataRequestRepository DataRequests { get; private set; }
        protected GridViewRepository GridViewRepo { get; private set; }
        /// <summary>
        /// Uses the EntityManager from the current session when there is one; otherwise each read
        /// of this property builds a new one from Settings and Services.
        /// </summary>
        protected EntityManager Entities {
            get {
                var em = SessionManager.GetManager();
                if (em == null)
                    em = new EntityManager(Settings, Services);
                return em;
            }
        }

        /// <summary>
        /// Base sync priority for journal entries; RecordJournal adds 1 for updates and 2 for
        /// deletes.
        /// </summary>
        protected abstract int PriorityOfSync { get; }

        #endregion
        #region Storage

        public Task<bool> DisconnectDatabase() {
            return this.DataStorage.DisconnectDatabase();
        }

        /// <summary>
        /// Must run before Startup and before any data call: it sets EntityName, builds the driver
        /// from it and Settings, and stores the services that later calls use.
        /// </summary>
        public void Setup(string entityName, IServiceProvider services) {
            this.EntityName = entityName;
            this.Settings = services.GetService<CoreSettings>();
            this.DataStorage = new LiteDbDriver<T>(this.EntityName, this.Settings);
            this.Journal = services.GetService<Journalizer>();
            this.KeyKeeper = services.GetService<KeyRepository>();
            this.DataRequests = services.GetService<DataRequestRepository>();
            // Only the user repository is resolved with GetRequiredService, so Setup throws if it
            // is not registered; the other services resolve to null when missing.
            this.Users = services.GetRequiredService<IUserRepository>();
            this.GridViewRepo = services.GetService<GridViewRepository>();
            this.Logger = services.GetService<ILogger>();
            this.Services = services;
            // Runs last, after every service is resolved; its body in this class is empty.
            this.DoCoreVersionDataUpdates();
        }

        /// <summary>
        /// The key counter is synced on the calling thread, so new keys are correct before the
        /// background work starts; the rest runs on a task that is not awaited or kept.
        /// </summary>
        public virtual void Startup() {
            this.UpdateKeyKeeper();

            // Order matters: indexes exist before pending files are merged, adds are replayed
            // before upserts, and IsReady is set last. If any step throws, the later steps are
            // skipped and IsReady stays false.
            Task.Run(() => {
                this.HasStarted = true;
                this.InitializeData();
                this.AddBaseIndexes();
                this.AfterStartup();
                this.CheckForAdds();
                this.CheckForUpdates();
                this.SetupTimer();
                this.IsReady = true;
            });
        }

        /// <summary>
        /// Non-unique indexes on the three fields the lookups in this class filter or match on;
        /// recreate is false, so an existing index is left in place.
        /// </summary>
        private void AddBaseIndexes() {
            this.AddIndex("Key", false, false);
            this.AddIndex("LimsKey", false, false);
            this.AddIndex("Stamp", false, false);
        }
        protected virtual void InitializeData() {
            //if derived class does not implement this method, it must not need it
        }

        /// <summary>
        /// Moves the key counter for this entity's prefix up to the highest key already stored, so
        /// that AssignNewKey does not hand out numbers already in use. Records with an empty prefix
        /// skip key keeping entirely.
        /// </summary>
        private void UpdateKeyKeeper() {
            var newRecord = this.GetNewRecord();
            if (String.IsNullOrEmpty(newRecord.Prefix)) {
                //means keykeeper will not be working.
                return;
            }
            var lastKeyFromDb = this.KeyKeeper.GetLastKey(newRecord.Prefix);
            // The driver compares the stored data with the counter's last key; an empty result
            // leaves the counter unchanged.
            var lastKeyInData = this.DataStorage.CheckLastKey(newRecord.Prefix, lastKeyFromDb);
            if (string.IsNullOrEmpty(lastKeyInData)) {
                return;
            }
            // The numeric part starts after the prefix, the client code and two more characters.
            // For example, with prefix "AB" and client code "CC" the cut is 6, so key
            // "ABCC24-0042" leaves "-0042", the regex strips non-digits to "0042" and the counter
            // is set to 42.
            int partToCut = (newRecord.Prefix + this.Settings.ClientCode + "YY").Length;
            var num = Convert.ToInt64(Regex.Replace(lastKeyInData.Substring(partToCut), "[^0-9]", ""));
            this.KeyKeeper.SetLastKey(newRecord.Prefix, num);
        }

        /// <summary>
        /// Writes straight to storage with no hooks, events, stamp, dirty flags or journal entry;
        /// the item must be a T or the cast throws.
        /// </summary>
        public virtual void UpdateDirect(object item) {
            var obj = (T)item;
            this.DataStorage.Upsert(obj);
        }

        /// <summary>
        /// When recreate is true the index is dropped first, so a changed unique flag takes effect.
        /// </summary>
        public virtual void AddIndex(string field, bool unique = false, bool recreate = false) {
            if (recreate) {
                this.DropIndex(field);
            }
            this.DataStorage.AddIndex(field, unique);
        }

        public virtual void DropIndex(string field) {
            this.DataStorage.DropIndex(field);
        }


        #endregion
        #region Events

        /// <summary>
        /// Before events pass a Cancel flag that handlers can set; after events carry the saved
        /// record. All are raised synchronously by the Raise methods below.
        /// </summary>
        public event EventHandler<RepositoryCancelableEventArg<T>> OnBeforeAdd;
        public event EventHandler<RepositoryRecordEventArg<T>> OnAfterAdd;
        public event EventHandler<RepositoryCancelableEventArg<T>> OnBeforeUpdate;
        public event EventHandler<RepositoryRecordEventArg<T>> OnAfterUpdate;
        public event EventHandler<RepositoryCancelableEventArg<T>> OnBeforeDelete;
        public event EventHandler<RepositoryRecordEventArg<T>> OnAfterDelete;

        /// <summary>
        /// Starts cancel as false and only copies args.Cancel back when at least one handler is
        /// attached, so with no subscribers the add always proceeds.
        /// </summary>
        protected void RaiseBeforeAdd(T item, UserInfo user, out Boolean cancel) {
            cancel = false;
            var change = this.OnBeforeAdd;
            if (change != null) {
                var args = new RepositoryCancelableEventArg<T>() {
                    Item = item,
                    Cancel = cancel,
                    CurrentUser = user
                };
                // Every subscribed handler gets the same args object, so a later handler can undo
                // an earlier handler's Cancel; the value left after the last handler wins.
                change(this, args);
                cancel = args.Cancel;
            }
        }

        /// <summary>
        /// Handlers run synchronously before the method returns; the returned task is always
        /// already completed with true.
        /// </summary>
        protected Task<bool> RaiseAfterAdd(T item, UserInfo user) {
            var change = this.OnAfterAdd;
            if (change != null) {
                var args = new RepositoryRecordEventArg<T>() {
                    Item = item,
                    CurrentUser = user
                };
                change(this, args);
            }
            return Task.FromResult(true);
        }

        protected void RaiseBeforeUpdate(T item, UserInfo user, out Boolean cancel) {
            cancel = false;
            var change = this.OnBeforeUpdate;
            if (change != null) {
                var args = new RepositoryCancelableEventArg<T>() {
                    Item = item,
                    CurrentUser = user,
                    Cancel = cancel
                };
                change(this, args);
                cancel = args.Cancel;
            }
        }

        protected Task<bool> RaiseAfterUpdate(T item, UserInfo user) {
            var change = this.OnAfterUpdate;
            if (change != null) {
                var args = new RepositoryRecordEventArg<T>() {
                    Item = item,
                    CurrentUser = user
                };
                change(this, args);
            }
            return Task.FromResult(true);
        }

        protected void RaiseBeforeDelete(T item, UserInfo user, out Boolean cancel) {
            cancel = false;
            var change = this.OnBeforeDelete;
            if (change != null) {
                var args = new RepositoryCancelableEventArg<T>() {
                    Item = item,
                    Cancel = cancel,
                    CurrentUser = user
                };
                change(this, args);
                cancel = args.Cancel;
            }
        }

        /// <summary>
        /// Delete events carry no CurrentUser, unlike add and update, because Remove does not pass
        /// one here.
        /// </summary>
        protected Task<bool> RaiseAfterDelete(T item) {
            var change = this.OnAfterDelete;
            if (change != null) {
                var args = new RepositoryRecordEventArg<T>() {
                    Item = item
                };
                change(this, args);
            }
            return Task.FromResult(true);
        }

        #endregion
        #region CRUD
        /// <summary>
        /// Default finds nothing and returns null; derived classes can override it to locate a
        /// record by key or partial LimsKey.
        /// </summary>
        protected virtual T CanYouFindRecord(string key, string partialLimsKey) {
            return null;
        }
        /// <summary>
        /// Every save marks the record with HasPendingUpdate, IsDirty and a fresh UTC stamp before
        /// writing. The action is compared case-insensitively: "DELETE" removes by key, and any
        /// other value upserts.
        /// </summary>
        protected virtual T SaveDirtyRecord(string action, T item) {
            item.HasPendingUpdate = true;
            item.Stamp = this.GetStamp();
            item.IsDirty = true;

            if (action.ToUpper() == "DELETE") {
                var key = item.Key;
                this.DataStorage.Delete(key);
            }
            else
                this.DataStorage.Upsert(item);
            // The caller gets item.CloneAs<T>() rather than the instance that was just written.
            return item.CloneAs<T>();
        }

        /// <summary>
        /// Hook for derived classes, called before the before events on both add and update;
        /// setting cancel stops the save.
        /// </summary>
        protected virtual void BeforeAddOrUpdate(T item, UserInfo user, out Boolean cancel) {
            cancel = false;
        }

        /// <summary>
        /// Hook called after the save; setting canJournalize to false turns off the journal entry
        /// for this save.
        /// </summary>
        protected virtual void AfterAddOrUpdate(T item, UserInfo user, out Boolean canJournalize) {
            canJournalize = true;
        }

        protected virtual void BeforeDelete(T item, out Boolean cancel) {
            cancel = false;
        }

        protected virtual void AfterDelete(T item, out Boolean canJournalize) {
            canJournalize = true;
        }


        /// <summary>
        /// Uses a DefaultNewItem method on T when T declares one and it returns non-null; otherwise
        /// T is created through Activator, which needs a parameterless constructor.
        /// </summary>
        public T GetNewItem() {
            var item = default(T);
            var fn = typeof(T).GetMethod("DefaultNewItem");
            if (fn != null)
                item = (T)fn.Invoke(this, null);
            if (item != null) return item;
            return (T)Activator.CreateInstance(typeof(T));
        }

        /// <summary>
        /// Add path: assign a key, run the hook and then the event, each able to cancel; save; run
        /// the after hook and event; journal. On cancel, request.Item is refreshed with the
        /// key-stamped item and null is returned.
        /// </summary>
        protected virtual T Add(UpsertRequest request) {
            var item = request.Item.ToObject<T>();
            // The key is assigned before the hooks run, so handlers, and a canceled request's
            // returned JSON, already carry the new key.
            AssignNewKey(item);
            var junk = item.KeyEncoded;
            BeforeAddOrUpdate(item, request.User, out var cancel);
            if (cancel) {
                request.Item = JObject.FromObject(item);
                return null;
            }
            RaiseBeforeAdd(item, request.User, out cancel);
            if (cancel) {
                request.Item = JObject.FromObject(item);
                return null;
            }
            var ni = this.SaveDirtyRecord("Update", item);
            AfterAddOrUpdate(ni, request.User, out var canJournalize);
            this.RaiseAfterAdd(ni, request.User);
            // The after hook can only turn journaling off, never on; a request that already has
            // RecordJournal false stays false.
            if (!canJournalize) request.RecordJournal = canJournalize; //set it to whatever checks want

            this.RecordJournal(ni, "Add", request.RecordJournal);
            request.Item = JObject.FromObject(ni);
            return ni;
        }

        /// <summary>
        /// Only records with an empty Key get one. The counter is asked again until the driver
        /// reports a key that is not stored yet, so existing keys are never reused; KeyEncoded is
        /// cleared so it no longer reflects an earlier key.
        /// </summary>
        protected void AssignNewKey(EntityRecord er) {
            if (string.IsNullOrEmpty(er.Key)) {
                var newKey = this.KeyKeeper.GetNextKey(er.Prefix, true);
                //if the record we are adding has a key that another record already has, keep creating keys until we get one that doesn't exist.
                while (this.DataStorage.KeyExist(newKey)) {
                    newKey = this.KeyKeeper.GetNextKey(er.Prefix, true);
                }
                er.Key = newKey;
                er.KeyEncoded = string.Empty;
            }
        }

        /// <summary>
        /// Returns null when the key is not found, and the unchanged record when the hook or an
        /// event cancels. Otherwise it deletes, runs the after steps, journals a Delete and returns
        /// the deleted record.
        /// </summary>
        public virtual T Remove(string key) {
            var item = this.Find(key);
            if (item is null) return null;

            BeforeDelete(item, out var cancel);
            if (cancel) return item;
            this.RaiseBeforeDelete(item, SessionManager.CurrentUser, out cancel);
            if (cancel) return item;
            var ni = this.SaveDirtyRecord("Delete", item);
            AfterDelete(ni, out var canJournalize);
            this.RaiseAfterDelete(ni);
            this.RecordJournal(ni, "Delete", canJournalize);

            return ni;
        }
        /// <summary>
        /// A record with no Key is sent to Add, so this method is safe to call for new items.
        /// Otherwise it follows the same hook, event, save and journal order as Add.
        /// </summary>
        protected virtual T Update(UpsertRequest request) {
            var item = request.Item.ToObject<T>();
            if (string.IsNullOrEmpty(item.Key)) {
                return this.Add(request);
            }

            BeforeAddOrUpdate(item, request.User, out var cancel);
            if (cancel) {
                request.Item = JObject.FromObject(item);
                return null;
            }
            this.RaiseBeforeUpdate(item, request.User, out cancel);
            if (cancel) {
                request.Item = JObject.FromObject(item);
                return null;
            }
            UpdateInfo dirtyCheck;

            // Compares the stored copy with the incoming item; its CanJournal value can turn
            // journaling off, but only when the request had it on.
            dirtyCheck = UpdateInfo.Fill(this.Find(item.Key), item);
            if (request.RecordJournal) request.RecordJournal = dirtyCheck.CanJournal;

            var ni = this.SaveDirtyRecord("Update", item);
            AfterAddOrUpdate(ni, request.User, out var canJournalize);
            this.RaiseAfterUpdate(ni, request.User);
            if (!canJournalize) request.RecordJournal = canJournalize; //set it to whatever checks want

            this.RecordJournal(ni, "Update", request.RecordJournal);
            request.Item = JObject.FromObject(ni);
            return ni;
        }

        /// <summary>
        /// Builds a SyncIndex for the saved record and hands it to the Journalizer together with
        /// the canJournalize flag. Action names are matched case-insensitively.
        /// </summary>
        internal virtual void RecordJournal(T dbItem, string action, bool canJournalize) {
            var syncPriority = PriorityOfSync;
            // With a PriorityOfSync of 10, an Add gets priority 10, an Update 11 and a Delete 12;
            // any other action keeps the base value.
            if (action.ToLower() == "update") syncPriority += 1;
            if (action.ToLower() == "delete") syncPriority += 2;
            var journal = new SyncIndex {
                ALDANIXEntityName = EntityName,
                Stamp = DateTime.Now.ToUniversalTime(),
                CrudAction = action,
                Priority = syncPriority,
                Keys = dbItem.KeysAsDictionary,
                SyncFrom = "ALDANIX"
            };
            // The record's own key is stored under the "ALDANIX" source, matching the SyncFrom
            // value above.
            journal.SetKey("ALDANIX", dbItem.Key);
            this.Journal.Add(journal, canJournalize);
        }
        /// <summary>
        /// Each item goes through AddOrUpdate one by one with journaling on, so each one gets its
        /// own hooks, events and journal entry.
        /// </summary>
        protected virtual void Update(List<T> items) {
            foreach (var item in items) {
                var r = new UpsertRequest {
                    Item = JObject.FromObject(item),
                    RecordJournal = true
                };
                this.AddOrUpdate(r);
            }
        }

        /// <summary>
        /// Returns every match, because the limit passed to the driver is Int32.MaxValue.
        /// </summary>
        public virtual IEnumerable<T> Fetch(System.Linq.Expressions.Expression<Func<T, bool>> predicate) {
            return this.DataStorage.Find(predicate, 0, Int32.MaxValue);
        }
        public virtual T FetchFirst(System.Linq.Expressions.Expression<Func<T, bool>> predicate) {
            return this.DataStorage.FirstOrDefault(predicate);
        }

        public virtual IEnumerable<T> GetAll() {
            return this.DataStorage.GetAll();
        }

        /// <summary>
        /// A null or empty key returns null without calling storage.
        /// </summary>
        public virtual T Find(string key) {
            if (string.IsNullOrEmpty(key)) return null;
            return this.DataStorage.Get(key);
        }
        /// <summary>
        /// Either argument null or empty returns null; otherwise the driver looks up the key stored
        /// for that client name.
        /// </summary>
        public virtual T FindByClientKey(string clientName, string key) {
            if(string.IsNullOrEmpty(clientName))
                return null;
            if (string.IsNullOrEmpty(key)) return null;
            return this.DataStorage.GetByClientKey(clientName, key);
        }
        /// <summary>
        /// Matches LimsKey with the Is operator on a lowercased, angle-bracketed value: "Abc"
        /// becomes "&lt;abc&gt;", while "&lt;Abc&gt;" is only lowercased.
        /// </summary>
        public virtual T FindByClientKey(string fullLimsKey) {
            if (string.IsNullOrEmpty(fullLimsKey)) {
                return null;
            }
            var key = fullLimsKey.ToLower();
            if (!fullLimsKey.StartsWith("<")) {
                key = $"<{fullLimsKey}>".ToLower();
            }
            var filter = new FieldFilterInfo() {
                FieldName = "LimsKey",
                Operator = (int)FilterOperators.Is,
                Values = new List<object>() { key }
            };

            return this.DataStorage.FirstOrDefault(new List<FieldFilterInfo>() { filter });
        }

        /// <summary>
        /// Wraps the item in a request; RecordJournal keeps whatever default UpsertRequest gives
        /// it.
        /// </summary>
        public virtual T AddOrUpdate(T item) {
            var r = new UpsertRequest {
                Item = JObject.FromObject(item),
            };
            return this.AddOrUpdate(r);
        }

        public virtual T AddOrUpdate(T item, bool canJournalize) {
            var r = new UpsertRequest {
                Item = JObject.FromObject(item),
                RecordJournal = canJournalize
            };
            return this.AddOrUpdate(r);
        }
        /// <summary>
        /// Decides between add and update by FindRecord, which uses Key first and then LimsKey. The
        /// result is rebuilt from request.Item, which Add and Update replace with the saved record,
        /// or with the unsaved item when they cancel.
        /// </summary>
        public virtual T AddOrUpdate(UpsertRequest request) {
            var item = request.Item.ToObject<T>();
            var itemFromDb = FindRecord(item);
            if (itemFromDb is null) {
                this.Add(request);
            }
            else {
                // A match found by LimsKey takes the stored Key and Id, so the update writes over
                // the existing record instead of creating a second one.
                item.Key = itemFromDb.Key;
                item.KeyEncoded = string.Empty;
                item.Id = itemFromDb.Id;

                var junk = item.KeyEncoded;
                request.Item = JObject.FromObject(item);
                this.Update(request);
            }
            return request.Item.ToObject<T>();
        }
        /// <summary>
        /// Runs StoreData on a background task and returns at once; the default StoreData does
        /// nothing.
        /// </summary>
        public virtual void Dump() {
            Task.Run(() => this.StoreData());
        }
        
        protected virtual void StoreData() {
        }

        /// <summary>
        /// Returns null when both Key and LimsKey are empty. A non-empty Key is the only thing
        /// used, even if that lookup finds nothing; LimsKey is tried only when Key is empty.
        /// </summary>
        public virtual T FindRecord(T item) {
            if (String.IsNullOrEmpty(item.Key) && String.IsNullOrEmpty(item.LimsKey))
                return null;
            if (!String.IsNullOrEmpty(item.Key)) {
                return this.Find(item.Key);
            }

            if (!String.IsNullOrEmpty(item.LimsKey)) {
                var lKey = item.LimsKey.ToLower();
                T thing;
                // A substring match against the lowercased LimsKey, so a stored LimsKey with
                // upper-case letters will not match, and the first record that contains the value
                // is returned.
                thing = this.FetchFirst(t => t.LimsKey.Contains(lKey));
                if (thing != null)
                    return thing;
            }

            return null;

        }
        /// <summary>
        /// Saves the stored record again through Update with journaling on, which refreshes its
        /// stamp and dirty flags; null when the key is not found.
        /// </summary>
        public virtual T GetUpdated(string key) {
            var item = this.Find(key);
            if (item == null)
                return null;
            var r = new UpsertRequest {
                Item = JObject.FromObject(item),
                RecordJournal = true
            };
            return this.Update(r);
        }

        #endregion
        #region More Data Methods

        public virtual Type GetRecordType() {
            return typeof(T);
        }
        /// <summary>
        /// Filters are applied by the driver first; a linqClause is then run in memory as a Dynamic
        /// LINQ Where over those results.
        /// </summary>
        public virtual IEnumerable<T> Lookup(List<FieldFilterInfo> filters, string linqClause = null) {

            var return_results = this.DataStorage.QueryData(filters);
            var count = this.DataStorage.Count(filters);

            if (String.IsNullOrEmpty(linqClause)) {
                return return_results;
            }
            // linq clause is for meta data functions!
            var parms = this.Entities.GetParameters(linqClause, SessionManager.CurrentUser);
            var args = new List<Object>();
            foreach (var p in parms) {
                // Each parameter name in the clause becomes a numbered placeholder and its value
                // is passed as a string. For example, a clause "Owner == P" with parameter P set
                // to V becomes "Owner == @0" with args ["V"].
                linqClause = linqClause.Replace(p.Key, $"@{args.Count}");
                args.Add(Convert.ToString(p.Value));
            }
            return return_results.AsQueryable().Where(linqClause, args.ToArray());

        }

        /// <summary>
        /// A null or empty filter list counts every record, because both cases call the driver with
        /// null.
        /// </summary>
        public virtual int LookupCount(List<FieldFilterInfo>? filters) {
            if (filters?.Count > 0)
                return this.DataStorage.Count(filters);
            return this.DataStorage.Count((List<FieldFilterInfo>?)null);
        }
        /// <summary>
        /// Stamps are always in UTC, the same as the journal timestamps.
        /// </summary>
        public DateTime GetStamp() {
            return DateTime.Now.ToUniversalTime();
        }

        #region repository

        object IRepository.GetNewRecord() => GetNewRecord();

        /// <summary>
        /// Same rule as GetNewItem, but the fallback looks up the parameterless constructor
        /// directly, so T must declare one for this path to work.
        /// </summary>
        public T GetNewRecord() {
            var item = default(T);
            var fn = typeof(T).GetMethod("DefaultNewItem");
            if (fn != null)
                item = (T)fn.Invoke(this, null);
            if (item != null) return item;
            return (T)typeof(T).GetConstructor(new Type[0]).Invoke(new object[0]);
        }

        /// <summary>
        /// Merges a record sent by another system. A record that carries its own key is updated; a
        /// record matched by the sender's client key gets that key and is updated; anything else is
        /// added. Only adds are journaled.
        /// </summary>
        public string SyncFromClient(SyncRecord info) {
            var key = info.EntityObject?["key"]?.Value<string>();
            bool hasKey = !String.IsNullOrEmpty(key);
            // The client key is read from the record under the sender's name, so the same record
            // from two senders can match two different stored records.
            var match = this.FindByClientKey(info.SyncFrom, info.GetKey(info.SyncFrom));
            var hasClientKey = match != null;
            var item = info.EntityObject.ToObject<T>();
            var r = new UpsertRequest {
                Item = info.EntityObject,
                RecordJournal = false
            };
            if (hasKey) {
                item = this.Update(r);
            }
            else if (hasClientKey) {
                // This works because r.Item refers to the same JObject as info.EntityObject, so
                // Update sees the key written here.
                info.EntityObject["key"] = match.Key;
                item = this.Update(r);
            }
            else {
                r.RecordJournal = true;
                item = this.Add(r);
            }
            // An empty string tells the caller that a hook or event canceled the save.
            if (item == null)
                return "";
            return item.Key;
        }

        IEnumerable<EntityRecord> IRepository.GetAll() {
            return this.GetAll().Cast<EntityRecord>();
        }

        EntityRecord IRepository.Find(string key) {
            var item = this.Find(key);
            if (item == null)
                return null;
            return item;
        }

        object IRepository.Remove(string key) => this.Remove(key);

        EntityRecord IRepository.FindByClientKey(string clientName, string key) {
            var item = this.FindByClientKey(clientName, key);
            if (item == null) return null;
            return item;
        }

        EntityRecord IRepository.FindByClientKey(string fulllLimsKey) {
            var item = this.FindByClientKey(fulllLimsKey);
            if (item == null) return null;
            return item;
        }
        object IRepository.AddOrUpdate(UpsertRequest request) => this.AddOrUpdate(request);

        /// <summary>
        /// Any argument that is not a T makes the cast throw instead of returning null.
        /// </summary>
        public object FindRecord(object item) => FindRecord((T)item);

        object IRepository.GetUpdated(string key) => this.GetUpdated(key);

        IEnumerable<EntityRecord> IRepository.Fetch(string fieldName, object value) => Fetch(fieldName, value);
        /// <summary>
        /// A List&lt;string&gt; value matches any of its entries; any other value is matched on its
        /// ToString form.
        /// </summary>
        public IEnumerable<T> Fetch(string fieldName, object value) {
            var filter = new FieldFilterInfo() {
                FieldName = fieldName,
                Operator = (int)FilterOperators.Is
            };
            if (value is List<string>) {
                filter.Values.AddRange(value as List<string>);
            }
            else {
                filter.Values.Add(value.ToString());
            }
            return this.Lookup(new List<FieldFilterInfo>() { filter });
        }
        /// <summary>
        /// Same filter as Fetch, but returns only the first match straight from the driver, with no
        /// Dynamic LINQ step.
        /// </summary>
        public T FetchFirst(string fieldName, object value) {
            var filter = new FieldFilterInfo() {
                FieldName = fieldName,
                Operator = (int)FilterOperators.Is
            };
            if (value is List<string>) {
                filter.Values.AddRange(value as List<string>);
            }
            else {
                filter.Values.Add(value.ToString());
            }
            return this.DataStorage.FirstOrDefault(new List<FieldFilterInfo>() { filter });
        }

        IEnumerable<EntityRecord> IRepository.Lookup(List<FieldFilterInfo> filters) => this.Lookup(filters);

        object IRepository.FetchFirst(string fieldName, object value) => FetchFirst(fieldName, value);

        /// <summary>
        /// Builds the filter list from the request, the grid filter and any details filters, adds
        /// an OR chain for a global search, runs Lookup, then orders, projects, runs after-lookup
        /// events, optionally flattens a child collection, and pages the result.
        /// </summary>
        public DataResults Get(DataRequest request, DataRequestFilter filter) {
            var newFilter = new List<FieldFilterInfo>();
            if (request.Filters.Any())
                newFilter.AddRange(request.Filters);
            if (filter.Filters.Any())
                newFilter.AddRange(filter.Filters);
            if (filter.DetailsFilter is not null) {
                if (filter.DetailsFilter.Filters.Any()) {
                    var detailsDataRequest = this.DataRequests.GetRequest(filter.DetailsFilter.DataRequestKey);
                    // Details fields are addressed through the details request's MapToProp path;
                    // for example, MapToProp "Samples" and field "Status" give "Samples.Status".
                    newFilter.AddRange(filter.DetailsFilter.Filters.Select(f => new FieldFilterInfo() {
                        FieldName = detailsDataRequest.MapToProp + "." + f.FieldName,
                        ColumnDisplayType = f.ColumnDisplayType,
                        Operator = f.Operator,
                        Values = f.Values,
                    }));
                }
            }
            var orderByClause = this.CreateOrderBy(request, filter);
            var actualReturnFields = CorrectedDataRequest.RefactorList(request.Columns);
            IEnumerable<T> repoResult;

            // The search uses the request's columns, or, when a grid view is given and found, only
            // the grid view columns that are also requested, matched case-insensitively and kept
            // in the grid view's order.
            if (!String.IsNullOrEmpty(filter.GlobalSearchValue)) {
                var columns = new List<string>(request.Columns);
                if (!String.IsNullOrEmpty(filter.GridViewKey)) {
                    var gridView = GridViewRepo.GetGridView(filter.GridViewKey);
                    if (gridView is not null) {
                        columns.Clear();
                        foreach (var column in gridView.Columns) {
                            if (request.Columns.Any(c => c.ToLower() == column.FieldName.ToLower()))
                                columns.Add(column.FieldName);
                        }
                    }
                }
                // The first column carries the search filter itself, so the column list must not
                // be empty here, or First() throws.
                var searchFilter = new FieldFilterInfo() {
                    FieldName = columns.First(),
                    Operator = (int)FilterOperator.Contains,
                    Values = new() { filter.GlobalSearchValue }
                };
                if (filter.DetailsFilter is not null) {
                    var detailsDataRequest = this.DataRequests.GetRequest(filter.DetailsFilter.DataRequestKey);
                    if (!String.IsNullOrEmpty(detailsDataRequest.MapToProp))
                        columns.AddRange(detailsDataRequest.MapToPropFields.Select(f => detailsDataRequest.MapToProp + "." + f));
                    else
                        columns.AddRange(detailsDataRequest.Columns);
                    //could cause trouble if details contains same fields as master
                    //- wasn't accounted for before so leaving it this way for legacy reasons.
                }
                // The rest of the columns, including any details columns added above, are chained
                // one after another through OrFilter. For example, columns A, B and C give A, then
                // B, then C, which CreateQuery joins as "(A OR B OR C)".
                var orfilter = searchFilter;
                foreach (var col in columns.Skip(1)) {
                    orfilter.OrFilter = new FieldFilterInfo() {
                        FieldName = col,
                        Operator = (int)FilterOperator.Contains,
                        Values = new() { filter.GlobalSearchValue }
                    };
                    orfilter = orfilter.OrFilter;
                }
                newFilter.Add(searchFilter);
            }

            repoResult = this.Lookup(newFilter, request.LinqClause);

            //if IsOnExport we need to add the MapToProp column if there is nested grid or it won't be in the query.
            if (filter.IsOnExport && filter.DetailsFilter is not null) {
                // On export with a details grid, the MapToProp property is added to the projection
                // unless it was already requested, so the nested data is included in the output.
                var detailsDataRequest = this.DataRequests.GetRequest(filter.DetailsFilter.DataRequestKey);
                if (!String.IsNullOrEmpty(detailsDataRequest.MapToProp)) {
                    //only add the MapToProp column if it's not already in the column list
                    if (!request.Columns.Contains(detailsDataRequest.MapToProp))
                        actualReturnFields += "," + detailsDataRequest.MapToProp;
                }
            }
            //the linq-based select statement should use a return type of T ('this repository's type')
            List<dynamic> orderedData;
            // With no return fields, whole records are returned; otherwise Dynamic LINQ builds a
            // new object holding only the listed fields. Ordering is applied before projection, so
            // it can use fields that are not returned.
            if (string.IsNullOrEmpty(actualReturnFields)) {
                // it seems we are returning everything so build the dynamic list properly
                if (string.IsNullOrEmpty(orderByClause)) {
                    orderedData = repoResult.ToDynamicList();
                }
                else {
                    orderedData = repoResult.AsQueryable().OrderBy(orderByClause).ToDynamicList();
                }
            }
            else {
                if (string.IsNullOrEmpty(orderByClause))
                    orderedData = repoResult.AsQueryable().Select("New(" + actualReturnFields + ")").ToDynamicList();
                else
                    orderedData = repoResult.AsQueryable().OrderBy(orderByClause).Select("New(" + actualReturnFields + ")").ToDynamicList();
            }
            // PageNumber is one-based; for example, page 3 with 25 per page gives skip 50 and take
            // 25.
            var skip = (filter.PageNumber - 1) * filter.NumberPerPage;
            var take = filter.NumberPerPage;

            //here we look for any after events this repo supports which can do a final filter/change on the results.
            List<dynamic> finalData = Entities.CheckForAfterEvents(request.AfterLookup, orderedData, SessionManager.CurrentUser).ToList();

            // Counted after the after-lookup events, so records that those events remove are not
            // included in TotalItems.
            var totalCount = finalData.Count;

            //since this last thing can mess up the page and return counts, these are done here.
            if (!String.IsNullOrEmpty(request.MapToProp)) {
                // Replaces each row with the items of its MapToProp collection, so the result
                // becomes a flat list of child records.
                List<dynamic> singleColumnData = new();
                foreach (var dr in finalData) {
                    var e = dr.GetType();
                    PropertyInfo prop = e.GetProperty(request.MapToProp);

                    dynamic val = prop.GetValue(dr);
                    singleColumnData.AddRange(val);
                }
                finalData = singleColumnData;

                // Filters aimed at the child path are applied again to the flattened items using
                // only the last name segment, and the clause is built against the first child's
                // runtime type.
                if (singleColumnData.Any()) {
                    List<FieldFilterInfo> newFilters = new List<FieldFilterInfo>();
                    foreach (var f in newFilter) {
                        if (f.FieldName.StartsWith(request.MapToProp + ".")) {
                            newFilters.Add(new FieldFilterInfo() {
                                FieldName = f.FieldName.Split('.').Last(),
                                ColumnDisplayType = f.ColumnDisplayType,
                                Operator = f.Operator,
                                Values = f.Values
                            });
                        }
                    }
                    string whereClause = this.CreateQuery(newFilters, singleColumnData.First().GetType());
                    if (!String.IsNullOrEmpty(whereClause)) {
                        // An empty clause leaves the flattened list as it is; otherwise the rows
                        // are turned into anonymous objects so Dynamic LINQ can filter them.
                        finalData = singleColumnData.ToAnonymousList().AsQueryable().Where(whereClause).ToDynamicList();
                    }
                    else
                        finalData = singleColumnData;
                }
                totalCount = finalData.Count;
            }

            DataResults results = new DataResults();
            results.TotalItems = totalCount;
            // Page 1 takes from the start and page 0 returns every row; any other page number uses
            // the skip and take computed above.
            if (filter.PageNumber == 1) {
                results.Data = finalData.Take(take).ToList();
            }
            else if (filter.PageNumber == 0) {
                results.Data = finalData.ToList();
            }
            else {
                results.Data = finalData.Skip(skip).Take(take).ToList();
            }
            return results;
        }

        /// <summary>
        /// Turns each filter into a where clause and joins the clauses with " and ". A filter with
        /// an OrFilter chain becomes one parenthesized OR group; for example, filters A and B,
        /// where B chains to C, give "A and (B OR C)". An empty list gives an empty string.
        /// </summary>
        private String CreateQuery(List<FieldFilterInfo> filters, Type? recordType = null) {
            var whereClauses = new List<string>();
            foreach (var filter in filters) {
                var result = filter.ConvertToWhereClause(recordType ?? this.GetRecordType());
                if (filter.OrFilter is not null) {
                    List<String> ored = new List<String>();
                    if (!String.IsNullOrEmpty(result))
                        ored.Add(result);
                    // The walk starts at the filter itself, so its own clause is built a second
                    // time, against this repository's type; the Contains check drops any duplicate
                    // text.
                    FieldFilterInfo of = filter;
                    while (true) {
                        var orResult = of.ConvertToWhereClause(this.GetRecordType());
                        if (!String.IsNullOrEmpty(orResult))
                            if(!ored.Contains(orResult))
                                ored.Add(orResult);
                        if (of.OrFilter is null)
                            break;
                        of = of.OrFilter;
                    }
                    whereClauses.Add("(" + String.Join(" OR ", ored) + ")");
                }
                else
                    whereClauses.Add(result);
            }
            if (whereClauses.Count == 1)
                return whereClauses[0];
            return String.Join(" and ", whereClauses.ToArray());
        }

        /// <summary>
        /// Returns the data unchanged for a blank search value. Otherwise it keeps each object that
        /// has at least one readable, non-null property whose text contains the value, ignoring
        /// case, or whose skipOnProp value is in skipKeys.
        /// </summary>
        private async Task<IEnumerable<dynamic>> DoGlobalSearch(string globalSearchValue, IEnumerable<dynamic> data
                , IEnumerable<dynamic> skipKeys = null, string skipOnProp = null
           ) {

            if (string.IsNullOrEmpty(globalSearchValue?.Trim())) {
                return data;
            }
            //this method searches through each record using reflection to see if any value of the prop matches search value, quite inefficient but will produce results from nested grids as the result of the query.
            var method = new Func<string, IEnumerable<dynamic>, IEnumerable<dynamic>>(
                (string searchValue, IEnumerable<dynamic> dataToSearch) => {
                List<dynamic> matches = new List<dynamic>();
                foreach (var obj in dataToSearch) {
                    //skip is-null check here, trying to save time, need it to go fast and it means null cannot be queried by global search
                    foreach (PropertyInfo propInfo in obj.GetType().GetProperties()) {
                        // Indexer properties are skipped, since GetValue would need index
                        // arguments.
                        if (propInfo.GetIndexParameters().Length == 0) {
                            dynamic? propVal = propInfo.GetValue(obj);
                            if (propInfo.CanRead && propVal != null) {
                                // A hit on the skip property keeps the object, and break stops
                                // checking its other properties, so each object is added at most
                                // once.
                                if (skipKeys != null && skipOnProp != null && propInfo.Name == skipOnProp && skipKeys.Contains((object)propVal)) {
                                    matches.Add(obj);
                                    break;
                                }

                                if (propVal.ToString().ToLower().Contains(searchValue.ToLower())) {
                                    matches.Add(obj);
                                    break;
                                }
                            }
                        }
                    }
                }
                return matches;
            });
            // The scan runs on the calling thread; the result is only wrapped in a completed task.
            return await Task.FromResult(method(globalSearchValue, data));
        }

        /// <summary>
        /// Grid ordering takes precedence: request.Orderings is used only when the filter has no
        /// ordering terms. Terms that fail IsOrderingTerm are dropped, and the rest are joined with
        /// ", ".
        /// </summary>
        private string CreateOrderBy(DataRequest request, DataRequestFilter filter) {
            var orderByClauses = new List<string>();
            if (filter.Ordering.Any()) {

                foreach (var item in filter.Ordering) {
                    string f = item.FieldName;
                    if (!IsOrderingTerm(f, item.Direction))
                        continue;
                    // The first letter is made upper case to match the record's property names;
                    // for example, "name" with "desc" becomes "Name DESC".
                    if (!char.IsUpper(item.FieldName[0])) {
                        f = item.FieldName[0].ToString().ToUpper() + item.FieldName.Substring(1);
                    }

                    // Fields whose name contains dateofbirth are sorted through
                    // Convert.ToDateTime, so they sort as dates rather than as text.
                    if (f.ToLower().Contains("dateofbirth")) {
                        f = "Convert.ToDateTime(" + f + ")";
                    }


                    string str = f + " " + item.Direction.ToUpper();
                    orderByClauses.Add(str);
                }
            }
            else if (request.Orderings.Any()) {
                foreach (var item in request.Orderings) {
                    string f = item.FieldName;
                    if (!IsOrderingTerm(f, item.Direction))
                        continue;
                    if (!char.IsUpper(item.FieldName[0])) {
                        f = item.FieldName[0].ToString().ToUpper() + item.FieldName.Substring(1);
                    }

                    if (f.ToLower().Contains("dateofbirth")) {
                        f = "Convert.ToDateTime(" + f + ")";
                    }


                    string str = f + " " + item.Direction.ToUpper();
                    orderByClauses.Add(str);
                }
            }

            if (orderByClauses.Count > 0)
                return string.Join(", ", orderByClauses.ToArray());
            return string.Empty;
        }

        /// <summary>
        /// Only dotted identifiers such as "Patient.Name" and an empty, ASC, DESC, ASCENDING or
        /// DESCENDING direction pass, ignoring case and surrounding spaces, so nothing else reaches
        /// the Dynamic LINQ OrderBy text.
        /// </summary>
        private static bool IsOrderingTerm(string field, string direction) {
            if (string.IsNullOrEmpty(field) || !Regex.IsMatch(field, @"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)*$"))
                return false;
            var d = (direction ?? string.Empty).Trim().ToUpper();
            return d == "" || d == "ASC" || d == "DESC" || d == "ASCENDING" || d == "DESCENDING";
        }

        #endregion
        #region Notifications

        /// <summary>
        /// The default returns an empty list; derived classes override it to publish their
        /// notification events.
        /// </summary>
        public virtual IEnumerable<NotificationEventInfo> GetEvents() {
            return new List<NotificationEventInfo>() { };
        }

        #endregion

        /// <summary>
        /// Updates are sent to a file with upsert as the extension. This gives the repo a chance to process those updates before starting normal updates.
        /// </summary>
        private void CheckForUpdates() {
            // The pending file sits next to the storage file, with the same name and a .Upsert
            // extension.
            var file = Path.ChangeExtension(this.DataStorage.StorageFilePath, ".Upsert");
            if (!File.Exists(file)) {
                return;
            }

            var pendingFile = Path.ChangeExtension(file, ".PendingUpsert");
            if (File.Exists(pendingFile))
                File.Delete(pendingFile);
            // The file is renamed before processing, and any stale pending file is removed first,
            // so a new .Upsert file can arrive while this one is merged.
            File.Move(file, pendingFile);
            // Settings are copied through a JSON round trip, so clearing the key fields below does
            // not change the live settings.
            var newSettings = JObject.FromObject(this.Settings).ToObject<CoreSettings>();
            newSettings.EncKey = ""; //defaults to core settings
            newSettings.IV = ""; //defaults to core settings

            var driver = new LiteDbDriver<T>(this.EntityName, newSettings, pendingFile);
            var allData = driver.GetAll();
            foreach (var rec in allData) {
                rec.Id = Guid.Empty; //This all needs to be done because an update matches by Id from this db
                var r = new UpsertRequest {
                    Item = JObject.FromObject(rec)
                };
                this.AddOrUpdate(r);
            }

            // The pending file is deleted only after every record has been merged and the driver
            // is closed; if a step throws, the file is left in place.
            driver.CloseDB();
            File.Delete(pendingFile);
        }

        /// <summary>
        /// Adds are sent to a file with add as the extension. This gives the repo a chance to process those updates before starting normal updates.
        /// </summary>
        private void CheckForAdds() {
            // Same flow as CheckForUpdates, using a .Add file and a .PendingAdd working file.
            var file = Path.ChangeExtension(this.DataStorage.StorageFilePath, ".Add");
            if (!File.Exists(file)) {
                return;
            }

            var pendingFile = Path.ChangeExtension(file, ".PendingAdd");
            if (File.Exists(pendingFile))
                File.Delete(pendingFile);
            File.Move(file, pendingFile);
            var newSettings = JObject.FromObject(this.Settings).ToObject<CoreSettings>();
            newSettings.EncKey = ""; //defaults to core settings
            newSettings.IV = ""; //defaults to core settings

            var driver = new LiteDbDriver<T>(this.EntityName, newSettings, pendingFile);
            var allData = driver.GetAll();
            foreach (var rec in allData) {
                rec.Id = Guid.Empty; //This all needs to be done because an update matches by Id from this db
                // The key is cleared as well, so each record is matched only by LimsKey, or added
                // with a newly assigned key.
                rec.Key = string.Empty;
                var r = new UpsertRequest {
                    Item = JObject.FromObject(rec)
                };
                this.AddOrUpdate(r);
            }

            driver.CloseDB();
            File.Delete(pendingFile);
        }

        /// <summary>
        /// 'Converts' calls to Where into calls to Fetch.
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public IEnumerable<T> Where(System.Linq.Expressions.Expression<Func<T, bool>> predicate) {
            // Matches the whole result through Fetch with no limit; it does not build a deferred
            // query.
            return this.Fetch(predicate);
        }

        public void DoCoreVersionDataUpdates() {
        }

        private void CleanOutFiles() {
            // Deletes every file ending in .Completed directly in the storage folder; subfolders
            // are not searched.
            string[] operations = Directory.GetFiles(this.StoragePath, "*.Completed");
            foreach (var op in operations) {
                File.Delete(op);
            }
        }
        /// <summary>
        /// Read from the driver, so it is only available after Setup.
        /// </summary>
        public string StoragePath {
            get {
                return this.DataStorage.StorageLocation;
            }
        }
        private bool _isDumping { get; set; }
        /// <summary>
        /// Holding the timer in a field keeps it referenced; a System.Threading.Timer with no
        /// reference can be garbage-collected and stop firing.
        /// </summary>
        private Timer _timer;

        protected virtual void SixHourTimerElapsed(object state) {
            //should be implemented in derived classes or we should force this not to be virtual
        }

        /// <summary>
        /// The first callback fires six hours after setup, and after that every six hours; the
        /// callback runs on a thread-pool thread.
        /// </summary>
        private void SetupTimer() {
            Timer myTimer = new Timer(SixHourTimerElapsed);
            DateTime now = DateTime.Now;
            DateTime targetTime = DateTime.Now.AddHours(6);

            if (now > targetTime) {
                targetTime = targetTime.AddDays(1);
            }

            TimeSpan duration = targetTime - now;

            // The first argument is the delay before the first run, and the second is the interval
            // between later runs.
            myTimer.Change(duration, TimeSpan.FromHours(6));
            _timer = myTimer;
        }

        /// <summary>
        /// The action runs on a thread-pool continuation after the delay; nothing awaits it or
        /// observes its exceptions.
        /// </summary>
        public void ScheduleAction(Action action, DateTime executionTime) {
            // The delay is measured from the local time now and cut down to whole milliseconds as
            // an int.
            var durationInMilliseconds = (int)executionTime.Subtract(DateTime.Now).TotalMilliseconds;
            var task = Task.Delay(durationInMilliseconds);
            task.ContinueWith(_ => action());
        }

        #region Maintenance

        /// <summary>
        /// The storage refresh runs synchronously, and InitializeData then runs again on the
        /// refreshed data; the returned task is already completed.
        /// </summary>
        public Task RefreshDatabase(DateTime startCreationDate) {
            this.DataStorage.RefreshDatabase(startCreationDate);
            this.InitializeData();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The rebuild runs synchronously on the calling thread before the completed task is
        /// returned.
        /// </summary>
        public Task RebuildRepo(ILogger log) {
            this.DataStorage.RebuildDataFile(log);
            return Task.CompletedTask;
        }
        #endregion
    }
    #endregion
}
