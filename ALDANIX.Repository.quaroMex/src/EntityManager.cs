/*
 * Routes reads, writes, lookups, syncs and dumps to a repository picked by entity name, and adds
 * the signed-in user's context on the way. GetRepository maps the name to a type name through
 * RepositoryListing and resolves that type from the service provider, so each call fetches its
 * repository again rather than holding it. Filters and Dynamic LINQ clauses may name parameters
 * with a leading "@", which SetFilterValues and GetParameterValues replace with the matching
 * UserInfo property values before the repository sees them. Lookup results can then pass through
 * chained after-lookup commands, which repository methods found by reflection carry out on the
 * shared request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ALDANIX.Business;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Helpers;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Journals;
using ALDANIX.Business.Notifications;
using ALDANIX.Business.Request;
using ALDANIX.Business.Responses;
using ALDANIX.Business.Settings;
using ALDANIX.Repository.quaroMex.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

using System.Linq.Dynamic.Core;

namespace ALDANIX.Repository.quaroMex
{
    public class EntityManager : IEntityManager
    {
        /// <summary>
        /// The stamp file sits in the application base directory; its path is rebuilt on each
        /// access.
        /// </summary>
        private string StampPath { get { return Path.Combine(System.AppContext.BaseDirectory, "CoreServerUpdate.Stamp"); } }
        private CoreSettings AldanixSettings { get; }
        private IServiceProvider Services { get; }
        private Journalizer Journal { get; }
        /// <summary>
        /// Resolved from the service provider on every access, so no instance is cached by this
        /// class.
        /// </summary>
        private RepositoryListing RepoTypes { get { return Services.GetRequiredService<RepositoryListing>(); } }
        private DataRequestRepository DataRequests { get { return Services.GetRequiredService<DataRequestRepository>(); } }
        private GridViewRepository GridViewRepo { get { return Services.GetRequiredService<GridViewRepository>(); } }

        private ILogger Logger { get { return Services.GetRequiredService<ILogger>(); } }

        public string UserLocalTime { get; }

        public string UserLocalTimeZone { get; }

        /// <summary>
        /// Tells you who's logged in.
        /// </summary>
        public UserInfo CurrentUser { get; }

        /// <summary>
        /// User, local time and time zone are copied from SessionManager once, here, so this
        /// instance keeps the session that was current when it was built.
        /// </summary>
        public EntityManager(CoreSettings settings, IServiceProvider services)
        {
            AldanixSettings = settings;
            Services = services;
            // CurrentUser is what SetFilterValues, GetParameterValue and SetRecordCreatedBy read,
            // so a null session user leaves "@" parameters and created-by fields without user
            // values.
            CurrentUser = SessionManager.CurrentUser;
            UserLocalTime = SessionManager.CurrentSession?.UserLocalTime;
            UserLocalTimeZone = SessionManager.CurrentSession?.UserLocalTimeZone;
            Journal = Services.GetRequiredService<Journalizer>();

        }

        /// <summary>
        /// Hands the record straight to the repository's UpdateDirect and returns the same object;
        /// an unknown entity gives null.
        /// </summary>
        public object UpdateDirect (string entityName, object record)
        {
            IRepository repo = GetRepository(entityName);
            if (repo == null)
            {
                return null;
            }

            repo.UpdateDirect (record);
            return record;
        }

        /// <summary>
        /// Two passes: every repository not yet ready or started gets Setup first, and only
        /// afterwards does any repository get Startup, so each Startup runs after all Setup calls.
        /// </summary>
        public void StartRepositories()
        {
            var keys = RepoTypes.RepoTypes.Keys;
            foreach (string key in keys)
            {
                var repo = GetRepository(key);
                if (repo.IsReady) { continue; }
                if (!repo.HasStarted)
                    repo.Setup(key, Services);
            }
            foreach (string key in keys)
            {
                var repo = GetRepository(key);
                if (repo.IsReady) { continue; }
                if (!repo.HasStarted)
                    repo.Startup();
            }

            Logger.LogMessage("Repostiories Loaded!");
        }

        /// <summary>
        /// Get a list of Repository Types.
        /// </summary>
        public RepositoryListing GetRepoTypes()
        {
            // The listing is resolved from the service provider, so callers get the registered
            // instance.
            return RepoTypes;
        }

        /// <summary>
        /// Syncing, added to support listener sync timeouts.
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public Task<string> SyncFromClientAsync(SyncRecord info)
        {
            // Runs SyncFromClient synchronously and wraps its result in a finished task.
            return Task.FromResult(SyncFromClient(info));
        }
        /// <summary>
        /// Syncing from Client, upsert if record exists, else add a copy of that record to this repository.
        /// </summary>
        /// <param name="info">SyncRecord with a ALDANIXEntityName to identify the repository and relavent info.</param>
        /// <returns>The key of the synced record, an empty string when it failed, or an error text.</returns>
        public string SyncFromClient(SyncRecord info)
        {
            // A null record throws, while an unknown repository returns text starting with
            // "ERROR:", which RecoverSyncFiles checks for before deleting a file.
            if (info == null)
            {
                throw new Exception("No sync information was attached!");
            }

            string repoName = info.ALDANIXEntityName;
            IRepository repo = GetRepository(repoName);
            if (repo == null)

            {
                return "ERROR: Repository [" + repoName + "] does not exist or is not available to sync with.";
            }

            return repo.SyncFromClient(info);
        }

        /// <summary>
        /// Checks to see the last update for the repo.
        /// </summary>
        /// <param name="entityName"></param>
        public DateTime GetLastUpdateStamp (string entityName)
        {
            // The entity name plays no part here: the time comes from the one stamp file, and
            // DateTime.MinValue stands for no stamp file.
            if (File.Exists (StampPath))
            {
                return Convert.ToDateTime(File.ReadAllText(StampPath));
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Gets all records in a repository.
        /// </summary>
        /// <param name="entityName"></param>
        /// <returns></returns>
        public IEnumerable<EntityRecord> GetAll(string entityName)
        {
            // An unknown entity yields an empty list, so callers can enumerate without a null
            // check.
            IRepository repo = GetRepository(entityName);
            if (repo == null)
            {
                return new List<EntityRecord>();
            }

            return repo.GetAll().Cast<EntityRecord>();
        }

        /// <summary>
        /// Gives you a lookup first or default.
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="filters"></param>
        /// <returns></returns>
        public EntityRecord First(string entityName, List<FieldFilterInfo> filters)
        {
            IRepository repo = GetRepository(entityName);
            if (repo == null)
            {
                return null;
            }
            // Filters pass through the same "@" substitution as Lookup before the repository's
            // Lookup, and only the first match is kept.
            var corrected = SetFilterValues(filters, CurrentUser);

            return repo.Lookup(corrected).FirstOrDefault();
        }

        /// <summary>
        /// Gets a item from repo, Key must be specified.
        /// </summary>
        /// <param name="key">Must explicitally input key as a string.</param>
        public EntityRecord Get(string entityName, string key)
        {
            // An unknown entity and a missing key both end as null, the latter as whatever Find
            // returns.
            IRepository repo = GetRepository(entityName);
            if (repo == null)
            {
                return null;
            }

            return repo.Find(key);
        }

        /// <summary>
        /// Gets a item from repo, Key must be specified.
        /// </summary>
        /// <param name="key">Must explicitally input key as a string.</param>
        public JObject GetAsJObject(string entityName, string key)
        {
            // Serializes the found record with JObject.FromObject; null when either the repository
            // or the record is missing.
            IRepository repo = GetRepository(entityName);
            if (repo == null)
            {
                return null;
            }

            if (repo.Find(key) == null)
            {
                return null;
            }

            return JObject.FromObject(repo.Find(key));
        }

        /// <summary>
        /// Same as the key-based overload but matches the first record whose fieldName equals
        /// value, through the repository's FetchFirst.
        /// </summary>
        public JObject GetAsJObject(string entityName, string fieldName, object value)
        {
            IRepository repo = GetRepository(entityName);
            if (repo == null)
            {
                return null;
            }

            if (repo.FetchFirst(fieldName, value) == null)
            {
                return null;
            }

            return JObject.FromObject(repo.FetchFirst(fieldName, value));
        }

        /// <summary>
        /// Looks a record up by the key it carries for the given client name, as opposed to its own
        /// key.
        /// </summary>
        public EntityRecord GetByClientKey(string entityName, string clientName, string limsKey)
        {
            IRepository repo = GetRepository(entityName);
            if (repo == null)
            {
                return null;
            }

            return repo.FindByClientKey(clientName, limsKey);
        }

        /// <summary>
        /// Returns the stored record when one has this client key; otherwise a record from
        /// GetNewRecord with that client key set, which this method itself never passes to
        /// AddOrUpdate.
        /// </summary>
        public JObject GetOrNewByClientKey(string entityName, string clientName, string limsKey)
        {
            IRepository repo = GetRepository(entityName);
            if (repo == null)
            {
                return null;
            }

            var rec = repo.FindByClientKey(clientName, limsKey);
            if (rec != null)
            {
                return JObject.FromObject(rec);
            }

            var newRec = (EntityRecord)repo.GetNewRecord();
            newRec.UpsertKey(clientName, limsKey);
            return JObject.FromObject(newRec);
        }

        /// <summary>
        /// Get a record by full client key. Formated like: "<Quaromex-123>"
        /// </summary>
        /// <param name="fullKey">Key formated like: "<Quaromex-123>" or "Quaromex-123"</param>
        public EntityRecord GetByClientKey(string entityName, string fullKey)
        {
            // Normalizes to a lower-case bracketed form: "Quaromex-123" becomes "<quaromex-123>",
            // while "<Quaromex-123>" is only lower-cased.
            string key = fullKey.ToLower();
            if (!fullKey.StartsWith("<"))
            {
                key = ("<" + fullKey + ">").ToLower();
            }

            IRepository repo = GetRepository(entityName);
            if (repo == null)
            {
                return null;
            }

            return repo.FindByClientKey(key);
        }

        /// <summary>
        /// Finds the record by its own key, adds or replaces the client key on it, and saves it
        /// back with RecordJournal set to false.
        /// </summary>
        public void UpsertClientKey(EntityItemKeyInfo keyInfo)
        {
            var repo = GetRepository(keyInfo.EntityName);
            if (repo == null)
            {
                return;
            }

            var rec = repo.Find(keyInfo.ALDANIXKey);
            rec.UpsertKey(keyInfo.ClientName, keyInfo.ClientKey);
            var upsert = new UpsertRequest()
            {
                Item = JObject.FromObject(rec),
                RecordJournal = false,
                User = CurrentUser
            };
            repo.AddOrUpdate(upsert);
        }

        /// <summary>
        /// Get a updated copy.
        /// </summary>
        public EntityRecord GetUpdated(string entityName, string key)
        {
            // Returns whatever the repository's GetUpdated gives for the key, as an EntityRecord,
            // or null when that is not an EntityRecord.
            var repo = GetRepository(entityName);
            if (repo == null)
            {
                return null;
            }

            object record = repo.GetUpdated(key);
            if (record == null)
            {
                return null;
            }

            return record as EntityRecord;
        }

        /// <summary>
        /// Behaves as AddOrUpdate: created-by fields are filled, then the record is saved as JSON
        /// with the current user.
        /// </summary>
        public EntityRecord Testing(string entityName, object record)
        {
            var repo = GetRepository(entityName);
            if (repo == null)
            {
                return null;
            }

            SetRecordCreatedBy(record);
            var upsert = new UpsertRequest
            {
                Item = JObject.FromObject(record),
                User = CurrentUser
            };

            return (EntityRecord)repo.AddOrUpdate(upsert);
        }

        /// <summary>
        /// Add or Replace an item in given repository together with notification that there is a new or updated entity
        /// </summary>
        /// <param name="entityName">Name of repo where record exists.</param>
        /// <param name="record">Record you are adding or updating.</param>

        public EntityRecord AddOrUpdateNoJournal(string entityName, object record)
        {
            // Created-by values are set before serializing, so they are part of the JSON handed to
            // the repository.
            var repo = GetRepository(entityName);
            if (repo == null)
            {
                return null;
            }

            SetRecordCreatedBy(record);

            // Differs from AddOrUpdate only in RecordJournal being false.
            var upsert = new UpsertRequest
            {
                Item = JObject.FromObject(record),
                RecordJournal = false,
                User = CurrentUser
            };

            return (EntityRecord)repo.AddOrUpdate(upsert);
        }

        /// <summary>
        /// Add or Replace an item in given repository together with notification that there is a new or updated entity
        /// </summary>
        /// <param name="entityName">Name of repo where record exists.</param>
        /// <param name="record">Record you are adding or updating.</param>
        public EntityRecord AddOrUpdate(string entityName, object record)
        {
            // An unknown entity returns null without saving anything.
            var repo = GetRepository(entityName);
            if (repo == null)
            {
                return null;
            }
            // Fills creator fields only where empty, so an existing record keeps its original
            // creator.
            SetRecordCreatedBy(record);
            var upsert = new UpsertRequest
            {
                Item = JObject.FromObject(record),
                User = CurrentUser
            };

            return (EntityRecord)repo.AddOrUpdate(upsert);
        }

        /// <summary>
        /// Gathers the events of every listed repository into one list, in listing order.
        /// </summary>
        public List<NotificationEventInfo> GetRepoEvents()
        {
            var notifications = new List<NotificationEventInfo>();
            foreach (var item in GetRepoTypes().RepoTypes)
            {
                var repo = GetRepository(item.Key);
                notifications.AddRange(repo.GetEvents());
            }
            return notifications;
        }

        /// <summary>
        /// Runs a method on the repository an the object as parameters
        /// </summary>
        /// <param name="entityName">Name of repo where record exists.</param>
        /// <param name="methodName">Name of the repository method to run.</param>
        /// <param name="parameters">Arguments passed to the method.</param>
        public object RunMethod(string entityName, string methodName, List<object> parameters)
        {
            // Matches the method by name and by the exact runtime types of the arguments, so a
            // public method taking a base type or interface is not found for a derived argument.
            var repo = GetRepository(entityName);
            if (repo == null)
            {
                return null;
            }

            List<Type> lstTypes = new List<Type>();
            foreach (var item in parameters)
            {
                lstTypes.Add(item.GetType());
            }
            var repoType = repo.GetType();
            var meth = repoType.GetMethod(methodName, lstTypes.ToArray());
            if (meth == null)
            {
                return null;
            }

            // The result is cast to EntityRecord, so the invoked method must return an
            // EntityRecord or null; any other return type throws InvalidCastException.
            return (EntityRecord)meth.Invoke(repo, parameters.ToArray());
        }

        /// <summary>
        /// Removes an item from specified repository.
        /// </summary>
        /// <param name="entityName">Name of repo where record exists.</param>
        /// <param name="key">Key for record you want removed.</param>
        public void Delete(string entityName, string key)
        {
            // Removal goes through the repository's public method named "Remove", found by
            // reflection and called with the key as its only argument.
            var repo = GetRepository(entityName);
            if (repo == null)
            {
                return;
            }

            var repoType = repo.GetType();
            var meth = repoType.GetMethod("Remove");
            meth.Invoke(repo, new object[] { key });
        }

        /// <summary>
        /// Access directly to Lookup, must contain some filters to narrow down the list.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="extraFilters"></param>
        /// <returns></returns>
        public async Task<IEnumerable<object>> Lookup(DataRequest request, List<FieldFilterInfo> extraFilters = null)
        {
            // When extraFilters is passed in, the request's filters are inserted into that same
            // list, so the caller's list is changed.
            if (extraFilters == null)
            {
                extraFilters = new List<FieldFilterInfo>();
            }

            // Request filters go ahead of the extra ones: request [A] with extra [B] yields [A,
            // B].
            if (request.Filters.Any())
            {
                extraFilters.InsertRange(0, request.Filters);
            }

            // Task.FromResult wraps an already computed value, so the lookup itself runs
            // synchronously on the caller's thread.
            var results = await Task.FromResult(Lookup(request.RepoName, extraFilters));

            // The Dynamic LINQ clause runs in memory on the filtered results, after the repository
            // lookup.
            if (!string.IsNullOrEmpty(request.LinqClause))
            {
                var values = GetParameterValues(request.LinqClause, CurrentUser);
                var corrected = CorrectedDataRequest.Fill(request);
                // The results are copied into an array of the repository's record type first, so
                // the dynamic Where can see that type's properties; user values fill its
                // parameters in the order their "@" names appear.
                results = ConvertToArray(results, GetRepository(request.RepoName).GetRecordType())
                                 .AsQueryable().Where(corrected.LinqClause, values.ToArray()).ToDynamicArray();
            }

            // After-lookup commands run last, each receiving the output of the previous one.
            results = await Task.FromResult(CheckForAfterEvents(request.AfterLookup, results, CurrentUser));

            return results;
        }

        /// <summary>
        /// Access directly to Lookup, must contain some filters to narrow down the list.
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="filters"></param>
        /// <returns></returns>
        public IEnumerable<object> Lookup(string entityName, List<FieldFilterInfo> filters)
        {
            // An unknown entity gives an empty list instead of null.
            IRepository repo = GetRepository(entityName);
            if (repo == null)
            {
                return new List<EntityRecord>();
            }

            // The repository gets the corrected copies; the caller's filters are passed to Clone
            // and not edited in place.
            var corrected = SetFilterValues(filters, CurrentUser);

            return repo.Lookup(corrected);
        }

        /// <summary>
        /// Counts through the repository's LookupCount with "@" values substituted; zero for an
        /// unknown entity.
        /// </summary>
        public int LookupCount(string entityName, List<FieldFilterInfo> filters)
        {
            IRepository repo = GetRepository(entityName);
            if (repo == null)
            {
                return 0;
            }

            var corrected = SetFilterValues(filters, CurrentUser);
            return repo.LookupCount(corrected);
        }

        /// <summary>
        /// Follows the DataRequest Lookup step for step, then counts what is left, so the count
        /// reflects the LINQ clause and the after-lookup commands as well as the filters.
        /// </summary>
        public async Task<int> LookupCount(DataRequest request, List<FieldFilterInfo> extraFilters = null)
        {
            if (extraFilters == null)
            {
                extraFilters = new List<FieldFilterInfo>();
            }

            if (request.Filters.Any())
            {
                extraFilters.InsertRange(0, request.Filters);
            }

            var results = await Task.FromResult(Lookup(request.RepoName, extraFilters));
            if (!string.IsNullOrEmpty(request.LinqClause))
            {
                var values = GetParameterValues(request.LinqClause, CurrentUser);
                var corrected = CorrectedDataRequest.Fill(request);
                // A repository name starting with "VT" loses those two characters before the
                // record type is fetched, e.g. "VTOrders" becomes "Orders"; request.RepoName
                // itself is changed.
                if (request.RepoName.StartsWith("VT")) { request.RepoName = request.RepoName.Substring(2); }
                results = ConvertToArray(results, GetRepository(request.RepoName).GetRecordType())
                                 .AsQueryable().Where(corrected.LinqClause, values.ToArray()).ToDynamicArray();
            }
            results = await Task.FromResult(CheckForAfterEvents(request.AfterLookup, results, CurrentUser));

            return results.Count();
        }

        /// <summary>
        /// A null or empty command list returns the data unchanged.
        /// </summary>
        public IEnumerable<object> CheckForAfterEvents(List<RepoCommandRequest> requests, IEnumerable<object> data, UserInfo user)
        {
            if (requests == null)
            {
                return data;
            }

            if (!requests.Any())
            {
                return data;
            }
            // Each command gets the current data and user, runs, and its Data becomes the input of
            // the next, so the order of the list is the order of the transformations.
            IEnumerable<object> finalFinalData = data;
            requests.ForEach(x =>
            {
                x.Data = finalFinalData;
                x.CurrentUser = user;
                this.ExecuteAfterLookUpMethod(x);
                finalFinalData = x.Data;
            });
            return finalFinalData;
        }

        /// <summary>
        /// Saves a repositories data to its current dump location.
        /// </summary>
        /// <param name="entityName">Name of repo you want to dump.</param>
        public void Dump(string entityName)
        {
            // Failures are logged and swallowed, so DumpAll keeps going past a repository that
            // throws.
            try
            {
                var repo = GetRepository(entityName);
                if (repo == null)
                {
                    return;
                }

                repo.Dump();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Saves all repositories.
        /// </summary>
        public void DumpAll()
        {
            // Dumps each listed repository one after another through Dump, which logs its own
            // errors.
            foreach (var item in RepoTypes.RepoTypes)
            {
                var entityName = item.Key;
                Dump(entityName);
            }
        }

        /// <summary>
        /// Returns true when no record matches, or when the only record looked at, the first match,
        /// is the one with currentKey (the record being edited); any other first match means the
        /// value is taken.
        /// </summary>
        public bool IsUniqueValue(string entityName, string fieldName, object value, string currentKey, List<object> filter)
        {
            // Operator 2 is the comparison used for the field being checked.
            var filters = new List<FieldFilterInfo>()
            {
                new FieldFilterInfo()
                {
                    FieldName = fieldName,
                    Values = new List<object>(){ value },
                    Operator = 2
                }
            };
            // Extra filter objects are read via JObject using the camel-case names "fieldName",
            // "values" and "operator", and only the first entry of "values" is kept.
            if (filter != null)
            {
                filters.AddRange(filter.Select(f => { return JObject.FromObject(f); }).Select(jObject => new FieldFilterInfo()
                {
                    FieldName = jObject["fieldName"]?.Value<string>(),
                    Values = new List<object>() { jObject["values"]?.Values<string>().FirstOrDefault() },
                    Operator = jObject["operator"].Value<int>()
                }));
            }

            // Goes through Lookup, so the extra filters can use "@" parameters like any other
            // filter.
            var results = Lookup(entityName, filters)?.FirstOrDefault();
            if (results != null)
            {
                if (!string.IsNullOrEmpty(currentKey))
                {
                    if (((EntityRecord)results).Key == currentKey)
                    {
                        return true;
                    }
                }
                return false;
            }
            return true;
        }

        public object GetEntityItem(string entityName, string fieldName, object value)
        {
            var repo = GetRepository(entityName);
            if (repo == null)
            {
                return null;
            }

            return repo.FetchFirst(fieldName, value);
        }

        public Type GetRepoRecordType(string entityName)
        {
            var repo = GetRepository(entityName);
            if (repo == null)
            {
                return null;
            }

            return repo.GetRecordType();
        }

        /// <summary>
        /// Builds one column per public property of the record type, named after the property, with
        /// a new random upper-case GUID as its key, so keys differ on every call.
        /// </summary>
        public EntityInfo GetEntityInfo(string entityName)
        {
            PropertyInfo[] props = new PropertyInfo[] { };
            var repo = GetRepository(entityName);
            if (repo == null)
            {
                return null;
            }

            props = repo.GetRecordType().GetProperties();
            List<GridColumnInfo> columns = new List<GridColumnInfo>();
            foreach (var prop in props)
            {
                columns.Add(new GridColumnInfo()
                {
                    ColumnName = prop.Name,
                    FieldName = prop.Name,
                    DataType = prop.PropertyType.ToString(),
                    Key = Guid.NewGuid().ToString().ToUpper()
                });
                // For a generic property type, the first type argument's properties add a second
                // level: a List<Address> property named Addresses adds "Addresses.City" when
                // Address has City; string and DateTime arguments add nothing.
                if (prop.PropertyType.IsGenericType)
                {
                    var type = prop.PropertyType.GetGenericArguments()[0];
                    if (type == typeof(string) || type == typeof(DateTime))
                    {
                        continue;
                    }

                    var subProps = type.GetProperties();
                    foreach (var subProp in subProps)
                    {
                        columns.Add(new GridColumnInfo()
                        {
                            ColumnName = prop.Name + "." + subProp.Name,
                            FieldName = prop.Name + "." + subProp.Name,
                            DataType = subProp.PropertyType.ToString(),
                            Key = Guid.NewGuid().ToString().ToUpper()
                        });
                    }
                }
            }

            // Columns are sorted by field name, so nested columns sit right after their parent,
            // e.g. "Addresses" then "Addresses.City".
            var info = new EntityInfo()
            {
                Name = entityName,
                Fields = columns.OrderBy(c => c.FieldName).AsEnumerable()
            };

            return info;
        }

        /// <summary>
        /// Entities whose repository cannot be resolved are left out of the result.
        /// </summary>
        public IEnumerable<EntityInfo> GetEntitiesInfo()
        {
            List<EntityInfo> entities = new List<EntityInfo>();
            foreach (var item in RepoTypes.RepoTypes)
            {
                var entityName = item.Key;
                var info = GetEntityInfo(entityName);
                if (info == null) { continue; }

                entities.Add(info);
            }
            return entities;
        }

        /// <summary>
        /// Gets data from a repo, requires a data request key
        /// </summary>
        public async Task<DataResults> GetData(DataRequestFilter dataFilter)
        {
            // All the work runs synchronously inside getResults, which the final line wraps in a
            // finished task.
            Func<DataResults> getResults = () =>
            {
                //Get dataRequest from repo, if its not there then check repo
                var dataRequest = DataRequests.GetRequest(dataFilter.DataRequestKey, this.CurrentUser?.DefaultRole, dataFilter.GridViewKey);
                // The stored request is chosen by request key, the user's default role and the
                // grid view key; when none is found the result is null.
                if (dataRequest == null)
                {
                    return default;
                }

                // When a grid view key is given, the filter takes column types from that grid view
                // before the query.
                if (!string.IsNullOrEmpty(dataFilter.GridViewKey))
                {
                    dataFilter.FillGridColumnsType(this.GridViewRepo.GetGridView(dataFilter.GridViewKey));
                }

                //Set filter values could have values with names instead of hard coded keys
                dataRequest.Filters = SetFilterValues(dataRequest.Filters, CurrentUser);
                // Both the stored request's filters and the caller's filters get "@" substitution,
                // and the corrected lists replace the originals on both objects.
                dataFilter.Filters = SetFilterValues(dataFilter.Filters, CurrentUser);

                // Executes Repository Request
                var results = GetRepository(dataRequest.RepoName).Get(dataRequest, dataFilter);

                // After request commands.
                if (!dataFilter.IsOnExport)
                {
                    // Exports skip the final commands and get the repository's data as it came.
                    results.Data = CheckForAfterEvents(dataRequest.FinalCommands, results.Data, this.CurrentUser).ToList();
                }

                return results;
            };
            return await Task.FromResult(getResults());
        }

        /// <summary>
        /// Gets data from a repo, requires a data request key
        /// </summary>
        public async Task<DataResults> Query(DataRequestFilter dataFilter)
        {
            // Unlike GetData, no stored request is read: DataRequestKey is taken as the repository
            // name and no final commands run.
            Func<DataResults> getResults = () =>
            {
                if (!string.IsNullOrEmpty(dataFilter.GridViewKey))
                {
                    dataFilter.FillGridColumnsType(this.GridViewRepo.GetGridView(dataFilter.GridViewKey));
                }

                dataFilter.Filters = SetFilterValues(dataFilter.Filters, CurrentUser);

                // Executes Repository Request
                var request = new DataRequest()
                {
                    RepoName = dataFilter.DataRequestKey
                };
                // The repository gets a bare DataRequest carrying only that name, so all shaping
                // comes from the filter object.
                var results = GetRepository(dataFilter.DataRequestKey).Get(request, dataFilter);

                return results;
            };
            return await Task.FromResult(getResults());
        }

        /// <summary>
        /// Keeps records where any readable, non-indexed property's text contains the search text,
        /// ignoring case; blank search text returns the data as given.
        /// </summary>
        private async Task<IEnumerable<object>> DoGlobalSearch(string globalSearchValue, IEnumerable<object> data, IEnumerable<object> skipKeys = null, string skipOnProp = null)
        {
            if (string.IsNullOrEmpty(globalSearchValue?.Trim()))
            {
                return data;
            }

            Func<IEnumerable<object>> search = () =>
            {
                List<object> foundrecs = new List<object>();

                foreach (object rec in data)
                {
                    foreach (var prop in rec.GetType().GetProperties())
                    {
                        if (prop.GetIndexParameters().Length > 0)
                        {
                            continue;
                        }

                        var propValue = prop.GetValue(rec);

                        if (prop.CanRead && propValue != null)
                        {
                            // A record whose skipOnProp value is in skipKeys is kept whatever the
                            // search text.
                            if (skipKeys != null && skipOnProp != null && prop.Name == skipOnProp && skipKeys.Contains(propValue))
                            {
                                foundrecs.Add(rec);
                                break;
                            }

                            // The first matching property adds the record and stops, so a record
                            // is added at most once.
                            if (propValue.ToString().ToLower().Contains(globalSearchValue.ToLower()))
                            {
                                foundrecs.Add(rec);
                                break;
                            }
                        }
                    }
                }

                return foundrecs;
            };
            return await Task.FromResult(search());
        }

        /// <summary>
        /// ArrayList.ToArray(Type) builds a typed array; an element not of that type makes it throw
        /// InvalidCastException.
        /// </summary>
        private static Array ConvertToArray(IEnumerable<object> allData, Type typeofdata)
        {
            ArrayList list = new ArrayList();
            foreach (var item in allData)
            {
                list.Add(item);
            }
            return list.ToArray(typeofdata);
        }

        /// <summary>
        /// Null or empty names and names absent from the listing give null.
        /// </summary>
        public IRepository GetRepository(string entityName)
        {
            if (string.IsNullOrEmpty(entityName))
            {
                return null;
            }

            // The listing stores a type name, which Type.GetType turns into the type to resolve.
            var repoType = RepoTypes.Get(entityName);
            if (string.IsNullOrEmpty(repoType))
            {
                return null;
            }

            var srvType = Type.GetType(repoType);

            // All services registered for that type are fetched and the first one is used.
            var repos = Services.GetServices(srvType).ToList();

            return (IRepository)repos[0];
        }

        /// <summary>
        /// Alias of GetRepository.
        /// </summary>
        public IRepository GetRepo(string entityName)
        {
            return GetRepository(entityName);
        }

        /// <summary>
        /// Calls the public method named CommandName on the repository named in the request,
        /// passing the request itself; that method is expected to leave its output in e.Data, which
        /// CheckForAfterEvents reads back.
        /// </summary>
        private void ExecuteAfterLookUpMethod(RepoCommandRequest e)
        {
            var repo = GetRepository(e.Repo);
            if (repo == null)
            {
                return;
            }

            var repoType = repo.GetType();
            // Found by name only, so the method must take the request as its single argument.
            var meth = repoType.GetMethod(e.CommandName);
            meth.Invoke(repo, new object[] { e });
        }

        /// <summary>
        /// Builds a new list of corrected filters; filters whose first value is null are dropped.
        /// </summary>
        private List<FieldFilterInfo> SetFilterValues(List<FieldFilterInfo> filters, UserInfo user)
        {
            List<FieldFilterInfo> corrected = new List<FieldFilterInfo>();

            // An empty input returns an empty list.
            if (!filters.Any())
            {
                return corrected;
            }

            foreach (var filter in filters)
            {
                // Substitution works on filter.Clone() rather than the incoming object.
                var newFilter = filter.Clone(); //  it appears the deserializer is using the same memory.
                var corr = SetFilterParameters(newFilter, user);
                if (corr != null)
                {
                    corrected.Add(corr);
                }
            }
            return corrected;
        }

        /// <summary>
        /// Replaces "@" names in the field name and values with the current user's values, then
        /// does the same for the chained OrFilter.
        /// </summary>
        private FieldFilterInfo SetFilterParameters(FieldFilterInfo filter, UserInfo user)
        {
            var fieldName = filter.FieldName;

            // A filter with no values goes through untouched.
            if (!filter.Values.Any())
            {
                return filter;
            }

            //if first value is null then nothing, forget
            if (filter.Values[0] == null)
            {
                // Returning null makes SetFilterValues leave this filter out.
                return null;
            }
            // An "@" field name is swapped for the text of the user property: "@Key" becomes the
            // user's Key.
            if (fieldName.StartsWith("@"))
            {
                var value = GetParameterValue(fieldName.ToString().Substring(1), user).ToString();
                filter.FieldName = value;
            }

            // Count is read on each pass, so values spliced in by a list are checked as well.
            for (int i = 0; i < filter.Values.Count; i++)
            {
                var val = filter.Values[i];
                if (val.ToString().StartsWith("@"))
                {
                    var value = GetParameterValue(val.ToString().Substring(1), user);
                    // A list value is spliced in at its place: ["@Roles"] with roles ["A","B"]
                    // becomes ["A","B"], so one parameter can add several values.
                    if (value is List<string>)
                    {
                        filter.Values.RemoveAt(i);
                        filter.Values.InsertRange(i, value as List<string>);
                    }
                    else
                    {
                        filter.Values[i] = value;
                    }
                }
            }

            // The OrFilter is corrected on a clone; when that clone's first value is null, the
            // existing OrFilter is kept as it was.
            if (filter.OrFilter != null)
            {
                // clone and remove or filter
                var orFilter = filter.OrFilter.Clone();
                var corr = SetFilterParameters(orFilter, user);
                if (corr != null)  // create the expression
                {
                    filter.OrFilter = corr;
                }
            }

            return filter;
        }

        /// <summary>
        /// Collects the value of each "@" name in the clause, in order of appearance, for use as
        /// positional arguments.
        /// </summary>
        public List<object> GetParameterValues(string whereClause, UserInfo user)
        {
            List<object> values = new List<object>();

            // Each pass starts at an "@" and looks for the closest of comma, ")", newline, space
            // or "|".
            int rpIndex = whereClause.IndexOf("@");

            List<int> indexes = new List<int>();
            while (rpIndex >= 0)
            {
                indexes.Add(whereClause.IndexOf(",", rpIndex));
                indexes.Add(whereClause.IndexOf(")", rpIndex));
                indexes.Add(whereClause.IndexOf("\n", rpIndex));
                indexes.Add(whereClause.IndexOf(" ", rpIndex));
                indexes.Add(whereClause.IndexOf("|", rpIndex));
                indexes.Sort();

                // After sorting, the smallest non-negative position is the end of the name; when
                // none exists FirstOrDefault gives 0, which is never past the "@", so the name
                // runs to the end of the clause.
                var index = indexes.FirstOrDefault(x => x >= 0);
                if (index <= rpIndex)
                {
                    index = whereClause.Length;
                }

                // For "Key == @Key && Role == @DefaultRole" this yields "@Key" (ends at the next
                // space) and then "@DefaultRole" (no terminator, runs to the end).
                var param = whereClause.Substring(rpIndex, index - rpIndex);
                values.Add(GetParameterValue(param, user));
                rpIndex = index;
                // The next search starts at the terminator, so names are read one after another
                // without overlapping.
                rpIndex = whereClause.IndexOf("@", rpIndex);
                indexes.Clear();
            }
            return values;
        }

        /// <summary>
        /// Same scan as GetParameterValues, keyed by the parameter text including "@"; a name
        /// appearing twice makes Dictionary.Add throw.
        /// </summary>
        public Dictionary<string, object> GetParameters(string whereClause, UserInfo user)
        {
            Dictionary<string, object> keyvalues = new Dictionary<string, object>();

            int rpIndex = whereClause.IndexOf("@");

            List<int> indexes = new List<int>();
            while (rpIndex >= 0)
            {
                indexes.Add(whereClause.IndexOf(",", rpIndex));
                indexes.Add(whereClause.IndexOf(")", rpIndex));
                indexes.Add(whereClause.IndexOf("\n", rpIndex));
                indexes.Add(whereClause.IndexOf(" ", rpIndex));
                indexes.Add(whereClause.IndexOf("|", rpIndex));
                indexes.Sort();

                var index = indexes.FirstOrDefault(x => x >= 0);
                if (index <= rpIndex)
                {
                    index = whereClause.Length;
                }

                var param = whereClause.Substring(rpIndex, index - rpIndex);
                // Keys keep the leading "@", for example "@Key".
                keyvalues.Add(param, GetParameterValue(param, user));
                rpIndex = index;
                rpIndex = whereClause.IndexOf("@", rpIndex);
                indexes.Clear();
            }
            return keyvalues;
        }

        /// <summary>
        /// Strips "@" and surrounding spaces, then reads that property of UserInfo from the given
        /// user.
        /// </summary>
        private object GetParameterValue(string paramName, UserInfo user)
        {
            //The method will verify and parse the parameter to get its value based on the user
            var prop = TypeInfoAllMemberExtensions.GetProperty(typeof(UserInfo).GetTypeInfo(), paramName.Replace("@", "").Trim());
            // An unknown name gives an empty string, not null, so callers that call ToString on
            // the result get "".
            var value = prop == null ? String.Empty : prop.GetValue(user);
            // Enums become their int value, so an enum member whose underlying value is 3 is
            // passed as 3.
            if (value is Enum)
            {
                value = Convert.ToInt32(value);
            }
            return value;
        }

        /// <summary>
        /// Replays the sync files a stopped run left in the journal folder. Called once every repository
        /// is ready: a repository still loading would open its file a second time and load over them.
        /// </summary>
        public void RecoverSyncFiles()
        {
            // The journal folder is created when missing, so a first run finds no files rather
            // than failing.
            var journalDir = AldanixSettings.JournalLocation;
            if (!Directory.Exists(journalDir))
            {
                Directory.CreateDirectory(journalDir);
            }

            // Only "*.DbItem" files are replayed; files renamed to ".ERROR" below are left out on
            // later runs.
            var files = Directory.GetFiles(journalDir, "*.DbItem");
            if (files.Count() > 0)
            {
                Logger.LogEvent("Recovering SyncFiles!");
            }

            foreach (var file in files)
            {
                try
                {
                    var record = FileCache.LoadFromFile<SyncRecord>(file);
                    var result = SyncFromClient(record);
                    // A file is deleted only after a non-empty result not starting with "ERROR:";
                    // other results leave it for the next run.
                    if (!string.IsNullOrEmpty(result) && !result.StartsWith("ERROR:"))
                    {
                        File.Delete(file);
                    }
                }
                catch (Exception ex)
                {
                    // A file that fails to load or sync gets its extension changed, e.g.
                    // "x.DbItem" becomes "x.ERROR", and a failing rename is ignored.
                    string newFileName = Path.ChangeExtension(file, "ERROR");
                    try
                    {
                        File.Move(file, newFileName);
                    }
                    catch (Exception ex2)
                    {
                    }
                    continue;
                }
            }
        }

        /// <summary>
        /// Ensures the object has some values for creator and created by.
        /// </summary>
        /// <param name="record"></param>
        private void SetRecordCreatedBy(object record)
        {
            // For a JObject both created-by fields are written only when CreatedByKey is empty, so
            // an existing creator name is kept with its key.
            if (record is JObject)
            {
                var data = record as JObject;
                var createdKey = data.GetValue<string>(nameof(EntityRecord.CreatedByKey));
                if (string.IsNullOrEmpty(createdKey))
                {
                    data.UpsertValue(nameof(EntityRecord.CreatedByKey), CurrentUser?.Key);
                    data.UpsertValue(nameof(EntityRecord.CreatedByName), CurrentUser?.AddressingName);
                }
            }

            // For an EntityRecord the key and name are each filled independently when empty;
            // records of any other type are left as they are.
            if (record is EntityRecord)
            {
                var data = record as EntityRecord;
                if (string.IsNullOrEmpty(data.CreatedByKey))
                {
                    data.CreatedByKey = CurrentUser?.Key;
                }
                if (string.IsNullOrEmpty(data.CreatedByName))
                {
                    data.CreatedByName = CurrentUser?.AddressingName;
                }
            }
        }
    }
}
