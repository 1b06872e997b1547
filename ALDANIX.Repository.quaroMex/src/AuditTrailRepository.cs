using LiteDB;
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Request;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ALDANIX.Repository.quaroMex
{
    /// <summary>
    /// All AddOrUpdate calls are stored without journalizing to avoid deadlock on some code segments
    /// Overrides to avoid updates changes on AuditTrails
    /// </summary>
    public class AuditTrailRepository : LiteDBRepository<AuditTrailInfo>
    {
        /// <summary>
        /// Highest sync priority shown here; audit trails come after orders at 990.
        /// </summary>
        protected override int PriorityOfSync { get { return 999; } }
        protected override void AfterStartup()
        {
            AddIndex("UserName", false, false);
            AddIndex("Action", false, false);
        }

        protected override void AfterAddOrUpdate(AuditTrailInfo item, UserInfo user, out bool canJournalize)
        {
            canJournalize = false;
        }

        protected override void AfterDelete(AuditTrailInfo item, out bool canJournalize)
        {
            canJournalize = false;
        }

        protected override void BeforeAddOrUpdate(AuditTrailInfo item, UserInfo user, out bool cancel)
        {
            cancel = false;
            // Lower-casing keeps the Action and UserName indexes case-consistent. UserName comes
            // from the saving user, not from the item.
            item.Action = item?.Action?.ToLower();
            item.UserName = user?.UserName?.ToLower();
        }

        public override AuditTrailInfo AddOrUpdate(AuditTrailInfo item)
        {
            UpsertRequest request = new UpsertRequest
            {
                Item = JObject.FromObject(item),
                User = SessionManager.CurrentUser,
                RepositoryName = this.EntityName,
                RecordJournal = false
            };

            return Add(request); // always use this since it has a locking mechanism
        }

        public override AuditTrailInfo AddOrUpdate(AuditTrailInfo item, bool canJournalize)
        {
            UpsertRequest request = new UpsertRequest
            {
                Item = JObject.FromObject(item),
                User = SessionManager.CurrentUser,
                RepositoryName = this.EntityName,
                RecordJournal = false
            };

            return Add(request); // always use this since it has a locking mechanism
        }

        public override AuditTrailInfo AddOrUpdate(UpsertRequest request)
        {
            return Add(request); // always use this since it has a locking mechanism
        }

        // Locking mechanism to avoid Key duplication
        protected override AuditTrailInfo Add(UpsertRequest request)
        {
            // Avoid deadlock on operations such as add/update on these repositories since they are running on their journalization instead
            AuditTrailInfo item = request.Item.ToObject<AuditTrailInfo>();

            // A key is reserved here so the caller gets it right away, before the background write
            // has finished.
            item.Key = KeyKeeper.GetNextKey(item.Prefix, true);
            item.KeyEncoded = string.Empty;
            // Any incoming key is discarded, so every call creates a new entry and none updates an
            // existing one.
            item.Stamp = GetStamp();

            if (string.IsNullOrEmpty(item.CreatedByKey) && request.User != null)
            {
                item.CreatedByKey = request.User.Key;
                item.CreatedByName = request.User.UserName;
            }

            //store it now only after we have a key
            Task.Run(() => StoreInDB(item));
            return item;
        }

        private Task<bool> StoreInDB(AuditTrailInfo item)
        {
            // duplicate this, so we can safely update the key
            AuditTrailInfo result = item.Copy<AuditTrailInfo>();
            string tempKey = result.Key;
            // If the reserved key is already taken, the stored copy gets a new key, and the item
            // returned to the caller then holds a different key.
            while (DataStorage.KeyExist(tempKey))
            {
                tempKey = KeyKeeper.GetNextKey(result.Prefix, true);
            }

            result.Key = tempKey;

            result.IsDirty = false;

            //update the DB.
            return Task.FromResult(DataStorage.Upsert(result));
        }

        /// <summary>
        /// Turns BSON into plain lists, dictionaries and scalars by recursion, so nesting depth
        /// follows the document.
        /// </summary>
        public static object? ConvertBsonValue(BsonValue value)
        {
            if (value == null)
            {
                return null;
            }

            if (value.RawValue is List<BsonValue>)
            {
                var list = (List<BsonValue>)value.RawValue;
                var resultList = new List<object?>();
                foreach (var item in list)
                {
                    var keyvalue = ConvertBsonValue(item);
                    resultList.Add(keyvalue);
                }

                return resultList;
            }
            else if (value.RawValue is Dictionary<string, BsonValue>)
            {
                var dictBson = (Dictionary<string, BsonValue>)value.RawValue;
                var resultDict = new Dictionary<string, object?>();
                foreach (var kv in dictBson)
                {
                    // The embedded type marker is dropped so it does not appear as data.
                    if (kv.Key == "_type")
                    {
                        // this is the @type for the embedded object, no need to parse it out
                        continue;
                    }

                    var keyvalue = ConvertBsonValue(kv.Value);
                    resultDict.Add(kv.Key, keyvalue);
                }

                return resultDict;
            }

            return value.RawValue;
        }

    }
}
