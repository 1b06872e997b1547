/*
 * Imports an uploaded spreadsheet for a batch template and returns every row with its validation
 * result. The class keeps per-request state in properties that the setup methods set and Handle's
 * finally block clears, so the methods of the partial class share the template, model fields,
 * manager and user instead of passing them around. ProcessRecord checks each DataTable row:
 * ordinary fields go through the validation helpers, and lookup fields through FillEntityData.
 * FillEntityData finds the matching entity or, where the lookup allows it, saves a new draft whose
 * key the submit path later replaces.
 */
using System.Data;
using System.Net.Http;
using System.IO;
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using System.Collections.Generic;
using System;
using ALDANIX.Repository.quaroMex;
using ALDANIX.Repository.quaroMex.Extensions;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.AspNetCore.Http;
using ExcelDataReader;
using ALDANIX.Business.Helpers;
using Newtonsoft.Json.Linq;
using ALDANIX.Business.Enums;
using ALDANIX.Business.DataRequest;
using System.Linq.Dynamic.Core;
using MediatR;
using static ALDANIX.Business.Common;
using System.Linq;
using LabWebPortalCore.Managers;
using ALDANIX.Repository.quaroMex.Managers;

namespace LabWebPortalCore.Requests.BatchUpload
{
    public partial class BatchImportHandler : IRequestHandler<ImportExcelFileRequest, List<Dictionary<string, object>>>
    {
        /// <summary>
        /// One entity to rescan for draft keys after a submit.
        /// </summary>
        public class RecheckInfo
        {
            public string RepoName { get; set; }
            public string Key { get; set; }
        }

        /// <summary>
        /// The first unexpected error message of a run, logged once in a finally block.
        /// </summary>
        private string SlackError { get; set; }
        private BatchUploadRepository BatchRepo { get; set; }

        private KeyRepository KeyKeeper { get; set; }
        private FormRepository FormRepo { get; set; }
        private DataRequestRepository DataRequestRepo { get; set; }
        private BatchUploadInfo BatchProgram { get; set; }
        private FormModelInfo FormModel { get; set; }
        private Dictionary<string, ModelFieldInfoTemplate> ModelFields { get; set; }
        private List<BatchUploadField> TemplateFields { get; set; }
        private UserInfo CurrentUser { get; set; }
        private QueueProcessor Queue { get; set; }
        private EntityManager Manager { get; set; }
        private string UserLocalTime { get; set; }
        private EntityInfo EntityInfo { get; set; }
        /// <summary>
        /// Maps each promoted draft key to the key of its saved copy.
        /// </summary>
        private Dictionary<string, string> KeyMatches { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by entity key, ignoring case.
        /// </summary>
        private Dictionary<string, RecheckInfo> Rechecks = new Dictionary<string, RecheckInfo>(StringComparer.OrdinalIgnoreCase);

        public BatchImportHandler(QueueProcessor queue,KeyRepository keyKeeper, BatchUploadRepository batchRepo, FormRepository formRepo, DataRequestRepository dataRequests) : base()
        {
            KeyKeeper = keyKeeper;
            BatchRepo = batchRepo;
            FormRepo = formRepo;
            DataRequestRepo = dataRequests;
            Queue = queue;
        }

        public async Task<List<Dictionary<string, object>>> Handle(ImportExcelFileRequest request, CancellationToken cancellationToken)
        {
            var tempQueries = new List<Dictionary<string, object>>();
            try
            {
                // Throws FileNotFoundException for a missing template or model, and the finally
                // block still deletes the file.
                await SetupProcess(request);

                var table = await GetData(request.FilePath);
                // Numbering starts at the first data row, so each result names its spreadsheet
                // line.
                int rowNumber = ExcelHelper.FirstDataRowNumber;
                foreach (DataRow row in table.Rows)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // Cancelling returns null and drops the rows already checked; the file is
                        // still deleted.
                        return null;
                    }
                    var record = row.ConvertToDictionary();
                    await ProcessRecord(record).ConfigureAwait(false);
                    // Every row is returned, valid or not, carrying HasErrors, Errors and this
                    // line number.
                    record["SpreadsheetLineNumber"] = rowNumber;
                    rowNumber++;
                    tempQueries.Add(record);
                    record = null;
                }
                return tempQueries;
            }
            finally
            {
                // The uploaded file is deleted whether the import succeeds, fails or is cancelled.
                if (File.Exists(request.FilePath))
                {
                    File.Delete(request.FilePath);
                }
                if (!string.IsNullOrEmpty(SlackError))
                {
                    Logger.LogError(SlackError);
                }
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
        /// Same as the spreadsheet setup, except that the local time comes from the manager and
        /// TemplateFields is not set.
        /// </summary>
        private async Task SetupProcess(ImportExcelFileRequest request)
        {
            BatchProgram = await BatchRepo.GetBatch(request.TemplateKey);
            if (BatchProgram == null)
            {
                throw new FileNotFoundException($"The batch template was not found!\nBatchKey: {request.TemplateKey}\nFromUser: {request.User.FullName}\nStack:BatchImportHandler");
            }
            FormModel = FormRepo.GetModel(BatchProgram.ModelKey);
            if (FormModel == null)
            {
                throw new FileNotFoundException($"The model for this batch was not found!\nModelKey: {BatchProgram.ModelKey}\nBatchKey: {request.TemplateKey}\nFromUser: {request.User.FullName}\nStack:BatchImportHandler");
            }
            Manager = request.Manager;
            CurrentUser = request.User;
            UserLocalTime = request.Manager.UserLocalTime;
            ModelFields = FormModel.Fields.Deserialize<Dictionary<string, ModelFieldInfoTemplate>>();
        }

        /// <summary>
        /// Checks and normalizes one row in place and returns its errors, which are also stored on
        /// the record under "HasErrors" and "Errors".
        /// </summary>
        private Task<List<string>> ProcessRecord(Dictionary<string, object> record)
        {
            var errors = new List<string>();
            // Built before the rule snapshot, so lookup fields already have their nested
            // ModelFields loaded when the snapshot covers them.
            var entityData = GetEntityDataFromRecord(record);
            // Behaviours change the rules of the shared model fields for this row only: the rules
            // are put back in the finally block.
            var rules = ModelFields.Values.Concat(ModelFields.Values.SelectMany(f => f.ModelFields.Values)).ToDictionary(f => f, f => f.ValidationRules?.ToList());
            // ENTITYDATA carries the grouped lookup values to FillEntityData and is removed in the
            // finally block.
            record.Add("ENTITYDATA", entityData);
            try
            {
                //Fill all the data, and validate all the fields
                foreach (var keypair in ModelFields)
                {
                    var fieldName = keypair.Key;
                    var field = keypair.Value;
                    if (string.IsNullOrEmpty(field.FieldName) && !GetMoreFieldInfo(fieldName, field))
                    {
                        continue;
                    }
                    // A missing column is an error and the field is skipped, unless the field is a
                    // lookup or select type, a lookup that allows adding, or read-only.
                    if (!record.ContainsKey(fieldName))
                    {
                        if (field.Type != "lookup" && field.Type != "select")
                        {
                            if (field.LookupOptions?.AllowAdd != true && !field.Options.ReadOnly)
                            {
                                errors.Add($"Field {field.Options.Label} is missing!");
                                continue;
                            }
                        }
                    }
                    if (fieldName == "geneSpecies" || fieldName == "carbapenemaseResistanceGene")
                    {
                        // These two fields are stored as a one-item array wrapping the cell value.
                        record[fieldName] = new object[] { record[fieldName] };
                    }
                    if (field.LookupOptions != null)//Lookup fields
                    {
                        // Lookup fields get no required, length or date checks here, because
                        // FillEntityData makes its own.
                        errors.AddRange(FillEntityData(field, record));
                    }
                    else//Normal fields
                    {
                        //Validate data
                        if (field.DataParams != null)//Fields with pre-set values options
                        {
                            // Fields with DataParams are checked against their options or lookup
                            // data, not against the required flag or length.
                            var valueErrors = ValidateFieldValues(record, field, field.Caption);
                            errors.AddRange(valueErrors);
                        }
                        else//Fields with no pre-set values
                        {
                            if (field.IsRequired)
                            {
                                if (!record.ContainsKey(fieldName))
                                {
                                    errors.Add(string.Format("{0}: {1} - is missing from the document!  Please correct this error and resubmit!", field.Caption, field.GridColumn.Label));
                                }
                                else
                                {
                                    if (string.IsNullOrEmpty(Convert.ToString(record[fieldName]).Trim()))
                                    {
                                        errors.Add(string.Format("{0}: {1} - is a required field.  Please correct this error and resubmit!", field.Caption, field.GridColumn.Label));
                                    }
                                }
                            }
                            //Validate maxLength
                            errors.AddRange(ValidateMaxLength(field.Caption, record, field));
                        }
                        //Parse field type to value
                        if (field.Type == "dateTimePicker" || field.Type == "datePicker")
                        {
                            if (!record.ContainsKey(fieldName))
                            {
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
                                // As in the submit path, a value that fails becomes null, a
                                // dateTimePicker string is stored as UTC, and a datePicker is
                                // stored as month/day/year text.
                                record[fieldName] = parsedDate;
                                if (field.Type == "datePicker")
                                {
                                    if (parsedDate.HasValue)
                                    {
                                        record[fieldName] = parsedDate.Value.ToString("MM/dd/yyyy");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                //Add row and exception to a seperate log, for debugging after the fact.
                var message = $"Error: There was an unknown error processing this record!\nError: {ex.Message}";
                // The exception ends the field loop for this row, and later rows still run.
                errors.Add(message);
                if (string.IsNullOrEmpty(SlackError))
                {
                    SlackError = $"Error: There was an unknown error processing a batch record!\nError: {ex.Message}\nStack: BatchImportHandler.ProcessRecord\n{ex.StackTrace}";
                }
            }
            finally
            {
                record.Remove("ENTITYDATA");
                record["HasErrors"] = errors.Count > 0;
                record["Errors"] = errors;
                foreach (var rule in rules)
                {
                    // Each field gets back the copy of its rule list taken before the row, so
                    // rules added or removed by behaviours do not carry into the next row. A field
                    // that had no list gets null again.
                    rule.Key.ValidationRules = rule.Value;
                }
            }
            return Task.FromResult(errors);
        }

        //Puts the related data field values on the one record, with the lookupfield (ENTITYDATA) for use later!
        /// <summary>
        /// Fill EntityData and return the error messages
        /// </summary>
        /// <param name="formField"></param>
        /// <param name="record"></param>
        private List<string> FillEntityData(ModelFieldInfoTemplate formField, Dictionary<string, object> record)
        {
            // Gathers the lookup's values from ENTITYDATA, adds mapped and filtered row values,
            // and runs dependencies and field checks. Only when nothing has failed does it look
            // for an existing entity: no usable filter is an error, several matches are an error,
            // and one match stores its key. No match either reports an error or, if adding is
            // allowed, saves a draft.
            List<string> errorsList = new List<string>();
            var caption = formField.Caption;
            if (formField.DataRequest == null)
            {
                return errorsList;
            }

            var entityDataRecord = record["ENTITYDATA"] as Dictionary<string, Dictionary<string, object>>;
            string searchEntity = formField.DataRequest.RepoName;
            var searchField = GetSearchFieldKey(formField);
            if (searchField.ToLower().EndsWith("key"))
            {
                // "patientKey" becomes "patient", the name GetEntityDataFromRecord used. The
                // indexer throws if there is no entry under it.
                searchField = searchField.Substring(0, searchField.Length - 3);
            }
            // searchData is the dictionary inside ENTITYDATA, so the changes below also change
            // that entry.
            var searchData = entityDataRecord[searchField];
            if (formField.ValidationRules == null || !formField.ValidationRules.Any(v => v.Type == "required"))
            {
                // An optional lookup with no values at all, such as a blank set of "patient."
                // columns, is skipped without error.
                if (searchData.All(e => string.IsNullOrEmpty(Convert.ToString(e.Value))))
                {
                    //if all the data values are empty and the field is not required ignore it.
                    return errorsList;
                }
            }
            if (formField.LookupOptions?.FormDataMapping != null && formField.LookupOptions.FormDataMapping.Any())
            {
                foreach (var modelField in formField.LookupOptions.FormDataMapping)
                {
                    if (record.ContainsKey(modelField.Key))
                    {
                        searchData[modelField.Value] = record[modelField.Key]; //would be something like firstName:record[contactFirstName]
                    }
                }
            }
            if (formField.DataParams?.Filter != null && formField.DataParams.Filter.Any())
            {
                foreach (var filter in formField.DataParams.Filter)
                {
                    if (record.ContainsKey(filter.FieldName))
                    {
                        searchData[filter.FieldName] = record[filter.FieldName]; //would be something like name:record[facilityName]
                    }
                }
            }

            //Validate Field dependencies
            foreach (var field in formField.ModelFields)
            {
                // Dependencies run on the lookup's own values and fields, so hiding a field clears
                // its value in searchData.
                var modelField = field.Value;
                errorsList.AddRange(ValidateFieldDependency(searchData, modelField, formField.ModelFields));
            }

            //Validate field is correct
            if (formField.LookupOptions?.AllowAdd ?? false)
            {
                // Only lookups that can add a new entity have their own fields checked one by one.
                foreach (var field in formField.ModelFields)
                {
                    var lookupField = field.Key;
                    var model = field.Value;
                    if (string.IsNullOrEmpty(model.FieldName))
                    {
                        GetMoreFieldInfo(lookupField, model);
                    }
                    //Pre set default values
                    if (model.DefaultValue != null && !searchData.ContainsKey(lookupField))
                    {
                        // A default fills a value only when no column gave one, so an empty cell
                        // keeps its empty value.
                        searchData.Add(lookupField, model.DefaultValue);
                    }
                    if (model.DataParams != null)
                    {
                        var fieldErrors = ValidateFieldValues(searchData, model, formField.Caption);
                        if (fieldErrors.Any())
                        {
                            errorsList.AddRange(fieldErrors);
                        }
                    }
                    else
                    {
                        if (model.ValidationRules != null)
                        {
                            foreach (var valid in model.ValidationRules)
                            {
                                if (valid.Type == "required")//Check required
                                {
                                    if (searchData.ContainsKey(lookupField))
                                    {
                                        if (string.IsNullOrEmpty(Convert.ToString(searchData[lookupField])))//Check if empty
                                        {
                                            errorsList.Add($"{caption}: {model.Options.Label} - {valid.Message}");
                                        }
                                    }
                                    else//Check if it was set via Filter
                                    {
                                        errorsList.Add($"{caption}: {model.Options.Label} - {valid.Message}");
                                    }
                                }
                            }
                        }
                        errorsList.AddRange(ValidateMaxLength(caption, searchData, model));
                    }

                    //Convert values to correct indexable field types
                    if (model.Type == "dateTimePicker" || model.Type == "datePicker")
                    {
                        if (!searchData.ContainsKey(lookupField))
                        {
                            searchData[lookupField] = null;
                        }
                        var date = new DateTime?(DateTime.MinValue);
                        if (searchData[lookupField].DbNullToNull() != null)
                        {
                            if (searchData[lookupField].GetType() == typeof(string))
                            {
                                // The checks use formField, so the parent field's Type decides the
                                // offset conversion and its Options decide the future-date rule.
                                errorsList.AddRange(ValidateDateTime(formField.Caption, searchData[lookupField].ToString(), formField, out date));
                            }
                            else
                            {
                                errorsList.AddRange(ValidateDateTime(formField.Caption, (DateTime?)searchData[lookupField], formField, out date));
                            }
                            searchData[lookupField] = date;
                            if (model.Type == "datePicker")
                            {
                                if (date.HasValue)
                                {
                                    searchData[lookupField] = date.Value.ToString("MM/dd/yyyy");
                                }
                            }
                        }
                    }

                }
            }

            //Validate Field is correct
            if (formField.LookupOptions?.AllowAdd == false && formField.ValidationRules != null)
            {
                // For a lookup that cannot add, "required" means its display value must be present
                // and non-empty.
                foreach (var valid in formField.ValidationRules)
                {
                    if (valid.Type == "required")
                    {
                        var displayField = formField.DataParams?.DisplayField;
                        if (searchData.ContainsKey(displayField))
                        {
                            if (string.IsNullOrEmpty(Convert.ToString(searchData[displayField])))
                            {
                                errorsList.Add($"{caption}: {formField.Options.Label} - {valid.Message}");
                            }
                        }
                        else
                        {
                            errorsList.Add($"{caption}: {formField.Options.Label} - {valid.Message}");
                        }
                    }
                }
            }


            //Find existing item
            if (errorsList.Count == 0)
            {
                // Nothing is looked up or created when the lookup's values already have errors.
                var searchResult = LookupEntity(searchData, formField);
                //If not match set errors
                if (searchResult == null)//Record not found
                {
                    // A null result means no value could be used as a filter, so the key is
                    // cleared.
                    record[formField.FieldName] = null;
                    errorsList.Add($"{caption}: {formField.FieldName} is missing");
                    return errorsList;
                }
                else if (searchResult.Count > 1)//Duplicates found
                {
                    if (searchData.ContainsKey("firstName") && searchData.ContainsKey("lastName"))
                    {
                        var firstName = Convert.ToString(searchData["firstName"]);
                        var lastName = Convert.ToString(searchData["lastName"]);
                        errorsList.Add($"{caption}: there are multiple matches in the portal for: [{lastName}, {firstName}], please select correct match from the lookup");
                    }
                    else
                    {
                        errorsList.Add($"{caption}: there are multiple matches in the portal, please select the correct match from the lookup");
                    }
                }
                else if (searchResult.Count == 1)//Found exactly one match!
                {
                    // The record keeps the key of the single match.
                    record[formField.FieldName] = ((EntityRecord)searchResult.First()).Key;
                }
                else //Create new entity item
                {
                    // With no match and no adding, only a required lookup is an error; an optional
                    // one keeps its cell value as it was.
                    if (!formField.LookupOptions.AllowAdd)
                    {
                        if (formField.IsRequired)
                        {
                            errorsList.Add($"{caption}: there are no matches in the portal for this {searchEntity}, please select the correct match from the lookup");
                        }
                    }
                    else
                    {
                        // The new entity is saved with a "DRAFT" key and this status, without a
                        // journal entry. The submit path later copies it under a new key and
                        // deletes the draft.
                        searchData["internalStatus"] = 3;
                        searchData["key"] = $"DRAFT{Guid.NewGuid()}";
                        var newEntityRecord = Manager.AddOrUpdateNoJournal(searchEntity, JObject.FromObject(searchData));
                        record[formField.FieldName] = newEntityRecord.Key;
                    }
                }
            }
            return errorsList;

        }
        /// <summary>
        /// Builds equality filters from the non-empty values. When the lookup has model fields,
        /// only values of fields marked required there become filters, and names the model lacks
        /// are logged and skipped. With no model fields, every value is used. No filters gives
        /// null; otherwise every match is returned.
        /// </summary>
        private List<object> LookupEntity(Dictionary<string, object> searchData, ModelFieldInfoTemplate field)
        {
            var filters = new List<FieldFilterInfo>();

            foreach (var data in searchData)
            {
                var name = data.Key;
                var value = data.Value;
                if (value != null && !string.IsNullOrEmpty(Convert.ToString(value)))
                {
                    if (field.ModelFields.Count > 0)
                    {
                        if (field.ModelFields.ContainsKey(name))
                        {
                            var next = field.ModelFields[name];
                            if (next == null)
                            {
                                continue;
                            }
                            if (next.IsRequired)
                            {
                                filters.Add(FieldFilterInfo.EqualsValue(name, value));
                                continue;
                            }
                            continue;
                        }
                        else
                        {
                            Logger.LogError($"BatchUpload - Field was missing in the Form Model Lookup.  Please find the Form Id ({field.LookupOptions?.FormId}) and add the field ({name})! \nEntity: {FormModel.Entity}\nModel: {FormModel.Name}\nFormId: {field.LookupOptions?.FormId}\nEntityField: {name}");
                            continue;
                        }
                    }
                    filters.Add(FieldFilterInfo.EqualsValue(name, value));
                }
            }
            if (filters.Count == 0)
            {
                return null;
            }
            // The record list is reloaded on every call and replaces the copy cached by
            // GetMoreFieldInfo.
            field.SearchData = Manager.Lookup(field.DataRequest).GetAwaiter().GetResult();
            var queryData = field.SearchData.AsQueryable().Where(filters[0].ConvertToWhereClause(field.SearchRecordType));
            for (int i = 1; i < filters.Count; i++)
            {
                queryData = queryData.Where(filters[i].ConvertToWhereClause(field.SearchRecordType));
            }

            // The caller tells apart no match, one match and several.
            return queryData.ToList();
        }

    }
}
