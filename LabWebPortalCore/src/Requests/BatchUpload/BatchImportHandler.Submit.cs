/*
 * Resubmits rows that were already imported, this time as JSON items. Each item is copied into a
 * case-insensitive record, given its ENTITYDATA, and checked by ProcessSubmitRecord, which also
 * turns draft lookup entities into saved ones through ProcessEntityData. Rows with errors are
 * returned to the caller, and the rest become BatchItem entries under one new batch key. Once
 * every row is done, RecheckEntitysForDraftRecords rewrites the draft keys left in stored
 * entities, using the KeyMatches and Rechecks filled during the rows. Only after that are the
 * items numbered and queued.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Resources;
using LabWebPortalCore.Models;
using ALDANIX.Business.Entity;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Helpers;
using static ALDANIX.Business.Common;
using ALDANIX.Repository.quaroMex;
using ALDANIX.Repository.quaroMex.Extensions;
using ALDANIX.Business;
using ALDANIX.Repository.quaroMex.Managers;
using MediatR;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;

namespace LabWebPortalCore.Requests.BatchUpload
{
    public partial class BatchImportHandler : IRequestHandler<SubmitBatchRequest, List<object>>
    {
        public async Task<List<object>> Handle(SubmitBatchRequest request, CancellationToken cancellationToken)
        {
            var errorQueries = new List<object>();
            var batchItems = new List<BatchItem>();
            // One key is taken per request and shared by every item queued below.
            string nextBatch = KeyKeeper.GetNextKey("B", true);
            try
            {
                // A FileNotFoundException thrown by setup leaves through the finally block, so the
                // shared state is still cleared.
                SetupSubmitProcess(request);

                foreach (var item in request.Items)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // Cancelling returns null rather than the partial error list. Nothing has
                        // been queued yet, because queuing happens after the loop.
                        return null;
                    }
                    var converted = item.ToObject<Dictionary<string, object>>();
                    // The copy ignores case, so later lookups such as "PhysicianKey" match a
                    // "physicianKey" entry. Two JSON keys that differ only in case make Add throw.
                    var record = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (var pairs in converted)
                    {
                        record.Add(pairs.Key, pairs.Value);
                    }

                    // Besides grouping the lookup values, this fills field info for lookup fields
                    // and adds a null entry for any missing cell of a lookup that cannot add.
                    // ProcessSubmitRecord removes ENTITYDATA again in its finally block.
                    var entityData = GetEntityDataFromRecord(record);

                    record.Add("ENTITYDATA", entityData);
                    var errors = await ProcessSubmitRecord(record).ConfigureAwait(false);

                    // The record's comparer ignores case, so this is the same entry as the
                    // "Errors" set in ProcessSubmitRecord, and it holds the same list.
                    record["errors"] = errors;

                    if (errors.Count > 0)
                    {
                        errorQueries.Add(record);
                    }
                    else
                    {
                        // By this point ENTITYDATA has been removed and any draft key in the
                        // record has been replaced by its saved key.
                        batchItems.Add(BatchItem.CreateItem(nextBatch, CurrentUser, FormModel, record));
                    }
                    record = null;
                }
                // This has to wait until every row is processed, so that each draft key in
                // KeyMatches is known before stored entities are rewritten.
                RecheckEntitysForDraftRecords();

                int total = batchItems.Count;
                int count = 1;
                foreach (var batchItem in batchItems)
                {
                    batchItem.TotalNumberInBatch = total;
                    // Log is a 1-based three-digit sequence: the first item gets "001" and the
                    // twelfth "012". Past 999 the text grows to four digits.
                    batchItem.Log = (count++).ToString("D3");
                    Queue.QueueBatchItem(batchItem, 0);
                }
                return errorQueries;
            }
            finally
            {
                // Only the first unexpected error of the run is kept, so it is logged once per
                // request.
                if (!string.IsNullOrEmpty(SlackError))
                {
                    Logger.LogError(SlackError);
                }
                EntityInfo = null;
                ModelFields = null;
                SlackError = null;
                BatchRepo = null;
                FormRepo = null;
                DataRequestRepo = null;
                CurrentUser = null;
                FormModel = null;
                BatchProgram = null;
                GC.Collect();
            }
        }
        /// <summary>
        /// Unlike the import setup, the model comes straight from request.FormModelKey, and no
        /// batch template is loaded here.
        /// </summary>
        private void SetupSubmitProcess(SubmitBatchRequest request)
        {
            Manager = request.Manager;
            CurrentUser = request.User;
            UserLocalTime = request.LocalUserTime;
            FormModel = FormRepo.GetModel(request.FormModelKey);
            if (FormModel == null)
            {
                throw new FileNotFoundException($"The model for this batch was not found!\nModelKey: {request.FormModelKey}\nFromUser: {request.User.FullName}\nStack: SubmitBatchHandler");
            }
            // Entity info is looked up by the model's Entity name, and a missing one stops the
            // request.
            EntityInfo = Manager.GetEntityInfo(FormModel.Entity);
            if (EntityInfo == null)
            {
                throw new FileNotFoundException($"The entity model for this form was not found!\nModelKey: {request.FormModelKey}\nFromUser: {request.User.FullName}\nStack: SubmitBatchHandler");
            }
            ModelFields = FormModel.Fields.Deserialize<Dictionary<string, ModelFieldInfoTemplate>>();
        }
        /// <summary>
        /// A lighter pass than ProcessRecord. For each field it checks required values, parses
        /// dates and, for lookup fields, promotes drafts through ProcessEntityData. It returns the
        /// row's errors and also stores them on the record.
        /// </summary>
        private Task<List<string>> ProcessSubmitRecord(Dictionary<string, object> record)
        {
            var errors = new List<string>();
            try
            {
                //Fill all the data, and validate all the fields
                foreach (var keypair in ModelFields)
                {
                    var fieldName = keypair.Key;
                    var field = keypair.Value;
                    // GetMoreFieldInfo sets FieldName, so each model field is filled on the first
                    // row only and reused for the rest.
                    if (string.IsNullOrEmpty(field.FieldName) && !GetMoreFieldInfo(fieldName, field))
                    {
                        continue;
                    }
                    //Normal fields
                    //Validate data
                    if (field.IsRequired)
                    {
                        if (!record.ContainsKey(fieldName))
                        {
                            errors.Add($"{field.Options.Label}: You are missing the required field {fieldName} from you data!");
                        }
                        else
                        {
                            // Convert.ToString gives an empty string for null and DBNull, so those
                            // count as incomplete, just like blank or whitespace text.
                            if (string.IsNullOrEmpty(Convert.ToString(record[fieldName]).Trim()))
                            {
                                errors.Add($"{field.Options.Label}: This required field [{fieldName}] was incomplete!");
                            }
                        }
                    }
                    //Parse field type to value
                    if (field.Type == "dateTimePicker" || field.Type == "datePicker")
                    {
                        if (!record.ContainsKey(fieldName))
                        {
                            // A missing date column becomes null, so the indexer below can be
                            // read.
                            record[fieldName] = null;
                        }
                        DateTime? parsedDate = DateTime.MinValue;
                        if (record[fieldName].DbNullToNull() != null)
                        {
                            if (record[fieldName].GetType() == typeof(string))
                            {
                                errors.AddRange(ValidateDateTime(field.Caption, record[fieldName].ToString(), field, out parsedDate));
                            }
                            else
                            {
                                errors.AddRange(ValidateDateTime(field.Caption, (DateTime?)record[fieldName], field, out parsedDate));
                            }
                            // A value that fails its checks is stored as null. A string parsed for
                            // a dateTimePicker is stored as a UTC DateTime.
                            record[fieldName] = parsedDate;
                            if (field.Type == "datePicker")
                            {
                                if (parsedDate.HasValue)
                                {
                                    // Date-only fields are stored as text in
                                    // month/day/four-digit-year form.
                                    record[fieldName] = parsedDate.Value.ToString("MM/dd/yyyy");
                                }
                            }
                        }
                    }
                    // errors holds every earlier field's errors for this row, so after the first
                    // error no later lookup field gets its draft promoted.
                    if (errors.Count == 0 && field.LookupOptions != null)
                    {
                        ProcessEntityData(field, record);
                    }
                }
            }
            catch (Exception ex)
            {
                //Add row and exception to a seperate log, for debugging after the fact.
                var message = $"Error: There was an unknown error processing this record!\nError: {ex.Message}";
                // The exception ends the field loop, so the fields after the failing one are not
                // checked.
                errors.Add(message);
                if (string.IsNullOrEmpty(SlackError))
                {
                    SlackError = $"Error: There was an unknown error processing a batch record!\nError: {ex.Message}\nStack: BatchImportHandler.ProcessRecord\n{ex.StackTrace}";
                }
            }
            finally
            {
                // Removing it here keeps ENTITYDATA off both the returned error rows and the
                // queued items.
                if (record.ContainsKey("ENTITYDATA"))
                {
                    record.Remove("ENTITYDATA");
                }
                record["HasErrors"] = errors.Count > 0;
                record["Errors"] = errors;
            }
            return Task.FromResult(errors);
        }

        /// <summary>
        /// If the row's key for this lookup starts with "DRAFT", the draft entity is copied, the
        /// copy is saved, the draft is deleted and the mapping is kept in KeyMatches. Later rows
        /// that name the same draft reuse the saved key. Every key processed here, draft or not, is
        /// recorded in Rechecks.
        /// </summary>
        private void ProcessEntityData(ModelFieldInfoTemplate formField, Dictionary<string, object> record)
        {
            List<string> errorsList = new List<string>();
            var caption = formField.Caption;
            if (formField.DataRequest == null)
            {
                return;
            }
            var searchEntity = formField.DataRequest.RepoName;
            var searchField = GetSearchFieldKey(formField);
            // For example, "physician" becomes "physicianKey", while "patientKey" stays as it is.
            if (!searchField.ToLower().EndsWith("key")) { searchField = $"{searchField}Key"; }
            // The indexer throws when the row lacks that column, and ProcessSubmitRecord's catch
            // turns that into a row error.
            string key = Convert.ToString(record[searchField]);
            if (key.StartsWith("DRAFT"))
            {
                if (!KeyMatches.ContainsKey(key))
                {
                    var item = Manager.Get(formField.DataRequest.RepoName, key);
                    var clone = item.CloneAs<Dictionary<string, object>>();
                    // The copy's key and id are blanked, and the key returned by the save is what
                    // replaces the draft key.
                    clone["key"] = string.Empty;
                    clone["id"] = Guid.Empty;
                    if (clone.ContainsKey("internalStatus"))
                    {
                        clone["internalStatus"] = 0;//Update to reset status!
                    }

                    // The draft is deleted only once its copy is saved, so a failed save keeps it.
                    var newEntityRecord = Manager.AddOrUpdate(searchEntity, JObject.FromObject(clone));
                    Manager.Delete(searchEntity, key);
                    KeyMatches.Add(key, newEntityRecord.Key);
                }
                // The draft key is replaced in the record too, so the queued item names the saved
                // entity.
                key = KeyMatches[key];
                record[searchField] = key;
            }
            // The indexer overwrites, so a key seen on several rows is listed once, ignoring case.
            Rechecks[key] = new RecheckInfo
            {
                Key = key,
                RepoName = searchEntity
            };
        }
    }
}
