/*
 * Stores report records and their files, choosing where file bytes go by
 * ReportingSettings.ServiceToUse: the local disk (AES-HMAC encrypted files), Azure, or S3
 * (encrypted before upload, with a local fallback). The save hooks run FixInfo and
 * PrepareNotification before a record is written, which pushes the payload to storage and clears
 * it from the record, and they recompute IsLatest afterwards. Read state is kept per report in
 * ViewByUsers and ViewByFacilities, and the unread queries, dashboard tile and list filters all
 * rely on it. Shared-report records and short-lived temp links live only in static in-memory
 * dictionaries, and a timer deletes files from a TEMP folder once they are 15 minutes old. Startup
 * creates that folder, loads the encryption keys and then runs one-time data migrations, each
 * guarded by a marker file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using static ALDANIX.Business.Common;

using ALDANIX.Repository.quaroMex.Exceptions;
using ALDANIX.Repository.quaroMex.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using ALDANIX.Business.Request;
using ALDANIX.Business.Responses;
using ALDANIX.Business;
using Amazon.S3.Model;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Enums;
using Amazon.S3.Transfer;
using ALDANIX.Business.Notifications;
using ALDANIX.Business.Entity.Environmental;
using System.Security.Cryptography;
using ALDANIX.Business.Encryption;
using ALDANIX.Business.Settings;
using ALDANIX.Business.DataRequest;
using Microsoft.AspNetCore.Builder;
using ALDANIX.Business.Dashboard;

namespace ALDANIX.Repository.quaroMex
{
    /// <summary>
    /// Report repository whose file payloads never stay on the persisted record: every save passes
    /// through FixInfo, which writes AttachmentFileBytes to the configured store and then sets it
    /// to null.
    /// </summary>
    public class ReportRepository : Repository<ReportInfo>
    {
        /// <summary>
        /// Replaces ".pdf" in local paths and S3 keys. Readers and writers both derive file names
        /// from it through Path.ChangeExtension or string Replace, so changing it would leave files
        /// already written under the old extension unreachable.
        /// </summary>
        private const string ENCRYPTED_FILE_EXTENSION = ".encrypted";
        /// <summary>
        /// Resolved from the service provider on every access; GetService returns null when nothing
        /// is registered, unlike the GetRequiredService lookups used for the other services.
        /// </summary>
        private NotificationsManager Notifications => Services.GetService<NotificationsManager>();
        private readonly Dictionary<string, string> _enckeys;

        private ExtensionService Extensions => Services.GetRequiredService<ExtensionService>();

        /// <summary>
        /// Filled from DataStorage.KEYS in AfterStartup; its "cryptKey" and "authKey" entries are
        /// passed to every AESHMAC512 call, so encryption and decryption only work after startup
        /// has assigned it.
        /// </summary>
        public Dictionary<string, string> ENCKEYS;
        private TestOrderRepository TestOrders => Services.GetRequiredService<TestOrderRepository>();
        /// <summary>
        /// Per-entity folder under the cache location; it holds the TEMP folder, the migration
        /// marker files and the shared-report data paths below.
        /// </summary>
        private string StorageLocation => Path.Combine(this.Settings.CacheLocation, this.EntityName);
        private string TempFolder { get; set; }
        /// <summary>
        /// The order of steps matters here: TempFolder must be assigned before the cleanup timer
        /// and CleanUpTempFolder enumerate it, and ENCKEYS must be assigned before DoDataUpdates,
        /// whose encryption step reads the keys.
        /// </summary>
        protected override void AfterStartup()
        {
            string tempFolder = Path.Combine(StorageLocation, "TEMP");
            if (!Directory.Exists(tempFolder))
                Directory.CreateDirectory(tempFolder);
            // Assigned only after the directory is known to exist, so later
            // Directory.EnumerateFiles calls on it do not fail for a missing folder.
            TempFolder = tempFolder;
            //Find or create the folders where we will store temp files

            CleanUpTempFolderEvery15();                              //Start cleanup temp reports
            WipeTemp();

            // Indexes the fields that the unread filters, lookups and dashboard requests below
            // query on.
            AddIndex("AttachedToKey", false, false);
            AddIndex("AttachedToEntity", false, false);
            AddIndex("DateReceived", false, false);
            AddIndex("ViewByUsers", false, false);
            AddIndex("FacilityKey", false, false);
            AddIndex("TypeOfReport", false, false);
            AddIndex("ViewByFacilities", false, false);

            // Both dictionaries are static, so they are created once and shared by every instance;
            // lookups ignore the case of keys, which matters because keys are generated as
            // uppercase GUIDs.
            if (_tempSharedLinks == null)
                _tempSharedLinks = new ConcurrentDictionary<string, TempLink>(StringComparer.OrdinalIgnoreCase);
            if (_sharedRecords == null)
                _sharedRecords = new ConcurrentDictionary<string, SharedReportsInfo>(StringComparer.OrdinalIgnoreCase);

            ENCKEYS = DataStorage.KEYS;
            // Runs after ENCKEYS is set because EncryptReports reads the crypt and auth keys.
            DoDataUpdates();

            // Clean up temp reports older than 15 minutes
            CleanUpTempFolder(null);
        }

        protected override int PriorityOfSync => 995;
        /// <summary>
        /// FixInfo stores the payload and clears AttachmentFileBytes so the saved record carries no
        /// bytes. PrepareNotification also runs here, before the write, because it treats a record
        /// that Find cannot yet see as a new report.
        /// </summary>
        protected override void BeforeAddOrUpdate(ReportInfo item, UserInfo user, out bool cancel)
        {
            FixInfo(item);
            PrepareNotification(item);
            cancel = false;
        }

        /// <summary>
        /// After each save, the IsLatest flags of every report attached to the same entity and key
        /// are recomputed, so the newest report is flagged even when an older one is saved.
        /// </summary>
        protected override void AfterAddOrUpdate(ReportInfo item, UserInfo user, out bool canJournalize)
        {
            canJournalize = Settings.ReportingSettings.CanJournalize;
            SetLatestReport(item.AttachedToEntity, item.AttachedToKey);
        }

        protected override void AfterDelete(ReportInfo item, out bool canJournalize)
        {
            canJournalize = Settings.ReportingSettings.CanJournalize;
        }

        private string SharedReportData => Path.Combine(StorageLocation, "SharedReports.Repo");
        private string SharedLinksData => Path.Combine(StorageLocation, "SharedLinks.Repo");

        /// <summary>
        /// Runs the "ReportsCount" data request for the current user's default role. Value gets the
        /// total count and ProgressValue the unread count, where unread means the user has not
        /// viewed the report, the report's facility is not in ViewByFacilities, and it is not
        /// marked IsOld.
        /// </summary>
        public void PublishReportsTile(DashboardDisplayItem ddi)
        {
            DataRequestRepository dataRequests = Services.GetRequiredService<DataRequestRepository>();
            string userId = SessionManager.CurrentUser?.Key;
            ALDANIX.Business.DataRequest.DataRequest r = dataRequests.GetRequest("ReportsCount", SessionManager.CurrentUser?.DefaultRole);

            // Blocks the calling thread until the asynchronous lookup finishes; each record
            // returned is cast to ReportInfo below, so the request must return report records.
            IEnumerable<object> records = this.Entities.Lookup(r, null).GetAwaiter().GetResult();
            ddi.Value = records.Count();
            int unreadCount = records.Where(x => !((ReportInfo)x).ViewByUsers.Contains(userId) && !((ReportInfo)x).ViewByFacilities.Contains(((ReportInfo)x).FacilityKey) && !((ReportInfo)x).IsOld).Count();
            ddi.ProgressValue = unreadCount;
        }
        /// <summary>
        /// Marks list items that have unread reports. The key property is named by the
        /// "attachedToKeyProp" argument (default "Key") and read by reflection, so every item must
        /// expose it as a string. An optional "typeOfReport" argument narrows which reports count.
        /// HasUnreadReport and IsNew are then set through dynamic on each item.
        /// </summary>
        public void SetHasUnreadReport(RepoCommandRequest request)
        {
            // An empty data set leaves the request unchanged.
            if (!request.Data.Any()) return;
            string attachedTo = "Key";
            if (request.Args != null && request.Args.ContainsKey("attachedToKeyProp"))
            {
                attachedTo = request.Args["attachedToKeyProp"];
            }

            string typeOfReport = null;
            if (request.Args != null && request.Args.ContainsKey("typeOfReport"))
            {
                typeOfReport = request.Args["typeOfReport"];
            }

            // Distinct matters because HasUserNotSeenThoseReports uses Dictionary.Add in one
            // branch, which throws on a repeated id.
            List<string> entityIds = (from object x in request.Data
                                      select x.GetType().GetProperty(attachedTo).GetValue(x)).Cast<string>().Distinct().ToList();

            string userId = request.CurrentUser.Key;
            Dictionary<string, bool> notSeen = HasUserNotSeenThoseReports(userId, entityIds, typeOfReport);
            foreach (dynamic o in request.Data)
            {
                dynamic key = o.GetType().GetProperty(attachedTo).GetValue(o);
                // HasUserNotSeenThoseReports returns an entry for every id passed in, so this
                // lookup finds each item's key.
                dynamic b = notSeen[key];
                o.HasUnreadReport = b; o.IsNew = b;
            }
        }

        /// <summary>
        /// Replaces request.Data with only the items that have at least one unread report, flags
        /// them as unread and new where those properties exist, and optionally pages the result
        /// into request.Finals.
        /// </summary>
        public void SkipReadReport(RepoCommandRequest request)
        {
            List<object> data = new List<object>();

            string attachedTo = "Key";
            if (request.Args != null && request.Args.ContainsKey("attachedToKeyProp"))
            {
                attachedTo = request.Args["attachedToKeyProp"];
            }

            string typeOfReport = null;
            if (request.Args != null && request.Args.ContainsKey("typeOfReport"))
            {
                typeOfReport = request.Args["typeOfReport"];
            }

            string userId = request.CurrentUser.Key;


            // An empty data set, or items without the key property, leave request.Data as it was.
            object item = request.Data.FirstOrDefault();
            if (item == null) return;
            System.Reflection.PropertyInfo prop = item.GetType().GetProperty(attachedTo);
            if (prop == null)
                return;

            List<string> entityIds = request.Data.Select(x => prop.GetValue(x)).Cast<string>().Distinct().ToList();
            // Keys are deduplicated so the join below yields each matching item once, even when it
            // has several unread reports.
            List<string> unreadKeys = GetUnreadReports(entityIds, userId, typeOfReport).Select(x => x.AttachedToKey).Distinct().ToList();

            // Join keeps the order of request.Data. Each item's property value, boxed as an
            // object, is compared with the string keys by value equality.
            var unreadItems = request.Data.Join(unreadKeys, x => prop.GetValue(x), y => (object)y, (x, y) => x);



            // Both flags are probed on the first item only, so all items are assumed to share its
            // type.
            bool canHasUnreadReport = item.GetType().GetProperty("HasUnreadReport") != null;
            bool canIsNew = item.GetType().GetProperty("IsNew") != null;

            // Paged mode: PageNumber 3 with PageLimit 20 gives skip 40 and take 20, returning
            // unread items 41 to 60, while TotalItems counts all unread items before paging.
            if (request.PageNumber > 0)
            {
                int skip = (request.PageNumber - 1) * request.PageLimit;
                int take = request.PageLimit;

                //HACK
                DataResults r = new DataResults();
                r.TotalItems = unreadItems.Count();
                if (request.PageNumber == 1)
                {
                    r.Data = unreadItems.Take(take).ToList();
                }
                else
                {
                    r.Data = unreadItems.Skip(skip).Take(take).ToList();
                }

                foreach (dynamic o in r.Data)
                {
                    if (canHasUnreadReport)
                        o.HasUnreadReport = true;
                    if (canIsNew)
                        o.IsNew = true;
                }
                // Finals carries the paged result with its total; Data is set to the same page so
                // later handlers see only that page.
                request.Finals = r;
                request.Data = r.Data;
                return;
                //END-HACK
            }

            // Non-paged mode returns every unread item.
            foreach (dynamic o in unreadItems)
            {
                if (canHasUnreadReport)
                    o.HasUnreadReport = true;
                if (canIsNew)
                    o.IsNew = true;

                data.Add(o);
            }

            request.Data = data;
        }

        /// <summary>
        /// Joins all records on AttachedToKey, so a key repeated in attachedToKeys yields its
        /// reports more than once. A "latest" type (any case) keeps only reports flagged IsLatest,
        /// and any other non-empty type keeps exact matches. Portal reports and reports marked
        /// IsOld are always excluded.
        /// </summary>
        public List<ReportInfo> GetUnreadReports(List<string> attachedToKeys, string userId, string typeOfReport)
        {
            IEnumerable<ReportInfo> response =
                 from x in Records.Values join y in attachedToKeys on x.AttachedToKey equals y select x;

            if (!string.IsNullOrEmpty(typeOfReport))
            {
                if (typeOfReport.ToLower() == "latest")
                {
                    response = response.Where(x => x.IsLatest);
                }
                else
                {
                    response = response.Where(x => x.TypeOfReport == typeOfReport);
                }
            }

            if (!string.IsNullOrEmpty(userId))
            {
                // A report counts as read if this user viewed it, or if its own facility is listed
                // in ViewByFacilities, which MarkReportAsViewed does when any user associated with
                // that facility opens it.
                response = response.Where(x => !x.ViewByUsers.Contains(userId) && !x.ViewByFacilities.Contains(x.FacilityKey));
            }
            else
            {
                // With no user, only the facility check decides whether a report is unread.
                response = response.Where(x => !x.ViewByFacilities.Contains(x.FacilityKey));
            }

            response = response.Where(x => !x.IsPortalReport && !x.IsOld);

            return response.ToList();
        }

        /// <summary>
        /// Returns, for each entity id, whether it has an unread report. There are three modes: no
        /// type uses GetUnreadReports, the exact string "latest" looks only at the newest report,
        /// and any other type checks all reports of that type. Only the first mode excludes portal
        /// reports.
        /// </summary>
        public Dictionary<string, bool> HasUserNotSeenThoseReports(string userId, List<string> entityIds, string typeOfReport)
        {
            Dictionary<string, bool> results = new Dictionary<string, bool>();
            Dictionary<string, bool> response = new Dictionary<string, bool>();

            // Every id starts as false, so ids with no reports still get an entry. Add throws on
            // duplicate ids, so callers pass distinct ids.
            foreach (string entityId in entityIds)
                response.Add(entityId, false);

            if (string.IsNullOrEmpty(typeOfReport))
            {
                foreach (ReportInfo info in GetUnreadReports(entityIds, userId, typeOfReport))
                    response[info.AttachedToKey] = true;

                return response;
            }

            // Compared case-sensitively here, so a value such as "Latest" falls through to the
            // per-type branch, where GetInfos matches the type ignoring case.
            if (typeOfReport == "latest")
            {
                entityIds.ForEach(id =>
                {
                    results[id] = false;
                    // GetLastInfo picks the newest report that is neither "Accessioning" nor
                    // "Attachment"; an id with no such report stays false.
                    ReportInfo info = GetLastInfo(id);
                    if (info != null)
                    {
                        if (info.IsOld)
                            results[id] = false;
                        else
                            if (!info.ViewByUsers.Contains(userId) && !info.ViewByFacilities.Contains(info.FacilityKey))
                            results[id] = true;
                        else
                            results[id] = false;
                    }

                });
                return results;
            }
            entityIds.ForEach(id =>
            {
                results[id] = false;
                // Unread here means any report of this type that the user has not viewed, whose
                // facility is not listed, and that is not marked IsOld.
                IEnumerable<ReportInfo> infos = GetInfos(id, typeOfReport);
                if (infos != null)
                    results[id] = infos.Any(info => !info.ViewByUsers.Contains(userId) && !info.ViewByFacilities.Contains(info.FacilityKey) && !info.IsOld);
            });

            return results;
        }

        /// <summary>
        /// Return a string key which can be used to access the temporary link
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public string AddSharedReport(SharedReportsInfo info)
        {
            if (string.IsNullOrEmpty(info.Key))
                info.Key = Guid.NewGuid().ToString().ToUpper();

            _sharedRecords.TryAdd(info.Key, info);
            return info.Key;
        }

        /// <summary>
        /// Expiry is enforced lazily: a record whose Expired time has passed is removed on the
        /// first lookup after that and reported as missing (null).
        /// </summary>
        public SharedReportsInfo GetSharedLinkInfo(string linkId)
        {
            var link = _sharedRecords.ContainsKey(linkId) ? _sharedRecords[linkId] : null;

            if (link == null)
                return null;

            //Check if the link has expired
            if (link.Expired < DateTime.UtcNow)
            {
                _sharedRecords.TryRemove(linkId, out link);
                return null;
            }

            return link;
        }

        /// <summary>
        /// Creates a new uppercase GUID key pointing at a shared-report key, with an expiry 10
        /// minutes after creation in UTC.
        /// </summary>
        public string AddTempShareLink(string sharedKey)
        {
            string key = Guid.NewGuid().ToString().ToUpper();

            TempLink link = new TempLink()
            {
                Key = key,
                ShareReportKey = sharedKey,
                DateExpired = DateTime.UtcNow.AddMinutes(10),
            };

            _tempSharedLinks.TryAdd(key, link);

            return key;
        }

        /// <summary>
        /// Returns the stored link whatever its DateExpired, so expiry must be checked by the
        /// caller or the link removed with RemoveTempShare.
        /// </summary>
        public TempLink GetTempSharedLink(string linkId)
        {
            if (_tempSharedLinks.ContainsKey(linkId))
                return _tempSharedLinks[linkId];

            return null;
        }

        public void RemoveTempShare(string linkId)
        {
            TempLink link;
            _tempSharedLinks.TryRemove(linkId, out link);
        }

        /// <summary>
        /// Both properties return copies built at the moment of the call, so later changes to the
        /// dictionaries do not show up in them.
        /// </summary>
        public List<SharedReportsInfo> SharedReports => _sharedRecords.Values.ToList();
        public Dictionary<string, TempLink> SharedReportsTempLinks => _tempSharedLinks.ToDictionary(k => k.Key, v => v.Value);

        #region API
        /// <summary>
        /// The bytes ride on AttachmentFileBytes into AddOrUpdate, where BeforeAddOrUpdate stores
        /// them and clears the property before the record is saved.
        /// </summary>
        public ReportInfo AddReport(ReportInfo info, byte[] report)
        {
            info.AttachmentFileBytes = report;
            return AddReport(info);
        }

        public ReportInfo AddReport(ReportInfo info)
        {
            return AddOrUpdate(info);
        }

        /// <summary>
        /// Chooses the store from ServiceToUse, ignoring case. An unrecognised value stores nothing
        /// and leaves AttachmentFileBytes on the record.
        /// </summary>
        public void FixInfo(ReportInfo info)
        {
            switch (Settings.ReportingSettings.ServiceToUse.ToLower())
            {
                case "local":
                    StoreReportLocal(info);
                    break;

                case "azure":
                    StoreReportAzure(info);
                    break;

                case "aws":
                    StoreReportAWS(info);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Among reports for one entity and key, excluding the types "accessioning" and
        /// "attachment" (any case; a null type is kept), every report with the greatest
        /// DateReceived is flagged IsLatest and the rest are cleared. Only records whose flag
        /// changes are written, without a journal entry. Example: received at T1 &lt; T2 = T3 gives
        /// T2 and T3 both latest, and T1 is cleared if it was set.
        /// </summary>
        private void SetLatestReport(string attachedToEntity, string attachedToKey)
        {
            IOrderedEnumerable<ReportInfo> reportsInfo = GetAll().Where(x => x.AttachedToEntity == attachedToEntity && x.AttachedToKey == attachedToKey && x.TypeOfReport?.ToLower() != "accessioning" && x.TypeOfReport?.ToLower() != "attachment")
                .OrderByDescending(x => x.DateReceived);

            // Finds the greatest DateReceived; ties are kept, so several reports can share the
            // latest flag.
            DateTime latestDate = DateTime.MinValue;
            foreach (ReportInfo x in reportsInfo)
            {
                if (x.DateReceived > latestDate)
                {
                    latestDate = x.DateReceived;
                }
            }

            foreach (ReportInfo x in reportsInfo)
            {
                if (x.DateReceived == latestDate)
                {
                    if (!x.IsLatest)
                    {
                        x.IsLatest = true;
                        // The record is passed as a JObject copy with RecordJournal false, so flag
                        // changes are not journalized.
                        Update(new ALDANIX.Business.Request.UpsertRequest() { Item = JObject.FromObject(x), RecordJournal = false });
                    }
                }
                else
                {
                    if (x.IsLatest)
                    {
                        x.IsLatest = false;
                        Update(new ALDANIX.Business.Request.UpsertRequest() { Item = JObject.FromObject(x), RecordJournal = false });
                    }
                }
            }

           
        }

        /// <summary>
        /// Matches AttachedToKey and type ignoring case, newest first. A null typeOfReport matches
        /// reports whose type is null, and a null id throws at ToUpper.
        /// </summary>
        public IEnumerable<ReportInfo> GetInfos(string id, string typeOfReport)
        {
            return GetAll().Where(x => x.AttachedToKey?.ToUpper() == id.ToUpper()).Where(x => x.TypeOfReport?.ToLower() == typeOfReport?.ToLower()).OrderByDescending(x => x.DateReceived);
        }

        public IEnumerable<ReportInfo> GetAllInfos(string entityID)
        {
            return Fetch(r => r.AttachedToKey == entityID);
        }

        /// <summary>
        /// Marks each report in turn on a thread-pool thread; awaiting the result waits for all of
        /// them. A null user does nothing.
        /// </summary>
        public async Task MarkReportsAsViewed(UserInfo user, List<ReportInfo> infos)
        {
            if (user == null)
                return;

            Func<UserInfo, List<ReportInfo>, bool> action = (u, reports) =>
            {
                foreach (ReportInfo info in reports)
                    MarkReportAsViewed(u, info);
                return true;
            };

            await Task.Run(() => action(user, infos));
        }

        /// <summary>
        /// Records that a user opened a report: adds the user once to ViewByUsers, appends a
        /// "Viewed" action, saves through UpdateInfo (so the save hooks run), stamps first-view
        /// times on the attached order or sample, and writes an audit-trail entry. With a null user
        /// nothing happens.
        /// </summary>
        private Task MarkReportAsViewed(UserInfo user, ReportInfo info)
        {
            if (user != null)
            {
                if (!info.ViewByUsers.Contains(user.Key))
                    info.ViewByUsers.Add(user.Key);

                if (!string.IsNullOrEmpty(info.FacilityKey))
                {
                    // The report's facility is added only for users associated with it; after that
                    // the report reads as viewed for everyone checking that facility.
                    if (!info.ViewByFacilities.Contains(info.FacilityKey) && user.AssociatedFacilities.Contains(info.FacilityKey))
                        info.ViewByFacilities.Add(info.FacilityKey);
                }

                // The "LimsConnect" name is used only when the user's AddressingName is null,
                // since user is non-null inside this block.
                info.Actions.Add(new ReportAction
                {
                    UserName = user?.AddressingName ?? "LimsConnect",
                    Stamp = DateTime.UtcNow,
                    Action = "Viewed"
                });

                UpdateInfo(info);
                if (info.TypeOfReport?.ToLower() == "final")
                {
                    // Any entity whose name ends in "order" qualifies. Its JSON form is updated
                    // only if it has a dateFinalReportViewed field that is still null, so the
                    // first view of a final report is kept.
                    if (info.AttachedToEntity.ToLower().EndsWith("order"))
                    {
                        JObject j = Entities.GetAsJObject(info.AttachedToEntity, info.AttachedToKey);
                        if (j.ContainsKey("dateFinalReportViewed"))
                        {
                            if (!((DateTime?)j["dateFinalReportViewed"]).HasValue)
                            {
                                j["dateFinalReportViewed"] = DateTime.UtcNow;
                                Entities.AddOrUpdateNoJournal(info.AttachedToEntity, j);
                            }
                        }
                    }
                }
                else if (info.TypeOfReport?.ToLower() != "accessioning" && info.AttachedToEntity.ToLower() == "testorder")
                {
                    // Other non-accessioning reports on a "testorder" entity record the first view
                    // in DateOtherReportViewed; later views leave it unchanged.
                    TestOrderInfo order = (TestOrderInfo)Entities.Get(info.AttachedToEntity, info.AttachedToKey);
                    if (!order.DateOtherReportViewed.HasValue)
                    {
                        order.DateOtherReportViewed = DateTime.UtcNow;
                        Entities.AddOrUpdateNoJournal(info.AttachedToEntity, order);
                    }
                }

                // For non-portal sample reports the first view is stamped through AddOrUpdate,
                // which, unlike the order updates above, is not the no-journal variant.
                if (!info.IsPortalReport && info.AttachedToEntity.ToLower() == "sample")
                {
                    SampleInfo sample = (SampleInfo)Entities.Get(info.AttachedToEntity, info.AttachedToKey);
                    if (!sample.DateReportViewed.HasValue)
                    {
                        sample.DateReportViewed = DateTime.UtcNow;
                        Entities.AddOrUpdate(info.AttachedToEntity, sample);
                    }
                }

                // An audit entry is written on every view, including repeat views, carrying the
                // report key, the entity key and the report type.
                Entities.AddOrUpdate(
                    "AuditTrail",
                    new AuditTrailInfo
                    {
                        UserName = user?.UserName,
                        Action = "Report Viewed",
                        Data = JObject.FromObject(new { id = info.Key, entityId = info.AttachedToKey, typeOfReport = info.TypeOfReport }).ToString()
                    }
                    );
            }
            return null;
        }

        /// <summary>
        /// Dispatches on ServiceToUse. An unrecognised value returns a null Task rather than a
        /// completed one, so a caller that awaits it fails.
        /// </summary>
        public Task<byte[]> GetReportBytes(ReportInfo info, CancellationToken cancellationToken)
        {
            switch (Settings.ReportingSettings.ServiceToUse.ToLower())
            {
                case "local":
                    return GetReportFromLocal(info);

                case "azure":
                    return AzureGetReport(info);

                case "aws":
                    return AWSGetReport(info, cancellationToken);

                default:
                    return null;
            }
        }
        /// <summary>
        /// Only Azure yields a URL: a temporary access link. The local and aws cases return a
        /// completed task holding null, and an unrecognised value returns a null Task.
        /// </summary>
        public Task<string> GetReportUrl(UserInfo user, ReportInfo info, bool logReportViewed = true)
        {
            switch (Settings.ReportingSettings.ServiceToUse.ToLower())
            {
                case "local":
                    return Task.FromResult<string>(null);

                case "azure":
                    if (logReportViewed)
                    {
                        // Marking the view is started and not awaited, so errors while saving the
                        // view do not reach the caller and the URL does not wait on them.
                        Task.Run(() => MarkReportAsViewed(user, info));
                    }
                    return GetReportFromAzure(info);

                case "aws":
                    return Task.FromResult<string>(null);

                default:
                    return null;
            }
        }

        /// <summary>
        /// The view is recorded on a separate, unawaited task while the bytes are fetched, so the
        /// download does not wait on the record updates.
        /// </summary>
        public Task<byte[]> GetReportFile(UserInfo user, ReportInfo info, bool logReportViewed = true, CancellationToken cancellationToken = default)
        {
            if (logReportViewed)
            {
                Task.Run(() => MarkReportAsViewed(user, info));
            }
            return GetReportBytes(info, cancellationToken);
        }

        /// <summary>
        /// Returns the newest report for the key by DateReceived whose type is neither
        /// "Accessioning" nor "Attachment". These are compared case-sensitively here, unlike the
        /// lowercase checks in SetLatestReport.
        /// </summary>
        public ReportInfo GetLastInfo(string entityKey)
        {
            foreach (ReportInfo rinfo in Fetch(r => r.AttachedToKey == entityKey).OrderByDescending(x => x.DateReceived))
            {
                if (rinfo.TypeOfReport != "Accessioning" && rinfo.TypeOfReport != "Attachment")
                    return rinfo;
            }

            return null;
        }
        /// <summary>
        /// Returns the newest report for the key that has IsPortalReport set, or null if none.
        /// </summary>
        public ReportInfo GetLastPortalInfo(string entityKey)
        {
            foreach (ReportInfo rinfo in Fetch(r => r.AttachedToKey == entityKey).OrderByDescending(x => x.DateReceived))
            {
                if (rinfo.IsPortalReport)
                    return rinfo;
            }

            return null;
        }

        public ReportInfo FindInfo(string key)
        {
            return Find(key);
        }

        public void RemoveInfo(string key)
        {
            Remove(key.ToUpper());
        }

        /// <summary>
        /// Goes through AddOrUpdate, so FixInfo, PrepareNotification and SetLatestReport run for
        /// every update.
        /// </summary>
        public void UpdateInfo(ReportInfo item)
        {
            AddOrUpdate(item);
        }

        /// <summary>
        /// The template name is the client code in uppercase, or a fixed placeholder name when no
        /// client code is configured; building the PDF itself is left to the extension service.
        /// </summary>
        public Task<byte[]> CreatePdfReport(object reportableItem)
        {
            ReportCreationRequest r = new ReportCreationRequest { DataObject = reportableItem };
            if (Settings.ClientCode == null)
                r.Template = "NO_STATE_CODE_CONFIGURED";
            else
                r.Template = Settings.ClientCode.ToUpper();

            return Extensions.CreatePdf(r);
        }

        public class FacilityReportsAsNeverNewStamp
        {
            public string FacilityKey { get; set; }
            public DateTime ToStamp { get; set; }
        }

        /// <summary>
        /// Marks a facility's reports as IsOld when their CreationDate is at or before ToStamp
        /// (inclusive). IsOld removes them from every unread count and filter above. Only changed
        /// records are written, without a journal entry, and the method returns true once the loop
        /// completes.
        /// </summary>
        public bool SetFacilityReportsAsNeverNew(FacilityReportsAsNeverNewStamp info)
        {
            //Recieved On that Date      actually Created On that Date  ;  mark those only..
            foreach (ReportInfo rinfo in Fetch(x => x.FacilityKey == info.FacilityKey))
            {
                if (rinfo.CreationDate <= info.ToStamp)
                {
                    if (!rinfo.IsOld)
                    {
                        rinfo.IsOld = true;
                        Update(new ALDANIX.Business.Request.UpsertRequest() { Item = JObject.FromObject(rinfo), RecordJournal = false });
                    }
                }
            }

            return true;
        }

        public Task<byte[]> GenerateQRCode(string key)
        {
            // The whole URL, including scheme and slashes, is URL-encoded before it is handed to
            // the QR generator.
            string url = System.Net.WebUtility.UrlEncode(SessionManager.GetBaseUrl() + "/Reporting/ReportQRCode/" + key);
            return Extensions.GetQRCode(url);
        }

        /// <summary>
        /// Runs only for a new report (Find still returns null before the first save) of type
        /// "final" in any case. For each enabled FINAL_REPORT preference it queues one notification
        /// that runs TestOrder's SendSummaryNotification, unless a pending notification already
        /// exists for that preference. This way repeated final reports do not stack duplicate
        /// pending summaries.
        /// </summary>
        public void PrepareNotification(ReportInfo report)
        {
            if (Find(report.Key) == null)
            {
                if (report.TypeOfReport?.ToLower() == "final")
                {
                    //See if there is a notification for "SendSummaryNotification" and if not add a new one
                    IEnumerable<NotificationPreferenceInfo> notifPrefs = Entities.Lookup("NotificationPreference", new List<FieldFilterInfo>() {
                        new FieldFilterInfo(){FieldName="Event", Operator = FilterOperator.EQUAL, Values = new List<object>(){NotificationEvent.FINAL_REPORT } },
                        new FieldFilterInfo(){FieldName="Enabled", Operator = FilterOperator.EQUAL, Values = new List<object>(){true } }
                    }).Select(t => (NotificationPreferenceInfo)t);

                    foreach (var np in notifPrefs)
                    {
                        var existing = Entities.Lookup("Notification", new List<FieldFilterInfo>() {
                        new FieldFilterInfo(){FieldName="NotificationPreferenceKey", Operator = FilterOperator.EQUAL, Values = new List<object>(){np.Key } },
                        new FieldFilterInfo(){FieldName="Status", Operator = FilterOperator.EQUAL, Values = new List<object>(){NotificationStatus.PENDING } }
                    }).Select(t => (NotificationInfo)t);

                        if (!existing.Any())
                        {
                            Notifications.AddNotification(new Dictionary<string, string>(), np, null, "TestOrder", nameof(TestOrderRepository.SendSummaryNotification));
                        }
                    }



                }
            }
        }
        #endregion

        #region Data updates

        /// <summary>
        /// One-time migrations run at startup. Each writes a marker file with the completion time
        /// in the entity folder; deleting that marker makes it run again on the next start.
        /// </summary>
        public void DoDataUpdates()
        {
            AddReportingFieldsUpdate();
            EncryptReports();
        }

        /// <summary>
        /// Copies FacilityKey from the job onto each report attached to the "Job" entity, so the
        /// facility-based read filters work for job reports. Each save goes through AddOrUpdate and
        /// so runs the save hooks.
        /// </summary>
        private void AddReportingFieldsUpdate()
        {
            string filePath = Path.Combine(StorageLocation, "ReportingFieldsUpdate.Done");
            if (File.Exists(filePath))
                return;

            IEnumerable<ReportInfo> rInfos = GetAll();
            var jobRepo = Services.GetRequiredService<ALDANIX.Repository.quaroMex.Environmental.JobRepository>();
            foreach (ReportInfo rInfo in rInfos)
            {
                if (!(rInfo.AttachedToEntity != "Job"))
                {
                    ALDANIX.Business.Entity.Environmental.JobInfo jInfo = jobRepo.Find(rInfo.AttachedToKey);
                    if (jInfo != null)
                    {
                        rInfo.FacilityKey = jInfo.FacilityKey;
                        AddOrUpdate(rInfo);
                    }
                }
            }

            // The marker is written only after the loop, so if the loop throws the update runs
            // again on the next startup.
            FileCache.DumpToFile(filePath, DateTime.Now.ToString());
        }

        /// <summary>
        /// Encrypts every plaintext .pdf under the entity's cache folder, including the TEMP
        /// subfolder, and searches subfolders recursively. The encrypted copy gets the .encrypted
        /// extension next to the original.
        /// </summary>
        private void EncryptReports()
        {
            string filePath = Path.Combine(StorageLocation, "EncryptReports.Done");
            if (File.Exists(filePath))
                return;

            foreach (string fileName in Directory.EnumerateFiles(StorageLocation, "*.pdf", SearchOption.AllDirectories))
            {
                string updated = Path.ChangeExtension(fileName, ENCRYPTED_FILE_EXTENSION);
                byte[] reportBytes = File.ReadAllBytes(fileName);
                AESHMAC512.SaveEncryptedFile(updated, reportBytes, ENCKEYS["cryptKey"], ENCKEYS["authKey"]);
                // The plaintext file is deleted only after its encrypted copy has been saved, so
                // an interrupted run leaves the remaining PDFs for the next attempt.
                File.Delete(fileName);
            }
            FileCache.DumpToFile(filePath, DateTime.Now.ToString());
        }

        #endregion

        #region Local file system storage

        /// <summary>
        /// Assigns a storage path if the record has none, writes the bytes encrypted under
        /// ReportStorageLocation, and clears the bytes in every case, even when there was nothing
        /// to write.
        /// </summary>
        private void StoreReportLocal(ReportInfo info)
        {
            if (string.IsNullOrEmpty(info.StorageLocation))
                SetupLocalStorageLocation(info);

            if (info.AttachmentFileBytes != null && info.AttachmentFileBytes.Length != 0)
            {
                // HANDLE THE ADDITION OF THE FILE
                string filePath = Path.Combine(Settings.ReportingSettings.ReportStorageLocation, info.StorageLocation);
                // The stored path may end in .pdf or already in .encrypted; ChangeExtension gives
                // the same encrypted file name either way.
                string updated = Path.ChangeExtension(filePath, ENCRYPTED_FILE_EXTENSION);
                string dir = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                AESHMAC512.SaveEncryptedFile(updated, info.AttachmentFileBytes, ENCKEYS["cryptKey"], ENCKEYS["authKey"]);
            }

            info.AttachmentFileBytes = null;
        }

        /// <summary>
        /// Replaces every character that is invalid in a file name on the current platform, or in
        /// an S3 key, with '_'. Example: "Lab/Report" becomes "Lab_Report", since '/' is invalid in
        /// a file name on every platform.
        /// </summary>
        private string MakeFileFriendly(string fileName)
        {
            foreach (char invalidFileNameChar in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(invalidFileNameChar, '_');
            }

            foreach (char invalidS3KeyChar in AWSS3Extensions.GetInvalidS3KeyChars())
            {
                fileName = fileName.Replace(invalidS3KeyChar, '_');
            }

            return fileName;
        }

        /// <summary>
        /// Runs synchronously and wraps the result in a completed task. Possible outcomes: an empty
        /// byte array when the record has no storage path, the decrypted .encrypted file when it
        /// exists, or otherwise the plain file, whose read throws if it is also missing.
        /// </summary>
        private async Task<byte[]> GetReportFromLocal(ReportInfo info)
        {
            return await Task.FromResult((new Func<ReportInfo, byte[]>((ri) =>
            {
                ReportingSettings settings = Settings.ReportingSettings;
                string filePath = ri.StorageLocation;
                string updated;

                if (string.IsNullOrEmpty(ri.StorageLocation))
                {
                    // A final TestOrder report with no stored file clears HasFinalReport on the
                    // order, so the order no longer claims to have a final report.
                    if (ri.AttachedToEntity == "TestOrder" && ri.TypeOfReport.ToLower() == "final")
                    {
                        TestOrderInfo order = TestOrders.Find(ri.AttachedToKey);
                        if (order.HasFinalReport == true)
                        {
                            order.HasFinalReport = false;
                            TestOrders.AddOrUpdate(order, false);
                        }
                    }

                    return new byte[0];
                }

                //HANDLE MISSING PATHS (should apply to local only.)
                if (ri.StorageLocation.Contains(":") || ri.StorageLocation.Contains(@"\\"))
                {
                    // Legacy Report Record, Update to fit new format
                    // Update Record for the System
                    ri.StorageLocation = ri.StorageLocation.ToLower().Replace(settings.ReportStorageLocation.ToLower() + "\\", "");

                    // Legacy absolute paths are rewritten relative to the root (for example root
                    // "C:\root" and stored "C:\root\a\b.pdf" give "a\b.pdf") and saved. This read
                    // still uses the original absolute path in filePath.
                    AddOrUpdate(ri);
                }
                else
                {
                    filePath = Path.Combine(settings.ReportStorageLocation, ri.StorageLocation);
                }

                updated = Path.ChangeExtension(filePath, ENCRYPTED_FILE_EXTENSION);

                // The encrypted file takes priority; the plain file is read only for reports not
                // yet encrypted.
                if (File.Exists(updated))
                {
                    return AESHMAC512.LoadDecryptedFile(updated, ENCKEYS["cryptKey"], ENCKEYS["authKey"]);
                }
                else
                {
                    return File.ReadAllBytes(filePath);
                }
            })).Invoke(info));
        }

        /// <summary>
        /// Builds a nested folder path from the first run of digits in the key, written in
        /// hexadecimal with one folder per hex digit. Example: "x300y" gives 300, which is 0x12c,
        /// so the path is 1, 2, c joined by the platform separator. A key with no digits, or with a
        /// digit run too large for a long, makes Convert.ToInt64 throw.
        /// </summary>
        private string GetPathBinary(string key)
        {
            long id = Convert.ToInt64(Regex.Match(key, @"\d+").Value);
            StringBuilder sb = new StringBuilder();
            string converted = Convert.ToString(id, 16);
            for (int i = 0; i <= converted.Length - 1; i++)
            {
                sb.Append(Path.DirectorySeparatorChar, 1);
                sb.Append(converted[i], 1);
            }
            // Each digit is preceded by a separator, so the first character is a separator and is
            // removed here.
            return sb.ToString().Remove(0, 1);  //Remove the leading separator
        }

        /// <summary>
        /// Picks a random hex folder path under ReportStorageLocation, creates it, and names the
        /// file from the sanitized report name with the .encrypted extension. The resulting
        /// relative path goes into info.StorageLocation.
        /// </summary>
        public void SetupLocalStorageLocation(ReportInfo info)
        {
            string rootReportLocation = Settings.ReportingSettings.ReportStorageLocation;
            string path = GetPathBinary(Guid.NewGuid().ToString());

            //Determine if the directory exists
            string curPath = Path.Combine(rootReportLocation, path);
            if (!Directory.Exists(curPath))
            {
                Directory.CreateDirectory(curPath);
            }

            //Build a unique file name for the report
            string friendlyFileName = info.Name ?? "";
            friendlyFileName = MakeFileFriendly(friendlyFileName);
            string friendlyFileNameEncrypted = Path.ChangeExtension(friendlyFileName, ENCRYPTED_FILE_EXTENSION);
            var fileName = Path.Combine(curPath, friendlyFileNameEncrypted);

            int count = 0;
            // Name clashes get a counter prefix built from the base encrypted name each time.
            // Example: "Report.pdf" becomes "Report.encrypted", then "(1) Report.encrypted", then
            // "(2) Report.encrypted" until a free name is found.
            while (File.Exists(fileName))
            {
                count++;
                friendlyFileName = $"({count}) {friendlyFileNameEncrypted}";
                fileName = Path.Combine(rootReportLocation, path, friendlyFileName);
            }

            info.StorageLocation = Path.Combine(path, friendlyFileName);
        }

        /// <summary>
        /// Deletes the file at the stored path exactly as written, resolving relative paths against
        /// ReportStorageLocation and using absolute ones as they are, without changing the
        /// extension. Any error, including a missing file, is ignored.
        /// </summary>
        private void DeleteLocalReport(ReportInfo info)
        {
            try
            {
                string filePath = string.Empty;

                if (!info.StorageLocation.Contains(":") && !info.StorageLocation.Contains(@"\\"))
                {
                    filePath = Path.Combine(Settings.ReportingSettings.ReportStorageLocation, info.StorageLocation);
                }
                else
                {
                    filePath = info.StorageLocation;
                }
                File.Delete(filePath);
            }
            catch
            {
                //Don't care if the file wasn't found.
            }
        }

        #endregion

        #region Microsoft Azure cloud storage

        /// <summary>
        /// Created on first use from the reporting settings and reused afterwards.
        /// </summary>
        private AzureConnector Azure { get; set; }

        /// <summary>
        /// Assigns a blob path if needed and appends the bytes there, blocking until the upload
        /// finishes. No AESHMAC512 encryption is applied on this path, unlike local and S3 storage.
        /// The bytes are then cleared.
        /// </summary>
        private void StoreReportAzure(ReportInfo info)
        {
            if (string.IsNullOrEmpty(info.StorageLocation))
                SetupAzureStorageLocation(info);

            if (info.AttachmentFileBytes != null && info.AttachmentFileBytes.Length != 0)
            {
                if (Azure == null)
                {
                    Azure = new AzureConnector(Settings.ReportingSettings);
                }

                string fileLocation = info.StorageLocation;

                Azure.AppendFile(info.AttachmentFileBytes, fileLocation).GetAwaiter().GetResult();
            }

            info.AttachmentFileBytes = null;
        }

        public void SetupAzureStorageLocation(ReportInfo info)
        {
            string ext = Path.GetExtension(info.Name);
            // Example: a report named "Final.pdf" gets the path "<AttachedToKey>/<uppercase
            // GUID>.pdf", so blobs are grouped under the entity key and keep the original
            // extension.
            string newPath = info.AttachedToKey + "/" + Guid.NewGuid().ToString().ToUpper() + ext;

            info.StorageLocation = newPath;
        }

        private async Task<string> GetReportFromAzure(ReportInfo info)
        {
            if (Azure == null)
            {
                Azure = new AzureConnector(Settings.ReportingSettings);
            }
            // The link offers the download under a readable name made of the entity key and report
            // type, while the blob keeps its GUID name.
            string userFriendlyFileName = info.AttachedToKey + "-" + info.TypeOfReport + ".pdf";
            return await Azure.GetTempAccessUrl(info.StorageLocation, userFriendlyFileName);
        }

        private async Task<byte[]> AzureGetReport(ReportInfo info)
        {
            if (Azure == null)
            {
                Azure = new AzureConnector(Settings.ReportingSettings);
            }
            return await Azure.DownloadFile(info.StorageLocation);
        }
        #endregion

        #region Amazon storage

        /// <summary>
        /// The client and BucketName are set together by CreateAWSConnection; a null client means
        /// no connection has been made yet.
        /// </summary>
        private IAmazonS3 AWS { get; set; }

        private string BucketName { get; set; }

        /// <summary>
        /// Reads a report from S3. A failed connection falls back to the local file. Otherwise the
        /// object key is derived, any legacy unencrypted object is migrated first, and the download
        /// is decrypted. Any S3 or other error is logged and the local copy is used instead, which
        /// also uploads it to S3 again.
        /// </summary>
        private async Task<byte[]> AWSGetReport(ReportInfo info, CancellationToken cancellationToken)
        {
            byte[] bytes = new byte[0];
            try
            {
                if (AWS == null)
                {
                    if (!CreateAWSConnection())
                    {
                        return await GetReportFromLocal(info);
                    }
                }

                string key = BuildAwsKey(info);
                // Runs first so that a report stored only under the old .pdf key is present under
                // the encrypted key before it is read.
                await TryMigrateToEncrypted(BucketName, info, cancellationToken);

                using (TransferUtility fileTransferUtility = new TransferUtility(AWS))
                {

                    try
                    {
                        using (Stream st = await fileTransferUtility.OpenStreamAsync(BucketName, key))
                        {
                            using (MemoryStream ms = new MemoryStream())
                            {
                                await st.CopyToAsync(ms);
                                return AESHMAC512.LoadDecryptedBytes(ms.ToArray(), ENCKEYS["cryptKey"], ENCKEYS["authKey"]);
                            }
                        }
                    }
                    catch (AmazonS3Exception ex) when (ex.ErrorCode == "NotFound" || ex.ErrorCode == "NoSuchKey")
                    {
                        // A missing object is the expected case after a failed upload, when the
                        // file was kept locally; the recovery reads it from disk and uploads it
                        // again.
                        LogAwsS3RetrievalError(ex, info);

                        return await RecoverFromLocal(info);
                    }
                }

                
            }
            catch (AmazonS3Exception ex)
            {
                // Other S3 errors, including those from the migration checks, take the same
                // recovery path.
                LogAwsS3RetrievalError(ex, info);

                return await RecoverFromLocal(info);
            }
            catch (Exception ex)
            {
                LogAwsS3RetrievalError(ex, info);

                return await RecoverFromLocal(info);
            }
        }

        /// <summary>
        /// Reads the local file and, if bytes came back, stores them to S3 with deleteFromLocal
        /// set, so a successful upload removes the local copy. An empty array skips the upload
        /// because StoreReportAWS ignores zero-length payloads. Any failure is logged and returns
        /// null.
        /// </summary>
        private async Task<byte[]> RecoverFromLocal(ReportInfo info)
        {
            try
            {
                byte[] bytes = await GetReportFromLocal(info);
                if (bytes != null)
                {
                    info.AttachmentFileBytes = bytes;
                    StoreReportAWS(info, true);
                }
                return bytes;
            }
            catch (Exception ex1)
            {
                Logger.LogError("Error trying to recover a report!\nError: " + ex1.Message + "\nStack: ReportRepository.RecoverFromLocal\nFullStack: " + ex1.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Uses the local-style folder path as the S3 key suffix. When the connection or the upload
        /// fails, the bytes are written to local encrypted storage instead, so the report is not
        /// lost. The local copy is deleted only after a successful upload and only when
        /// deleteFromLocal is set.
        /// </summary>
        private void StoreReportAWS(ReportInfo info, bool deleteFromLocal = false)
        {
            if (string.IsNullOrEmpty(info.StorageLocation))
                SetupLocalStorageLocation(info);

            if (info.AttachmentFileBytes != null && info.AttachmentFileBytes.Length != 0)
            {
                if (AWS == null)
                {
                    if (!CreateAWSConnection())
                    {
                        StoreReportLocal(info);
                        // StoreReportLocal clears AttachmentFileBytes itself, so returning early
                        // here still leaves the record without its payload.
                        return;
                    }
                }

                bool success = AWSUploadReportAsync(info).GetAwaiter().GetResult();

                if (!success)
                {
                    StoreReportLocal(info);
                    return;
                }

                if (deleteFromLocal)
                    DeleteLocalReport(info);
            }

            info.AttachmentFileBytes = null;
        }

        private bool CreateAWSConnection()
        {
            try
            {
                // Reads the "RegionEndpoint", "Secret", "KeyId", "BucketName" and optional
                // "ServiceURL" entries. A missing required entry throws, and the catch below turns
                // that into a false result.
                Dictionary<string, string> S3Info = Settings.ReportingSettings.ReportingServiceSettings;

                // An unrecognised region name keeps this default.
                RegionEndpoint regionEndpoint = RegionEndpoint.USEast1;
                switch (S3Info["RegionEndpoint"].ToLower())
                {
                    case "useast1":
                        regionEndpoint = RegionEndpoint.USEast1;
                        break;

                    case "useast2":
                        regionEndpoint = RegionEndpoint.USEast2;
                        break;

                    case "uswest1":
                        regionEndpoint = RegionEndpoint.USWest1;
                        break;

                    case "uswest2":
                        regionEndpoint = RegionEndpoint.USWest2;
                        break;

                    case "usgovcloudeast1":
                        regionEndpoint = RegionEndpoint.USGovCloudEast1;
                        break;

                    case "usgovcloudwest1":
                        regionEndpoint = RegionEndpoint.USGovCloudWest1;
                        break;
                }

                string secret = S3Info["Secret"];
                // Values with more than three '!' characters are passed through
                // TK5Cryptography.DecodeString; others are used as written.
                if (secret.Count(c => c == '!') > 3)
                {
                    secret = TK5Cryptography.DecodeString(secret);
                }
                string keyId = S3Info["KeyId"];
                if (keyId.Count(c => c == '!') > 3)
                {
                    keyId = TK5Cryptography.DecodeString(keyId);
                }

                AmazonS3Config config = new AmazonS3Config { RegionEndpoint = regionEndpoint };
                // With a ServiceURL the config is replaced completely, so the region chosen above
                // is dropped. Path-style addressing is used, and request checksums are calculated
                // only when an operation requires them.
                if (S3Info.ContainsKey("ServiceURL"))
                    config = new AmazonS3Config { ServiceURL = S3Info["ServiceURL"], ForcePathStyle = true, RequestChecksumCalculation = Amazon.Runtime.RequestChecksumCalculation.WHEN_REQUIRED };

                BucketName = S3Info["BucketName"];
                // When both credentials are empty the client is built from the config alone, which
                // lets the SDK resolve credentials in its default way.
                if (string.IsNullOrEmpty(secret) && string.IsNullOrEmpty(keyId))
                {
                    AWS = new AmazonS3Client(config);
                }
                else
                {
                    AWS = new AmazonS3Client(keyId, secret, config);
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("Error while trying to connect with AWS Storage:\nError: " + ex.Message + "\nStack: ReportRepository.CreateAWSConnection\nException: " + ex.ToString());
                return false;
            }
        }

        private string BuildAwsKey(ReportInfo info)
        {
            // Example: client code "ABC" and StorageLocation "1\2\c\Report.pdf" give
            // "ABC/1/2/c/Report.encrypted". Every ".pdf" in the path is replaced, matching case,
            // and paths already ending in .encrypted are left as they are.
            return $"{Settings.ClientCode}/{info.StorageLocation.Replace('\\', '/')
                    .Replace(".pdf", ENCRYPTED_FILE_EXTENSION)}";
        }

        /// <summary>
        /// Uses a metadata request to test for the object without downloading it. A 404 means
        /// false; any other S3 error is rethrown. The client must already be connected.
        /// </summary>
        public async Task<bool> CheckS3FileExists(string key, string bucketName, CancellationToken cancellationToken)
        {
            try
            {
                GetObjectMetadataRequest request = new GetObjectMetadataRequest
                {
                    BucketName = bucketName,
                    Key = key
                };
                await AWS.GetObjectMetadataAsync(request);
                return true;
            }
            catch (AmazonS3Exception ex)
            {
                if (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return false;
                }
                else
                {
                    throw;
                }
            }
        }

        private async Task<bool> AWSUploadReportAsync(ReportInfo info)
        {
            try
            {
                string key = BuildAwsKey(info);

                using (TransferUtility fileTransferUtility = new TransferUtility(AWS))
                {
                    using (var originalBytesStream = new MemoryStream(info.AttachmentFileBytes))
                    {
                        // The whole payload is encrypted in memory with the same keys that
                        // AWSGetReport uses to decrypt, then uploaded from a memory stream.
                        byte[] encryptedDataBaytes = AESHMAC512.EncryptToBytes(info.AttachmentFileBytes, ENCKEYS["cryptKey"], ENCKEYS["authKey"]);
                        using (var uploadStream = new MemoryStream(encryptedDataBaytes))
                        {
                            await fileTransferUtility.UploadAsync(uploadStream, BucketName, key);
                        }
                    }
                }
                // Any failure is logged and reported as false, which makes StoreReportAWS fall
                // back to local storage.
                return true;
            }
            catch (AmazonS3Exception ex)
            {
                Logger.LogError("Error encountered uploading a report to AWS Storage!\nError: " + ex.Message + "\nStack: ReportRepository.AWSUploadReportAsync");
                return false;
            }
            catch (Exception ex)
            {
                Logger.LogError("Error encountered uploading a report to AWS Storage!\nError: " + ex.Message + "\nStack: ReportRepository.AWSUploadReportAsync");
                return false;
            }
        }
        #endregion

        #region Temp file methods

        private DateTime UpdateStamp = DateTime.MinValue;
        /// <summary>
        /// Static and in memory only, so shared links are common to all instances and are lost when
        /// the process restarts.
        /// </summary>
        private static ConcurrentDictionary<string, TempLink> _tempSharedLinks;
        private static ConcurrentDictionary<string, SharedReportsInfo> _sharedRecords;

        /// <summary>
        /// Writes the bytes to a random 32-character hex name with a .pdf extension and returns
        /// that name without the extension; it is the key for GetTempReportPath and
        /// GetTempReportBytes. The file is removed by the cleanup once 15 minutes have passed since
        /// it was written.
        /// </summary>
        public async Task<string> WriteToTemp(byte[] bytes, CancellationToken cancellationToken)
        {
            string tempBaseName = Guid.NewGuid().ToString().Replace("-", "");
            string reportName = tempBaseName + ".pdf";
            await File.WriteAllBytesAsync(Path.Combine(TempFolder, reportName), bytes, cancellationToken);
            return tempBaseName;
        }
        public string GetTempReportPath(string tempKey)
        {
            string reportName = tempKey + ".pdf";
            return Path.Combine(TempFolder, reportName);
        }
        public async Task<byte[]> GetTempReportBytes(string tempKey, CancellationToken cancellationToken)
        {
            string reportName = tempKey + ".pdf";
            return await File.ReadAllBytesAsync(Path.Combine(TempFolder, reportName), cancellationToken);
        }
        private void WipeTemp()
        {
            foreach (string file in Directory.EnumerateFiles(TempFolder))
            {
            }
        }

        /// <summary>
        /// Holding the timer in a field keeps it referenced, since an unreferenced
        /// System.Threading.Timer can be garbage-collected and stop firing.
        /// </summary>
        private Timer _tempCleanupTimer;

        //Uses a timer to remove all temporary reports that have been cached
        private void CleanUpTempFolderEvery15()
        {
            // The first callback fires 15 minutes after startup and then every 15 minutes on a
            // thread-pool thread; AfterStartup also runs one cleanup straight away.
            Timer t = new Timer(new TimerCallback(CleanUpTempFolder));
            DateTime now = DateTime.Now;
            DateTime fifteenAfter = DateTime.Now.AddMinutes(15);

            TimeSpan ts15Min = fifteenAfter - now;
            t.Change(ts15Min, new TimeSpan(0, 15, 0));
            _tempCleanupTimer = t;
        }

        private void CleanUpTempFolder(object state)
        {
            //1) Iterate files removing as needed
            foreach (string file in Directory.EnumerateFiles(TempFolder))
            {
                try
                {
                    // A file is deleted once 15 minutes have passed since its last write, using
                    // local time. Files that are locked or already gone are skipped until the next
                    // run.
                    if (File.GetLastWriteTime(file).AddMinutes(15) < DateTime.Now)
                    {
                        File.Delete(file);
                    }
                }
                catch {
                    //ignore file errors
                }
            }

            //2) If we have been running awhile, collect garbage as well
            int counter = 0;
            // Adds collection counts for generations 0 up to, but not including, MaxGeneration.
            // Example: 90 gen-0 plus 15 gen-1 collections gives 105. Because these counts only
            // grow over the process lifetime, once past 100 every later cleanup forces a full
            // collection.
            for (int i = 0; i < System.GC.MaxGeneration; i++)
            {
                counter += System.GC.CollectionCount(i);
            }

            if (counter > 100)
            {
                System.GC.Collect();
            }
        }

        /// <summary>
        /// Resolves the report's file on disk: relative paths are joined to ReportStorageLocation,
        /// while legacy absolute paths are rewritten relative and saved but used as they are for
        /// this call. The encrypted file wins over the plain one, and a FileNotFoundException is
        /// thrown when neither exists.
        /// </summary>
        public string GetLocalReportPath(ReportInfo info)
        {
            ReportingSettings settings = Settings.ReportingSettings;
            string filePath = info.StorageLocation;

            if (!info.StorageLocation.Contains(":") && !info.StorageLocation.Contains(@"\\"))
            {
                filePath = Path.Combine(settings.ReportStorageLocation, info.StorageLocation);
            }
            else
            {
                info.StorageLocation = info.StorageLocation.ToLower().Replace(settings.ReportStorageLocation.ToLower() + "\\", "");
                AddOrUpdate(info);
            }

            string updated = Path.ChangeExtension(filePath, ENCRYPTED_FILE_EXTENSION);
            if (File.Exists(updated))
                return updated;

            if (File.Exists(filePath))
                return filePath;

            throw new FileNotFoundException("Can't find report file. " + filePath);
        }

        /// <summary>
        /// Moves a local report file to S3. It returns true when S3 already holds an identical copy
        /// or after a verified upload, and false when no connection can be made or the uploaded
        /// copy's hash differs. The local file is deleted only after the S3 hash matches the local
        /// one.
        /// </summary>
        public async Task<bool> MoveReportToAwsAsync(ReportInfo info, CancellationToken cancellationToken)
        {
            if (AWS == null)
            {
                if (!CreateAWSConnection())
                {
                    return false;
                }
            }

            // The local file is uploaded byte for byte with no re-encryption, so a .encrypted file
            // arrives already encrypted, in the form AWSGetReport decrypts.
            string localReportPath = GetLocalReportPath(info);
            string awsKey = BuildAwsKey(info);
            string localFileSha = "";
            string s3FileSha = "_";

            // Check consistency of localReportPath and awsKey
            bool s3FileExists = await CheckS3FileExists(awsKey, BucketName, cancellationToken);
            localFileSha = CalculateSha512FromLocalFile(info);


            if (s3FileExists && !File.Exists(localReportPath))
            {
                throw new FileNotExistOnLocalStorageException("Can't find file " + localReportPath + ". Exists on AWS with key " + awsKey);
            }
            else if (!File.Exists(localReportPath))
            {
                throw new FileNotFoundException("Can't find file " + localReportPath);
            }

            // Same hash means the object already matches and nothing is uploaded; the local file
            // is kept in this case.
            if (s3FileExists)
            {
                // Compare existing file's sha 
                s3FileSha = await CalculateSha512FromS3(info);
                if (localFileSha.Equals(s3FileSha, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
                else
                {
                    // Delete old report
                    await DeleteS3FileByKey(awsKey);
                }
            }

            // upload and calculate sha
            using (TransferUtility fileTransferUtility = new TransferUtility(AWS))
            {
                // Uploads straight from the file path under the key BuildAwsKey derives, replacing
                // the object deleted above when the hashes differed.
                await fileTransferUtility.UploadAsync(localReportPath, BucketName, awsKey);


            }
            string s3FileLatestHash = await CalculateSha512FromS3(info);

            // Hashing the object again after upload confirms it arrived intact before the local
            // copy is removed.
            if (!localFileSha.Equals(s3FileLatestHash, StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }
            else
            {
                DeleteLocalReport(info);
            }
            return true;
        }

        private async Task DeleteS3FileByKey(string awsKey)
        {
            DeleteObjectRequest deleteObjectRequest = new DeleteObjectRequest
            {
                BucketName = BucketName,
                Key = awsKey
            };
            await AWS.DeleteObjectAsync(deleteObjectRequest);
        }

        /// <summary>
        /// Returns the SHA-512 of the local file as 128 uppercase hex characters.
        /// CalculateSha512FromS3 uses the same format, and the two are compared ignoring case.
        /// </summary>
        private string CalculateSha512FromLocalFile(ReportInfo info)
        {
            using (var stream = new FileStream(GetLocalReportPath(info), FileMode.Open))
            using (var bstream = new BufferedStream(stream))
            using (SHA512Managed sha = new SHA512Managed())
            {
                byte[] checksum = sha.ComputeHash(bstream);
                StringBuilder sb = new StringBuilder(2 * checksum.Length);
                foreach (byte b in checksum)
                {
                    sb.AppendFormat("{0:X2}", b);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Streams the object from S3 into the hash rather than holding it in memory, connecting
        /// first if needed; a failed connection throws.
        /// </summary>
        private async Task<string> CalculateSha512FromS3(ReportInfo info)
        {
            if (AWS == null)
            {
                if (!CreateAWSConnection())
                {
                    throw new Exception("Cant get aws connection");
                }
            }

            string key = BuildAwsKey(info);

            using (TransferUtility fileTransferUtility = new TransferUtility(AWS))
            using (var bstream = new BufferedStream(await fileTransferUtility.OpenStreamAsync(BucketName, key)))
            using (SHA512Managed sha = new SHA512Managed())
            {
                byte[] checksum = sha.ComputeHash(bstream);
                StringBuilder sb = new StringBuilder(2 * checksum.Length);
                foreach (byte b in checksum)
                {
                    sb.AppendFormat("{0:X2}", b);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Moves a legacy object stored under the .pdf key to the .encrypted key. Nothing happens
        /// when the encrypted key already exists or no legacy object exists. The legacy object
        /// itself is left in place; UpdateFileAndRemoveUnencryptedPdf deletes it later.
        /// </summary>
        private async Task TryMigrateToEncrypted(string bucketName, ReportInfo info, CancellationToken cancellationToken)
        {
            string s3key = BuildAwsKey(info);
            // The legacy key is the encrypted key with its extension swapped back to .pdf.
            string oldPdfName = s3key.Replace(ENCRYPTED_FILE_EXTENSION, ".pdf");
            bool encryptedFileExists = await CheckS3FileExists(s3key, bucketName, cancellationToken);
            bool s3FileExists = await CheckS3FileExists(oldPdfName, bucketName, cancellationToken);

            if (encryptedFileExists)
            {
                return;
            }
            else if (s3FileExists && !encryptedFileExists)
            {
                byte[] reportBytes = await getFileFromS3Response(oldPdfName, bucketName);

                // Plain PDF bytes are encrypted and uploaded through AWSUploadReportAsync, which
                // leaves them set on info.AttachmentFileBytes. Bytes without the PDF header are
                // treated as already encrypted and copied unchanged.
                if (CheckS3FileIsRawPdf(reportBytes))
                {
                    info.AttachmentFileBytes = reportBytes;
                    await AWSUploadReportAsync(info);
                }
                else
                {
                    using (TransferUtility fileTransferUtility = new TransferUtility(AWS))
                    using (var uploadStream = new MemoryStream(reportBytes))
                    {
                        await fileTransferUtility.UploadAsync(uploadStream, BucketName, s3key);
                    }
                }
            }
        }

        private bool CheckS3FileIsRawPdf(byte[] fileBytes)
        {
            byte[] pdfMagicBytes = new byte[] { 0x25, 0x50, 0x44, 0x46 };// Chars "%PDF"
            // Fewer than four bytes can never match, so they count as not a raw PDF.
            return fileBytes.Take(4).SequenceEqual(pdfMagicBytes);
        }

        /// <summary>
        /// Deletes the legacy .pdf object once its encrypted copy exists and decrypts to a real
        /// PDF. When only the legacy object exists it returns without doing anything. The client
        /// and BucketName must already be set by an earlier connection.
        /// </summary>
        public async Task UpdateFileAndRemoveUnencryptedPdf(ReportInfo info, CancellationToken cancellationToken)
        {
            string bucketName = this.BucketName;
            string key = this.BuildAwsKey(info);
            string oldPdfName = key.Replace(ENCRYPTED_FILE_EXTENSION, ".pdf");
            bool encryptedFileExists = await CheckS3FileExists(key, bucketName, cancellationToken);
            bool s3FileExists = await this.CheckS3FileExists(oldPdfName, bucketName, cancellationToken);

            if (!encryptedFileExists & s3FileExists)
            {
                return;
            }
            else
            {
                // Goes through AWSGetReport, which migrates, downloads and decrypts, so the header
                // check below tests the decrypted content of the encrypted object.
                byte[] reportBytes = await AWSGetReport(info, cancellationToken);

                // Both conditions are evaluated (non-short-circuit &). Deletion needs the
                // decrypted bytes to start with "%PDF" and the encrypted object to have existed
                // when checked above.
                if (CheckS3FileIsRawPdf(reportBytes) & encryptedFileExists)
                {
                    await this.AWS.DeleteObjectAsync(bucketName, oldPdfName);
                }
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Logs the report's Key and Name with the error so failed S3 reads can be traced to a
        /// record.
        /// </summary>
        private void LogAwsS3RetrievalError(Exception ex, ReportInfo r)
        {
            Logger.LogError("Error encountered retrieving a report from AWS Storage! \nKEY:" + r.Key + " \nNAME:" + r.Name + "\nError: " + ex.Message + "\nStack: ReportRepository.AWSGetReport");
        }

        /// <summary>
        /// Downloads an object fully into memory; any failure, including a missing object, returns
        /// null.
        /// </summary>
        private async Task<byte[]> getFileFromS3Response(string fileKey, string bucket)
        {
            using (TransferUtility fileTransferUtility = new TransferUtility(AWS))
            {
                try
                {
                    using (Stream st = await fileTransferUtility.OpenStreamAsync(bucket, fileKey))
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            await st.CopyToAsync(ms);
                            return ms.ToArray();
                        }
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns a status line for the configured provider. Only "aws" is actually tested, by
        /// connecting and uploading a small "testfile.txt" to the bucket root (outside the
        /// client-code prefix). "local", "azure" and any other value always report Failed. A null
        /// ServiceToUse throws before the try block.
        /// </summary>
        public async Task<string> TestStorageConfig()
        {
            string result;
            ReportingSettings settings = Settings.ReportingSettings;
            string storageProvider = settings.ServiceToUse.ToLower();
            try
            {
                switch (storageProvider)
                {
                    case "local":
                        {
                            result = storageProvider + " check: Failed";
                            break;
                        }
                    case "azure":
                        {
                            result = storageProvider + " check: Failed";
                            break;
                        }
                    case "aws":
                        {
                            if (AWS == null)
                            {
                                if (!CreateAWSConnection())
                                {
                                    return "Can't connect s3 connection";
                                }
                            }

                            var fileKey = "testfile.txt";
                            using (TransferUtility fileTransferUtility = new TransferUtility(AWS))
                            {
                                using (var ms = new MemoryStream())
                                {
                                    // The writer is flushed and the stream rewound so the upload
                                    // reads the text from the start.
                                    var writer = new StreamWriter(ms);
                                    writer.Write("this is test file");
                                    writer.Flush();
                                    ms.Position = 0;
                                    await fileTransferUtility.UploadAsync(ms, BucketName, fileKey, default(CancellationToken));
                                }
                            }

                            result = " " + storageProvider + " check: Success! ";
                            break;
                        }
                    default:
                        {
                            result = storageProvider + " check: Failed";
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the test upload become part of the returned message instead of
                // propagating.
                result = storageProvider + " check: Failed with exception: " + ex.Message + "\n";
            }

            return result;
        }
        #endregion
    }
}
