/*
 * Row checks shared by the import and submit paths. Each check returns error strings and usually
 * rewrites the row value in place: to a case-normalized option, a parsed date, the key of a
 * matched lookup record, or null when the value is invalid. Field behaviours evaluate named
 * conditions against the row, then hide fields, set values, or add and remove "required" rules on
 * the shared ModelFieldInfoTemplate objects. GetMoreFieldInfo fills a model field with grid,
 * data-request, nested-model and search data the first time it is needed. GetData turns the
 * uploaded file into a DataTable, GetEntityDataFromRecord groups "entity.field" columns, and
 * RecheckEntitysForDraftRecords swaps draft keys for saved ones.
 */
using ExcelDataReader;
using LabWebPortalCore.Managers;
using LabWebPortalCore.Models;
using ALDANIX.Business;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Helpers;
using ALDANIX.Repository.quaroMex;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Threading.Tasks;

namespace LabWebPortalCore.Requests.BatchUpload
{
    public partial class BatchImportHandler
    {
        /// <summary>
        /// A single cell's comma-separated text becomes the list form, matched against the allowed
        /// options when there are any. A missing column counts as an empty cell.
        /// </summary>
        private List<string> SetAndValidateMultiSelectFields(Dictionary<string, object> entity, ModelFieldInfoTemplate fieldModelField, string formFieldCaption)
        {
            List<string> errors = new List<string>();
            var fieldName = fieldModelField.FieldName;
            // A missing column is added as null, so the reads below can use the indexer.
            if (!entity.ContainsKey(fieldName))
            {
                entity[fieldName] = null;
            }
            if (fieldModelField.Type?.ToLower() == "checkboxgroup")
            {
                string val = Convert.ToString(entity[fieldName]);
                if (!string.IsNullOrEmpty(val))
                {
                    // The text is wrapped first, then ValidateMultiSelectValues replaces it with
                    // the list of matched options. An empty cell is left as null.
                    entity[fieldName] = new string[] { Convert.ToString(entity[fieldName]) };
                    errors.AddRange(ValidateMultiSelectValues(entity, fieldModelField, formFieldCaption, val));
                }
            }
            if (fieldModelField.Type?.ToLower() == "multiselect")
            {
                var selectedValues = new List<string>();
                if (!string.IsNullOrEmpty(Convert.ToString(entity[fieldName])))
                {
                    // For example, "A, b ,C" becomes ["A", "b", "C"].
                    selectedValues.AddRange(Convert.ToString(entity[fieldName]).Split(',').Select(s => s.Trim()));
                }
                // An empty cell becomes an empty list rather than null.
                entity[fieldName] = selectedValues;
                // Without an option list, the split items are kept as typed and are not checked.
                if (selectedValues.Any() && fieldModelField.DataParams?.Values?.Any() == true)
                {
                    errors.AddRange(ValidateMultiSelectValues(entity, fieldModelField, formFieldCaption, string.Join(",", selectedValues)));
                }
            }
            return errors;
        }

        /// <summary>
        /// The type is compared ignoring case, and any type other than the three below is ignored.
        /// </summary>
        private void ProcessBehaviour(ModelBehaviourInfo behaviour, Dictionary<string, bool> conditions, Dictionary<string, object> entity, Dictionary<string, ModelFieldInfoTemplate> fields)
        {
            switch (behaviour.Type.ToLower())
            {
                case "sethidden":
                    ProcessSetHiddenBehavior(behaviour, conditions, entity, fields);
                    break;
                case "setrequired":
                    ProcessSetRequiredBehavior(behaviour, conditions, entity, fields);
                    break;
                case "changevalue":
                    ProcessChangeValueBehavior(behaviour, conditions, entity, fields);
                    break;
            }
        }
        /// <summary>
        /// Field names match ignoring case. With conditions, the value is written only when every
        /// named condition is true; with none, it is written every time, under the model's spelling
        /// of the key. A condition name missing from conditions makes the dictionary lookup throw.
        /// </summary>
        private void ProcessChangeValueBehavior(ModelBehaviourInfo behaviour, Dictionary<string, bool> conditions, Dictionary<string, object> entity, Dictionary<string, ModelFieldInfoTemplate> fields)
        {
            foreach (var field in fields)
            {
                if (behaviour.Fields.Any(f => f.ToLower() == field.Key.ToLower()))
                {
                    if (behaviour.Conditions.Any())
                    {
                        if (behaviour.Conditions.All(c => conditions[c]))
                        {
                            entity[field.Key] = behaviour.Value;
                            continue;
                        }
                    }
                    if (!behaviour.Conditions.Any())
                    {
                        entity[field.Key] = behaviour.Value;
                    }
                }
            }
        }
        /// <summary>
        /// Adds or removes the "required" rule on matching fields. These are shared model objects,
        /// whose rules ProcessRecord puts back after the row.
        /// </summary>
        private void ProcessSetRequiredBehavior(ModelBehaviourInfo behaviour, Dictionary<string, bool> conditions, Dictionary<string, object> entity, Dictionary<string, ModelFieldInfoTemplate> fields)
        {
            foreach (var field in fields)
            {
                bool matchedField = false;
                if (behaviour.Fields.Any(f => f.ToLower() == field.Key.ToLower()))
                {
                    if (behaviour.Conditions.Any())
                    {
                        if (behaviour.Conditions.All(c => conditions[c]))
                        {
                            matchedField = true;
                        }
                    }
                    if (!behaviour.Conditions.Any())
                    {
                        matchedField = true;
                    }
                }
                if (matchedField)
                {
                    //Process required
                    bool requiredValue = false;
                    // "true" or "false", in any case, sets the rule directly. Any other text is
                    // taken as the name of a condition whose result decides: a value of "isAdult"
                    // adds the rule when conditions["isAdult"] is true and removes it otherwise.
                    var parsed = bool.TryParse(Convert.ToString(behaviour.Value), out requiredValue);
                    if (parsed)
                    {
                        if (field.Value.ValidationRules == null)
                        {
                            // A list is created when there is none, and ProcessRecord puts the
                            // null back after the row.
                            field.Value.ValidationRules = new List<ModelValidationRuleInfo>();
                        }
                        if (requiredValue) //Must exist
                        {

                            if (field.Value.ValidationRules?.Any(r => r.Type == "required") == false)
                            {
                                field.Value.ValidationRules.Add(new ModelValidationRuleInfo()
                                {
                                    Type = "required",
                                    Message = "This field is required"
                                });
                            }
                        }
                        else//Must Not exist
                        {
                            if (field.Value.ValidationRules?.Any(r => r.Type == "required") == true)
                            {
                                // Only the first "required" rule is removed.
                                field.Value.ValidationRules.Remove(field.Value.ValidationRules.First(r => r.Type == "required"));
                            }
                        }
                    }
                    else//Required from conditions
                    {
                        var requiredCondition = Convert.ToString(behaviour.Value);
                        if (field.Value.ValidationRules == null)
                        {
                            field.Value.ValidationRules = new List<ModelValidationRuleInfo>();
                        }
                        if (conditions[requiredCondition]) //Must exist
                        {
                            if (field.Value.ValidationRules?.Any(r => r.Type == "required") == false)
                            {
                                field.Value.ValidationRules.Add(new ModelValidationRuleInfo()
                                {
                                    Type = "required",
                                    Message = "This field is required"
                                });
                            }
                        }
                        else//Must Not exist
                        {
                            if (field.Value.ValidationRules?.Any(r => r.Type == "required") == true)
                            {
                                field.Value.ValidationRules.Remove(field.Value.ValidationRules.First(r => r.Type == "required"));
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Hiding a field nulls its value and every "prefix.x" column of its lookup, then drops the
        /// "required" rule for the rest of the row.
        /// </summary>
        private void ProcessSetHiddenBehavior(ModelBehaviourInfo behaviour, Dictionary<string, bool> conditions, Dictionary<string, object> entity, Dictionary<string, ModelFieldInfoTemplate> fields)
        {
            foreach (var field in fields)
            {
                bool matchedField = false;
                if (behaviour.Fields.Any(f => f.ToLower() == field.Key.ToLower()))
                {
                    if (behaviour.Conditions.Any())
                    {
                        if (behaviour.Conditions.All(c => conditions[c]))
                        {
                            matchedField = true;
                        }
                    }
                    if (!behaviour.Conditions.Any())
                    {
                        matchedField = true;
                    }
                }
                if (matchedField)
                {
                    var hidden = false;
                    // A value of "false" changes nothing. Non-boolean text names the condition
                    // that decides whether the field is hidden.
                    var parsed = bool.TryParse(Convert.ToString(behaviour.Value), out hidden);
                    if (parsed)
                    {
                        if (hidden)//Hide field
                        {
                            entity[field.Key] = null;
                            foreach (var searchEntry in entity.ToList())
                            {
                                // For example, hiding "facilityKey" also clears "facility.name"
                                // and any other "facility." column.
                                if (searchEntry.Key.StartsWith($"{field.Key.Replace("Key", "")}."))
                                {
                                    entity[searchEntry.Key] = null;
                                }
                            }
                            // With the rule gone, later checks in this row no longer require the
                            // field.
                            if (field.Value.ValidationRules?.Any(r => r.Type == "required") == true)
                            {
                                field.Value.ValidationRules.Remove(field.Value.ValidationRules.First(r => r.Type == "required"));
                            }
                        }
                    }
                    else
                    {
                        var hideConditon = Convert.ToString(behaviour.Value);
                        if (conditions[hideConditon])
                        {
                            //Hide field
                            entity[field.Key] = null;
                            foreach (var searchEntry in entity.ToList())
                            {
                                if (searchEntry.Key.StartsWith($"{field.Key.Replace("Key", "")}."))
                                {
                                    entity[searchEntry.Key] = null;
                                }
                            }
                            if (field.Value.ValidationRules?.Any(r => r.Type == "required") == true)
                            {
                                field.Value.ValidationRules.Remove(field.Value.ValidationRules.First(r => r.Type == "required"));
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Compares text without regard to case. Contains, StartsWith and EndsWith test whether the
        /// entity's value contains the configured value.
        /// </summary>
        private bool CalculateCondition(ModelCalculateInfo info, Dictionary<string, object> entity)
        {
            var value = info.Value;
            var op = info.Operator;
            var fieldName = info.Field;
            if (!entity.ContainsKey(fieldName))
            {
                return false;//This is incorrect but we had no data to check with.
            }
            // Null becomes an empty string and both sides are lowercased, so Equals treats "Yes"
            // and "yes" as equal, and IsEmpty is true for a null value.
            var entityValue = Convert.ToString(entity[fieldName])?.ToLower() ?? "";
            value = value.ToLower();
            switch (op)
            {
                case FilterOperator.Contains:
                    return entityValue.Contains(value);
                case FilterOperator.Equals:
                    return entityValue == value;
                case FilterOperator.NotEqual:
                    return entityValue != value;
                case FilterOperator.IsEmpty:
                    return string.IsNullOrEmpty(entityValue);
                case FilterOperator.IsNotEmpty:
                    return !string.IsNullOrEmpty(entityValue);
                case FilterOperator.NotContains:
                    return !entityValue.Contains(value);
                case FilterOperator.StartsWith:
                    return entityValue.StartsWith(value);
                case FilterOperator.EndsWith:
                    return entityValue.EndsWith(value);
                default:
                    // Operators not listed here give false.
                    return false;
            }
        }
        /// <summary>
        /// Three cases follow: multi-select types, a fixed option list with no data request, and a
        /// lookup against the field's cached SearchData.
        /// </summary>
        private List<string> ValidateFieldValues(Dictionary<string, object> entity, ModelFieldInfoTemplate fieldModelField, string formFieldCaption)
        {
            List<string> errors = new List<string>();

            // Without DataParams there is nothing to check against, so the value is accepted as it
            // is.
            if (fieldModelField.DataParams == null) //fields with a value option
            {
                return errors;
            }
            //IF Checkboxgroup Field or ISmultiSelect
            var fieldName = fieldModelField.FieldName;
            if (fieldModelField.Type?.ToLower() == "checkboxgroup" || fieldModelField.Type?.ToLower() == "multiselect")
            {
                errors.AddRange(SetAndValidateMultiSelectFields(entity, fieldModelField, formFieldCaption));
                return errors;
            }
            //IF NO DATA REQUEST AND NO TYPE-AHEAD
            if (fieldModelField.DataRequest == null)
            {
                if (!entity.ContainsKey(fieldName))
                {
                    entity[fieldName] = null;
                }
                string val = Convert.ToString(entity[fieldName]);
                if (!string.IsNullOrEmpty(val))
                {

                    if (fieldModelField.DataParams.Values != null)
                    {
                        // Matching ignores case, and the stored value takes the option's spelling:
                        // "male" against ["Male", "Female"] becomes "Male". A value that matches
                        // nothing is reported and cleared.
                        if (!fieldModelField.DataParams.Values.Any(v => v.ToLower() == val.ToLower()))
                        {
                            errors.Add($"{formFieldCaption}: {fieldModelField.Options.Label} - Invalid data!");
                            entity[fieldName] = null;
                        }
                        else
                        {
                            //normalize case
                            var newValue = fieldModelField.DataParams.Values.FirstOrDefault(v => v.ToLower() == val.ToLower());
                            if (newValue == null)
                            {
                                errors.Add($"{formFieldCaption}: {fieldModelField.Options.Label} - Invalid data!");
                                entity[fieldName] = null;

                            }
                            else
                            {
                                entity[fieldName] = newValue;
                            }
                        }
                    }
                }
                else
                {
                    // An empty value gives one error for each "required" rule the field has at
                    // this point, including rules added by behaviours.
                    if (fieldModelField.ValidationRules != null)
                    {
                        foreach (var valid in fieldModelField.ValidationRules)
                        {
                            if (valid.Type == "required")
                            {
                                errors.Add($"{formFieldCaption}: {fieldModelField.Options.Label} - {valid.Message}");
                                entity[fieldName] = null;
                            }
                        }
                    }
                }
                return errors;
            }

            //IF TYPE AHEAD WITH DATA REQUEST AND DATA PARAMS
            var fieldKey = "";
            if (entity.ContainsKey(fieldName))
            {
                fieldKey = Convert.ToString(entity[fieldName]);
            }
            var lookupEntity = fieldModelField.DataRequest.RepoName;
            var lookupField = fieldModelField.DataParams.DisplayField;
            List<FieldFilterInfo> filter;
            IQueryable<object> searchData;

            // An empty value, or a field whose search data was never loaded, is checked only for
            // "required" and then accepted.
            if (string.IsNullOrEmpty(fieldKey) || fieldModelField.SearchData == null)
            {
                if (fieldModelField.ValidationRules != null)
                {
                    if (fieldModelField.ValidationRules.Any(rule => rule.Type == "required"))
                    {
                        foreach (var valid in fieldModelField.ValidationRules)
                        {
                            if (valid.Type == "required")
                            {
                                errors.Add($"{formFieldCaption}: {fieldModelField.Options.Label} - {valid.Message}");
                                entity[fieldName] = null;//WE will need to set to default null 
                            }
                        }
                    }
                }
                return errors;
            }



            filter = new List<FieldFilterInfo>();
            // The first filter matches the lookup's display field against the cell text, so the
            // cell holds what the user sees rather than the key.
            filter.Add(FieldFilterInfo.EqualsValue(lookupField, fieldKey));

            if (fieldModelField.DataParams.Filter != null && fieldModelField.DataParams.Filter.Any())
            {
                foreach (var param in fieldModelField.DataParams.Filter)
                {
                    if (param.Values.Any())
                    {
                        // A filter value such as "@facilityKey" names another column of the row,
                        // and that column's value becomes the filter value. A missing column makes
                        // the indexer throw.
                        var paramKey = Convert.ToString(param.Values.First()).Replace("@", "");
                        var paramValue = Convert.ToString(entity[paramKey]);
                        // An empty dependent value fails this field even when the cell itself was
                        // filled.
                        if (string.IsNullOrEmpty(paramValue))
                        {
                            errors.Add($"{formFieldCaption}: {fieldModelField.Options.Label} - Invalid data!");
                            entity[fieldName] = null;
                            return errors;
                        }
                        filter.Add(new FieldFilterInfo()
                        {
                            FieldName = param.FieldName,
                            Operator = param.Operator,
                            Values = new List<object>() { paramValue }
                        });
                    }
                }
            }
            // Each filter adds a further Where clause, so a record must pass all of them, and only
            // the first match is used.
            searchData = fieldModelField.SearchData.AsQueryable().Where(filter[0].ConvertToWhereClause(fieldModelField.SearchRecordType));
            for (int i = 1; i < filter.Count; i++)
            {
                searchData = searchData.Where(filter[i].ConvertToWhereClause(fieldModelField.SearchRecordType));
            }
            var item = searchData.FirstOrDefault();
            if (item == null)
            {
                errors.Add($"{formFieldCaption}: {fieldModelField.Options.Label} - Invalid data!");
                entity[fieldName] = null;
                return errors;
            }
            var jItem = JObject.FromObject(item);
            // The display text is replaced by the match's ValueField, or by its "Key" when none is
            // set, read ignoring case. A match without that property stores null.
            var key = fieldModelField.DataParams.ValueField ?? "Key";
            entity[fieldName] = Convert.ToString(jItem.GetValue(key, StringComparison.OrdinalIgnoreCase)?.Value<string>());
            if (fieldModelField.LookupFields != null)
            {
                foreach (var field in fieldModelField.LookupFields)
                {
                    // Each lookup field of the model can react to the matched record through
                    // conditions and behaviours.
                    ValidateLookupFieldDependency(entity, field, jItem, fieldName);
                }
            }
            return errors;
        }
        //DATETIME STRING to DATETIME Value/NULL
        public List<string> ValidateDateTime(string caption, string input, ModelFieldInfoTemplate field, out DateTime? output)
        {
            // Text is parsed with DateTime.TryParse, which follows the current culture. Empty or
            // unparseable input leaves output null.
            List<string> errorList = new List<string>();
            output = null;
            DateTime checking = DateTime.MinValue;
            var parsed = DateTime.TryParse(input, out DateTime parsedInput);
            if (parsed) //when parsing time from datetime offset info will be lost
            {
                // The kind is reset, so any offset in the text is dropped and only the written
                // clock time is kept.
                checking = new DateTime(parsedInput.Year, parsedInput.Month, parsedInput.Day, parsedInput.Hour, parsedInput.Minute, parsedInput.Second, DateTimeKind.Unspecified);
                if (field.Type == "dateTimePicker")
                {
                    // The user's offset is taken from UserLocalTime with single quotes removed,
                    // then subtracted: 10:00 entered with an offset of -05:00 becomes 15:00 UTC.
                    var userOffset = DateTimeOffset.Parse(UserLocalTime.Replace("'", ""));
                    var convertDateWithOffset = checking - userOffset.Offset;
                    checking = new DateTime(convertDateWithOffset.Year, convertDateWithOffset.Month, convertDateWithOffset.Day, convertDateWithOffset.Hour, convertDateWithOffset.Minute, convertDateWithOffset.Second, DateTimeKind.Utc);
                }
                output = checking;
                if (field.Options.DisableFuture)
                {
                    // The comparison is against UTC now, and a date-only value is compared as it
                    // was written.
                    if (checking > DateTime.UtcNow)
                    {
                        output = null;
                        errorList.Add($"{caption}: {field.Options.Label} - Date cannot be in the future");
                    }
                }
                // A value can fail both checks, and it then gets two errors.
                if (checking < new DateTime(1900, 1, 1))
                {
                    output = null;
                    errorList.Add($"{caption}: {field.Options.Label} - Date must be greater than 1/1/1900");
                }
            }
            else
            {
                // Empty text is not an error here, because required checks are made elsewhere.
                if (!string.IsNullOrEmpty(input))
                {
                    output = null;
                    errorList.Add($"{caption}: {field.Options.Label} - Invalid Date");
                }
            }
            return errorList;
        }

        //DATETIME DATETIME? to DATETIME Value/NULL
        public List<string> ValidateDateTime(string caption, DateTime? input, ModelFieldInfoTemplate field, out DateTime? output)
        {
            // DateTime input is taken as it stands, without the offset conversion that the string
            // overload applies.
            List<string> errorList = new List<string>();
            output = null;
            DateTime checking = DateTime.MinValue;
            if (input.HasValue)
            {
                checking = input.Value;
                output = checking;
                if (field.Options.DisableFuture)
                {
                    if (checking > DateTime.UtcNow)
                    {
                        output = null;
                        errorList.Add($"{caption}: {field.Options.Label} - Date cannot be in the future");
                    }
                }
                if (checking < new DateTime(1900, 1, 1))
                {
                    output = null;
                    errorList.Add($"{caption}: {field.Options.Label} - Date must be greater than 1/1/1900");
                }
            }
            // A failed check or a null input gives a null output.
            return errorList;
        }
        private List<string> ValidateMaxLength(string caption, Dictionary<string, object> entity, ModelFieldInfoTemplate modelField)
        {
            List<string> errors = new List<string>();
            var fieldName = modelField.FieldName;

            //process maxlength, 0 or (doesnt exist) = unlimited
            if (modelField.Options != null && modelField.Options.InputProps != null && modelField.Options.InputProps.MaxLength != 0)
            {
                // With a MaxLength of 10, a 12-character value fails. ErrorLabel, when set,
                // replaces the default message, and values are measured by their text form.
                string inputValue = "";
                if (entity.ContainsKey(fieldName))
                {
                    inputValue = Convert.ToString(entity[fieldName]);
                }
                if (!string.IsNullOrEmpty(inputValue))
                {
                    if (inputValue.Length > modelField.Options.InputProps.MaxLength)
                    {
                        if (!string.IsNullOrEmpty(modelField.Options.ErrorLabel))
                        {
                            errors.Add($"{caption}: {modelField.Options.Label} - {modelField.Options.ErrorLabel}");
                        }
                        else
                        {
                            errors.Add($"{caption}: {modelField.Options.Label} - must be with a maximum length of {modelField.Options.InputProps.MaxLength}");
                        }
                    }
                }
            }
            return errors;
        }

        /// <summary>
        /// Runs only when the lookup field has both calculate variables and behaviours. Each
        /// property of the matched record is copied onto the row under the base field name plus the
        /// property name, with no separator, so "facilityKey" and "Name" give "facilityKeyName".
        /// The behaviours then act on the top-level ModelFields.
        /// </summary>
        private void ValidateLookupFieldDependency(Dictionary<string, object> entity, ModelLookupFieldInfo field, JObject item, string baseField)
        {
            if (field.Settings.CalculateVariables.Any() && field.Settings.Behaviours.Any())//Check Dependent Calculations
            {
                var conditions = new Dictionary<string, bool>();
                //Copy full entiy info, so search can be performed across, all data
                foreach (var lookItem in item)
                {
                    // Values are stored as JSON tokens, not plain strings.
                    entity[$"{baseField}{lookItem.Key}"] = lookItem.Value;
                }
                foreach (var calculatedItem in field.Settings.CalculateVariables)
                {
                    var fieldName = calculatedItem.Value.Field;
                    var value = entity.FirstOrDefault(x => string.Equals(x.Key, fieldName, StringComparison.OrdinalIgnoreCase)).Value;
                    conditions[calculatedItem.Key] = CalculateCondition(calculatedItem.Value, entity);
                }
                foreach (var behaviour in field.Settings.Behaviours)
                {
                    ProcessBehaviour(behaviour, conditions, entity, ModelFields);
                }
            }
        }

        /// <summary>
        /// Conditions and behaviours run against the given values, here a lookup's search data, and
        /// against the lookup's own fields. The method returns a new empty list, so it has effect
        /// only through those changes.
        /// </summary>
        private List<string> ValidateFieldDependency(Dictionary<string, object> entity, ModelFieldInfoTemplate field, Dictionary<string, ModelFieldInfoTemplate> fieldModelFields)
        {
            if (field.CalculateVariables.Any() && field.Behaviours.Any())//Check Dependent Calculations
            {
                var conditions = new Dictionary<string, bool>();
                foreach (var calculatedItem in field.CalculateVariables)
                {
                    conditions[calculatedItem.Key] = CalculateCondition(calculatedItem.Value, entity);
                }
                foreach (var behaviour in field.Behaviours)
                {
                    ProcessBehaviour(behaviour, conditions, entity, fieldModelFields);
                }
            }
            return new List<string>();
        }

        /// <summary>
        /// Picks every allowed option that is one of the cell's comma-separated items, ignoring case.
        /// The row fails unless the sorted comma-separated input matches the sorted picks exactly.
        /// </summary>
        private List<string> ValidateMultiSelectValues(Dictionary<string, object> entity, ModelFieldInfoTemplate fieldModelField, string formFieldCaption, string val)
        {
            List<string> errors = new List<string>();
            var valueMatches = fieldModelField.DataParams.Values;
            var checkboxKey = fieldModelField.FieldName;
            //Direct Match Checkbocx
            List<string> selecteValues = new List<string>();
            foreach (var option in valueMatches)
            {
                // Matching is by whole item, so "Red Blue" selects "Red Blue" alone, not "Red".
                if (val.Split(',').Any(s => s.Trim().ToLower() == option.ToLower()) && !selecteValues.Contains(option))
                {
                    selecteValues.Add(option);
                }
            }
            // The row value becomes the matched options, in the option list's spelling and order.
            entity[checkboxKey] = selecteValues;
            //Caclulate inputted values
            var valuesInput = val
                .Trim(' ')
                .Replace(", ", ",")
                .Split(",")
                .Select(s => s.Trim())
                .OrderBy(it => it);

            // For example, "b, a" with options ["A", "B"] gives "a,b" and "A,B", which are equal
            // ignoring case. "a, x" gives "a,x" against "A" and fails, and so does "a,a" against
            // "A".
            var actualInput = string.Join(',', valuesInput.OrderBy(it => it));
            var actualOuput = string.Join(',', selecteValues.OrderBy(it => it));
            if (actualInput.ToLower() != actualOuput.ToLower())
            {
                errors.Add($"{formFieldCaption}: {fieldModelField.Options.Label} - One or more items does not exist or does not match available data set");
            }
            return errors;
        }

        /// <summary>
        /// Setting FieldName first marks the field as filled, since callers call this only while
        /// FieldName is empty. Caption becomes the label of the grid column's first group, or an
        /// empty string when it has none.
        /// </summary>
        private bool GetMoreFieldInfo(string fieldName, ModelFieldInfoTemplate field)
        {
            field.FieldName = fieldName;
            // When BatchProgram is null, the grid column and caption are left as they are.
            var gridColumn = BatchProgram?.Fields.FirstOrDefault(f => f.Key == fieldName);
            if (gridColumn != null)
            {
                string groupCaption = "";
                field.GridColumn = gridColumn;
                if (gridColumn.Groups.Any())
                {
                    groupCaption = BatchProgram.Fields.FirstOrDefault(f => f.Key == gridColumn.Groups.First())?.Label ?? groupCaption;
                }
                field.Caption = groupCaption;
            }
            if (!string.IsNullOrEmpty(field.DataParams?.DataRequestKey))
            {
                field.DataRequest = DataRequestRepo.GetRequest(field.DataParams.DataRequestKey);
            }
            if(!string.IsNullOrEmpty(field.LookupOptions?.FormId))
            {
                // The lookup form's model is loaded and each of its fields is filled the same way,
                // so nested fields are ready for FillEntityData.
                var lookupForm = FormRepo.GetFormOnly(field.LookupOptions?.FormId);
                var lookupModel = FormRepo.GetModel(lookupForm.ModelKey);
                field.ModelFields = lookupModel.Fields.Deserialize<Dictionary<string, ModelFieldInfoTemplate>>();
                foreach(var keyPair in field.ModelFields)
                {
                    GetMoreFieldInfo(keyPair.Key, keyPair.Value);
                }
            }
            if (field.DataRequest != null)
            {
                // The lookup's full record list is loaded once here, blocking on the task, and
                // kept in SearchData for every later row.
                field.SearchData = Manager.Lookup(field.DataRequest).GetAwaiter().GetResult();
                field.SearchRecordType = Manager.GetRepoRecordType(field.DataRequest.RepoName);

            }
            if (field.Type?.ToLower() == "checkboxgroup" && field.DataParams != null && (field.DataParams.Values == null || field.DataParams.Values.Any() == false))
            {
                // A checkbox group with no fixed options takes them from its search data.
                field.DataParams.Values = StripFieldValues(field);
            }
            // The result is true on every path, so callers never skip a field because of it.
            return true;
        }
        /// <summary>
        /// Reads each record's display property by reflection, ignoring case. The first record with
        /// a true IsDefault ends the scan, and its value becomes the only option. Otherwise the
        /// distinct display values are returned in order, and a field with no data request gets an
        /// empty list.
        /// </summary>
        private List<string> StripFieldValues(ModelFieldInfoTemplate field)
        {
            if (field.DataRequest != null)
            {
                var result = new List<string>();
                foreach (var data in field.SearchData)
                {
                    var property = data.GetType().GetProperty(field.DataParams.DisplayField, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    var entry = Convert.ToString(property.GetValue(data));
                    var isDef = data.GetType().GetProperty("IsDefault", BindingFlags.Public | BindingFlags.Instance| BindingFlags.IgnoreCase);
                    if (isDef != null)
                    {
                        var final = Convert.ToBoolean(isDef.GetValue(data));
                        if (final)
                        {
                            return new List<string> { entry };
                        }
                    }
                    result.Add(entry);
                }
                return new List<string>(result.Distinct());
            }
            return new List<string>();
        }
        private Task<DataTable> GetData(string filePath)
        {
            DataTable dataTable = new DataTable();
            using (var stream = File.OpenRead(filePath))
            {
                using (var reader = ExcelReaderFactory.CreateReader(stream))
                {
                    // Only the first sheet is read, and AsDataSet with no configuration keeps the
                    // header rows as data rows.
                    var result = reader.AsDataSet();
                    dataTable = result.Tables[0];
                }
            }

            var originalHeaders = new List<string>();
            // The first row holds the field keys written by the spreadsheet generator, and they
            // become the column names below.
            var data = dataTable.Rows[0];
            foreach (var header in data.ItemArray)
            {
                originalHeaders.Add(header.ToString());
            }

            //Clear the header/info rows as we dont need them anymore!
            for (int i = 0; i < (ExcelHelper.FirstDataRowNumber - 1); i++)
            {
                // The first FirstDataRowNumber - 1 rows are dropped: with a value of 3, rows 1 and
                // 2 go and the table starts at spreadsheet row 3.
                dataTable.Rows.RemoveAt(0);
            }
            //Enforce our columns names for repeatability.
            for (int i = 0; i < dataTable.Columns.Count; i++)
            {
                DataColumn column = dataTable.Columns[i];
                // Column names must be unique, so two headers with the same text make the rename
                // throw.
                column.ColumnName = originalHeaders[i];
            }
            // AcceptChanges commits the row removals.
            dataTable.AcceptChanges();

            //Check for quoted values and update datatable
            //Many programs wrap a field name and a field value in quotes
            //EX: "Collection Date","1/21/2021"
            //Lets Clear it do we don't have to clean it later
            foreach (DataRow row in dataTable.Rows)
            {
                for (int i = 0; i < row.ItemArray.Length; i++)
                {
                    string rowData = Convert.ToString(row[i]);
                    if (rowData.Contains("\""))
                    {
                        // Every double quote is removed, not just the outer ones. Only these
                        // values are trimmed; the others stay as read.
                        row[i] = rowData.Replace("\"", "").Trim();
                    }
                }
            }
            return Task.FromResult(dataTable);
        }

        //ENTITY HELPERS
        private Dictionary<string, Dictionary<string, object>> GetEntityDataFromRecord(Dictionary<string, object> record)
        {
            var entityData = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            foreach (var keypair in ModelFields)
            {
                var fieldName = keypair.Key;
                var field = keypair.Value;
                if (field.LookupOptions != null)
                {
                    if (string.IsNullOrEmpty(field.FieldName))
                    {
                        // Field info is filled here because DataRequest is needed below.
                        GetMoreFieldInfo(fieldName, field);
                    }
                    if (field.DataRequest != null)
                    {
                        var searchEntity = "";
                        searchEntity = field.DataRequest.RepoName;
                        // These four key names map to fixed entity names, and any other lookup
                        // uses its repository name.
                        if (fieldName.ToLower() == "physiciankey")
                        {
                            searchEntity = "physician";
                        }
                        if (fieldName.ToLower() == "collectionfacilitykey")
                        {
                            searchEntity = "collectionfacility";
                        }
                        if (fieldName.ToLower() == "primaryinsurancekey")
                        {
                            searchEntity = "primaryinsurance";
                        }
                        if (fieldName.ToLower() == "secondaryinsurancekey")
                        {
                            searchEntity = "secondaryinsurance";
                        }
                        var entityDatarecord = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        //in case of a two lookups using the same entity data we should not overlap
                        if (entityData.ContainsKey(searchEntity))
                        {
                            entityDatarecord = entityData[searchEntity];
                        }
                        else
                        {
                            entityData.Add(searchEntity, entityDatarecord);
                        }
                        //This lookup field doesnt have a key field 
                        //this field has a direct match to display field to search directly.
                        if (field.LookupOptions?.AllowAdd == false)
                        {
                            // A lookup that cannot add has no "entity.field" columns. Its own cell
                            // holds the display value, so "Main Lab" in that cell is stored under
                            // the display field name. A missing cell is added to the row as null.
                            string displayField = field.DataParams?.DisplayField;
                            if (!record.ContainsKey(fieldName))
                            {
                                record.Add(fieldName, null);
                            }
                            if (!entityDatarecord.ContainsKey(displayField))
                            {
                                // When two lookups share an entity, the first one's value is kept.
                                entityDatarecord.Add(displayField, record[fieldName]);
                            }

                        }
                        foreach (var entry in record)
                        {
                            // "Physician.LastName" for the entity "physician" gives the key
                            // "LastName". Text after a second dot is dropped, and a null value
                            // becomes an empty string.
                            if (entry.Key.ToLower().StartsWith($"{searchEntity}.".ToLower()))
                            {
                                var nextKeys = entry.Key.Split('.');
                                var entityKey = nextKeys[1];
                                var value = entry.Value;
                                entityDatarecord[entityKey] = Convert.ToString(value)?.Trim();
                            }
                        }
                    }
                }
            }
            return entityData;
        }

        /// <summary>
        /// For each recorded entity, its stored JSON is searched as plain text for each draft key
        /// in KeyMatches. If any is found, every occurrence is replaced by the saved key, and the
        /// entity is saved without a journal entry.
        /// </summary>
        private void RecheckEntitysForDraftRecords()
        {
            foreach (var recheckPair in Rechecks)
            {
                bool dirty = false;
                var recheck = recheckPair.Value;
                if (!string.IsNullOrEmpty(recheck.Key))
                {
                    var jItem = Manager.GetAsJObject(recheck.RepoName, recheck.Key);
                    // An entity that can no longer be loaded is skipped.
                    if (jItem != null)
                    {
                        string jsonData = jItem.ToString();
                        foreach (var kp in KeyMatches)
                        {
                            var oldKey = kp.Key;
                            var newKey = kp.Value;
                            if (jsonData.Contains(oldKey))
                            {
                                dirty = true;
                                jsonData = jsonData.Replace(oldKey, newKey);
                            }
                        }
                        if (dirty)
                        {
                            Manager.AddOrUpdateNoJournal(recheck.RepoName, JObject.Parse(jsonData));
                        }
                    }
                }
            }
        }
    }
}
