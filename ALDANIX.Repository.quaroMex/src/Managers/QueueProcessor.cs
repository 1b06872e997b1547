/*
 * Runs batch orders as Hangfire background jobs. QueueBatchItem records each item in an in-memory
 * job table keyed by item key, then enqueues or schedules ProcessBatchItem. ProcessBatchItem
 * checks that table and a global flag, normalizes the item's data and calls RunBatchItem.
 * RunBatchItem saves the order through the repository registered for the model's entity and, if
 * the saved record is pending, saves it again with its question answers filled in by SetQuestions.
 * Once an item passes the readiness check, its table entry is removed when processing ends, and a
 * failure deletes the order saved under the item's queue id.
 */
using Hangfire;
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Helpers;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Request;
using ALDANIX.Business.Settings;
using ALDANIX.Repository.quaroMex.Service;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ALDANIX.Repository.quaroMex.Managers {
    public class QueueProcessor {

        public QueueProcessor(IServiceProvider services, RepositoryListing repoTypes, KeyRepository keyKeeper) {
            Services = services;
            RepoTypes = repoTypes;
            KeyKeeper = keyKeeper;
            Settings = services.GetService<CoreSettings>();
        }

        private RepositoryListing RepoTypes { get; }

        private IServiceProvider Services { get; }
        protected ILogger Logger { get => Services.GetService<ILogger>(); }
        // A manager of its own: EntityManager is scoped, and a job runs outside any request.
        protected EntityManager Entities { get => new EntityManager(Settings, Services); }

        private KeyRepository KeyKeeper { get; }
        private CoreSettings Settings { get; }
        /// <summary>
        /// Shared by every call on this instance and case-insensitive, so item keys "AB1" and "ab1"
        /// name the same entry.
        /// </summary>
        private ConcurrentDictionary<string, JobInfo> Jobs { get; } = new ConcurrentDictionary<string, JobInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A delay of zero enqueues at once; any other value schedules the job that many minutes
        /// ahead. The entry is added before the job is queued, so a worker that takes the job at
        /// once finds it (else the item waited two minutes); its job id is set when known.
        /// </summary>
        public void QueueBatchItem(BatchItem item, int minutesDelay = 0) {
            JobInfo info = new JobInfo() { BatchId = item.BatchKey };
            // If the key is already present, TryAdd keeps the existing entry, and the job id set
            // below lands only on this new info, which is not in the table.
            Jobs.TryAdd(item.Key, info);
            string jobId = string.Empty;
            if (minutesDelay == 0) {
                // Hangfire serializes item into the job's arguments, so ProcessBatchItem receives
                // a copy rather than this object.
                jobId = BackgroundJob.Enqueue(() => ProcessBatchItem(item));
            }
            else {
                jobId = BackgroundJob.Schedule(() => ProcessBatchItem(item), new TimeSpan(0, minutesDelay, 0));
            }
            info.JobId = jobId;
        }

        /// <summary>
        /// Runs on the Hangfire queue "batch"; an exception escaping the method is retried up to
        /// five times, after 5, 10, 15, 15 and 15 seconds, and the job is then marked failed.
        /// </summary>
        [Queue("batch")]
        [AutomaticRetry(Attempts = 5, DelaysInSeconds = new int[] { 5, 10, 15, 15, 15 }, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
        public void ProcessBatchItem(BatchItem item) {
            // When the item is not ready, it has already been rescheduled two minutes ahead, so
            // this run simply ends.
            if (!IsJobReadyToProcess(item)) { return; }
            try {
                // Copies the data into a case-insensitive dictionary and trims string values,
                // while null values stay null; two keys that differ only in case make Add throw,
                // and the catch below handles that.
                Dictionary<string, object> data = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, object> row in item.Data) {
                    object value = row.Value;
                    if (value?.GetType() == typeof(string)) {
                        value = value.ToString().Trim();
                    }
                    data.Add(row.Key, value);
                }
                item.Data = data;
                item.Data.UpsertValue("CreatedByKey", item.User.Key);
                item.Data.UpsertValue("CreatedByName", item.User.AddressingName);
                RunBatchItem(item);
            }
            catch (Exception ex) {
                IRepository orderRepository = GetRepository(item.Model.Entity);
                EntityRecord order = orderRepository?.Fetch("QueueId", item.QueueId).FirstOrDefault();
                Logger.LogError("ERROR: This order was not submitted.\n" +
                                "Error: " + ex.Message + "\n" +
                                "Order: " + item.Model?.Key + "\n" +
                                "Stack:BatchProcessor.ProcessBatchItem\n" + ex.StackTrace);
                if (order != null) {
                    orderRepository.Remove(order.Key);
                }
                return;
            }
            finally {
                // Runs after success or failure and frees the key, so a later QueueBatchItem with
                // the same key can register it again.
                RemoveJob(item.Key);
            }
        }

        public bool IsJobReadyToProcess(BatchItem item) {
            Jobs.TryGetValue(item.Key, out JobInfo job);
            // With no entry in this instance's table, the item is scheduled again, and that call
            // also registers it.
            if (job == null) {
                QueueBatchItem(item, 2);
                return false;
            }
            // Turning the setting off after jobs were queued does not drop them: each one
            // re-registers itself two minutes ahead, repeating until the setting allows
            // processing.
            if (!ALDANIX.Business.Common.CanAcceptBatachOrders) {
                RemoveJob(item.Key); // stop the current job and requeue, this is for the cases when someone just changes the can process order setting
                QueueBatchItem(item, 2);
                return false;
            }
            return true;
        }

        private void RemoveJob(string key) {
            Jobs.TryRemove(key, out JobInfo jobInfo);
        }
        /// <summary>
        /// Returns null for an empty entity name or for one RepoTypes does not list; otherwise it
        /// resolves the services of the listed type name and takes the first, which throws if none
        /// is registered.
        /// </summary>
        private IRepository GetRepository(string entityName) {
            if (string.IsNullOrEmpty(entityName)) { return null; }
            string repoType = RepoTypes.Get(entityName);
            if (string.IsNullOrEmpty(repoType)) { return null; }
            Type repository = Type.GetType(repoType);
            return Services.GetServices(repository).Cast<IRepository>().ToList()[0];
        }

        public void RunBatchItem(BatchItem item) {
            string queueId = Guid.NewGuid().ToString();
            Dictionary<string, object> entity = item.Data;
            string batchKey = item.BatchKey;
            FormModelInfo model = item.Model;
            UserInfo currentUser = item.User;
            int totalInBatch = item.TotalNumberInBatch;
            // Pads the counter to the width of the total: for batch key "B1" with 250 items and
            // counter 7, displayKey is "B1 (007 of 250)".
            int paddLength = totalInBatch.ToString().Length;
            string displayKey = string.Format("{0} ({1} of {2})", batchKey, KeyKeeper.GetNextIncrement(batchKey, true).ToString(string.Format("D{0}", paddLength)), totalInBatch);
            // Overwrites any incoming hasErrors, errors and key values before the record is built.
            entity["hasErrors"] = false;
            entity["errors"] = null;
            entity["key"] = null;
            if (entity.ContainsKey("batchKey")) { entity["batchKey"] = batchKey; }
            else { entity.Add("batchKey", batchKey); }
            if (entity.ContainsKey("queueId")) { entity["queueId"] = queueId; }
            else { entity.Add("queueId", queueId); }
            // Stored on the item so that, if a later step throws, the catch in ProcessBatchItem
            // can find the saved record by QueueId.
            item.QueueId = queueId;
            entity["modelKey"] = model.Key;
            if ((item.User.AdditionalInformation != null) && (item.User.AdditionalInformation.ContainsKey("userLocalTime"))) {
                // The value is wrapped in single quotes, so "10:30" is stored as "'10:30'".
                entity["userLocalTime"] = "'" + item.User.AdditionalInformation["userLocalTime"] + "'";
            }
            JObject order = JObject.FromObject(entity);
            foreach (KeyValuePair<string, JToken> orderQuestion in order) {
                // Any property whose name starts with "question", in any case, and holds an array
                // is flattened to a comma-joined string, so ["a","b"] becomes "a,b".
                if (orderQuestion.Key.ToUpper().StartsWith("QUESTION")) {
                    if (orderQuestion.Value.Type.ToString() == "Array") {
                        order[orderQuestion.Key] = string.Join(",", order[orderQuestion.Key]);
                    }
                }
            }
            IRepository entityRepository = GetRepository(model.Entity);
            // The saved record gets the numbered display form, while entity keeps the plain batch
            // key.
            order["batchKey"] = displayKey;
            order["epiProgramKey"] = CheckEpiProgram(model.Key);
            UpsertRequest request = new UpsertRequest() {
                Item = order,
                RecordJournal = true,
                User = currentUser
            };
            object newRecord = entityRepository.AddOrUpdate(request);
            // When AddOrUpdate returns null, the record is looked up in the PendingOrder
            // repository by its display batch key; if that also fails, an error is only logged and
            // nothing is thrown.
            if (newRecord == null) {
                newRecord = GetRepository("PendingOrder").FetchFirst("BatchKey", displayKey);
            }
            if (newRecord == null) {
                Logger.LogError("This batch order could not be processed.\n" + "BatchKey: " + displayKey + "\n" + "FromUser: " + currentUser.UserName);
                return; 
            }
            JObject questions = SetQuestions(entity, JObject.FromObject(newRecord));
            // A second save happens only when SetQuestions returns a record, which requires the
            // saved record to be pending.
            if (questions != null) {
                UpsertRequest questionsRequest = new UpsertRequest() {
                    Item = questions,
                    RecordJournal = true,
                    User = currentUser
                };
                newRecord = entityRepository.AddOrUpdate(questionsRequest);
            }
        }

        private JObject SetQuestions(Dictionary<string, object> entity, JObject result) {
            // Returns null unless the saved record has isPending true; a pending record without
            // questions comes back unchanged and still pending.
            if (result.ContainsKey("isPending") && Convert.ToBoolean(result["isPending"])) {
                if (result.ContainsKey("epiQuestions")) {
                    List<EpiQuestionInfo> questions = result["epiQuestions"].ToObject<List<EpiQuestionInfo>>();
                    if ((questions != null) && (questions.Any())) {
                        int defaultIndex = 1;
                        foreach (EpiQuestionInfo question in questions) {
                            // Questions map in order to the entity keys question1, question2 and
                            // so on; a nonzero BatchFieldIndex resets the counter, so indexes 0,
                            // 5, 0 read question1, question5 and question6.
                            if (question.BatchFieldIndex != 0) {
                                defaultIndex = question.BatchFieldIndex;
                            }
                            if (entity.ContainsKey($"question{defaultIndex}")) {
                                string answer = Convert.ToString(entity[string.Format("question{0}", defaultIndex)]);
                                // Answer text starting with "[" is read as a JSON list of strings
                                // and set as several values.
                                if (answer.StartsWith("[")) {
                                    IEnumerable<string> values = FileCache.Deserialize<IEnumerable<string>>(Convert.ToString(entity[string.Format("question{0}", defaultIndex)]));
                                    question.SetAnswer(values);
                                }
                                else {
                                    question.SetAnswer(answer);
                                }
                            }
                            defaultIndex++;
                        }
                        result["epiQuestions"] = JToken.FromObject(questions);
                        // Set as soon as questions exist, even if no entity key matched any of
                        // them.
                        result["isPending"] = false;
                    }
                }
                return JObject.FromObject(result);
            }
            return null;
        }

        private string CheckEpiProgram(string modelKey) {
            // Returns the marker "notEmpty" when an EpiProgram exists for the model key, and the
            // empty string otherwise; each access to Entities builds a new EntityManager.
            if (Entities.GetEntityItem("EpiProgram", "ModelKey", modelKey) != null) {
                return "notEmpty";
            }
            return string.Empty;
        }

        public class JobInfo {
            public string JobId { get; set; }
            public string BatchId { get; set; }
            public DateTime DateStarted { get; set; }
            public DateTime DateCreated { get; } = DateTime.Now;
        }

    }
}
