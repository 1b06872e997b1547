/*
 * Builds the downloadable import template for a batch program. Handle first calls
 * SetupGenerateSpereadsheetProcess, which loads the template and its form model into the handler's
 * shared properties. It then walks TemplateFields in order. Each visible field that the model also
 * defines becomes a column descriptor, followed by the columns of its lookup form when that lookup
 * allows adding. Each descriptor's Field and Caption fill the top two cells of one column on a
 * sheet named "Batch", and the saved workbook is returned as bytes. GetSearchFieldKey is used by
 * the submit and import paths to find the record key that a lookup field is stored under.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LabWebPortalCore.Managers;
using LabWebPortalCore.Models;
using ALDANIX.Business;
using static ALDANIX.Business.Common;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Helpers;
using ALDANIX.Repository.quaroMex;
using MediatR;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Http;

namespace LabWebPortalCore.Requests.BatchUpload
{
    public partial class BatchImportHandler : IRequestHandler<GenerateSpreadsheetRequest, byte[]>
    {
        /// <summary>
        /// Builds the .xlsx of the visible template fields that also appear in the form model: their
        /// field names on line 1, their captions on line 2, data from ExcelHelper.FirstDataRowNumber.
        /// </summary>
        public async Task<byte[]> Handle(GenerateSpreadsheetRequest request, CancellationToken cancellationToken)
        {
            // Setup has to run first. It fills BatchProgram, FormModel, ModelFields and
            // TemplateFields, which the loop and CreateSpreadsheetField read, and it throws
            // FileNotFoundException when the template or its model is missing.
            await SetupGenerateSpereadsheetProcess(request);

            var templateFields = new List<SpreadsheetFieldInfo>();
            foreach(var field in TemplateFields)
            {
                // A hidden template field gets no column, and neither does one whose key has no
                // entry in the model.
                if(field.Visible && ModelFields.ContainsKey(field.Key))
                {
                    var modelField = ModelFields[field.Key];
                    var spreadsheetField = await CreateSpreadsheetField(field, modelField);
                    templateFields.Add(spreadsheetField);
                    // Lookup columns go straight after their parent column, so with AllowAdd a
                    // "facilityKey" column is followed by its "facility.<child>" columns.
                    templateFields.AddRange(await CreateLookupField(spreadsheetField, field, modelField));
                }
            }

            using (var workbook = new XLWorkbook())
            using (var stream = new MemoryStream())
            {
                var sheet = workbook.AddWorksheet("Batch");
                for (int i = 0; i < templateFields.Count; i++)
                {
                    // ClosedXML cells are 1-based, so descriptor i goes to column i + 1. GetData
                    // later takes this first row as the column names, which makes these keys the
                    // record keys on import.
                    sheet.Cell(1, i + 1).Value = templateFields[i].Field;
                    sheet.Cell(2, i + 1).Value = templateFields[i].Caption;
                }
                workbook.SaveAs(stream);
                // ToArray copies the buffer before the using blocks dispose the stream and the
                // workbook.
                return stream.ToArray();
            }
        }

        private async Task SetupGenerateSpereadsheetProcess(GenerateSpreadsheetRequest request)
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
            UserLocalTime = request.LocalUserTime;
            // The model's fields are stored as serialized text and become a dictionary keyed by
            // field key, the same keys the template fields use.
            ModelFields = FormModel.Fields.Deserialize<Dictionary<string, ModelFieldInfoTemplate>>();
            TemplateFields = BatchProgram.Fields;
        }

        /// <summary>
        /// Describes one template column. Its group comes from the field's first group entry,
        /// and its allowed values come from the model.
        /// </summary>
        private Task<SpreadsheetFieldInfo> CreateSpreadsheetField(BatchUploadField templateField, ModelFieldInfoTemplate modelField)
        {
            // Group headers are the template fields flagged IsGroup, and the list is rebuilt on
            // each call.
            var groups = TemplateFields.Where(f => f.IsGroup).ToList();
            var spreadsheetField = new SpreadsheetFieldInfo()
            {
                Caption = templateField.Label,
                Type = modelField.Type,
                IsRequired = modelField.Options.Required,
                Field = templateField.Key,
                LookupDataRequest = modelField.DataParams?.DataRequestKey,
                LookupDisplayField = modelField.DataParams?.DisplayField
            };
            // Only a field that belongs to a group of the template gets one; any other field is left
            // ungrouped.
            if (groups.Any() && templateField.Groups.Any())
            {
                // Only the first group key counts. If no group header has that key, GroupLevel and
                // GroupName are set to null.
                var group = groups.FirstOrDefault(f => f.Key == templateField.Groups.First());
                spreadsheetField.GroupLevel = group?.Key;
                spreadsheetField.GroupName = group?.Label;
            }
            if (modelField.DataParams?.Values != null && modelField.DataParams?.Values.Any() == true)
            {
                // A new list is built, so the descriptor does not hold the model's own list.
                spreadsheetField.Values = new List<string>(modelField.DataParams.Values);
            }

            return Task.FromResult(spreadsheetField);
        }

        /// <summary>
        /// Returns an empty list unless the model field's lookup allows adding. When it does, it
        /// returns one descriptor for each field of the lookup form's model that is not read-only.
        /// </summary>
        private Task<List<SpreadsheetFieldInfo>> CreateLookupField(SpreadsheetFieldInfo field, BatchUploadField templateField, ModelFieldInfoTemplate modelField)
        { 
            var allDataItems = new List<SpreadsheetFieldInfo>();
            // Every "Key" in the field key is removed, so "collectionFacilityKey" gives the prefix
            // "collectionFacility" and child columns such as "collectionFacility.name".
            var prefix = field.Field.Replace("Key", "");
            if (modelField.LookupOptions?.AllowAdd ?? false)
            {
                var lookupForm = FormRepo.GetFormOnly(modelField.LookupOptions.FormId);
                var lookupModel = FormRepo.GetModel(lookupForm.ModelKey);
                var lookupFields = lookupModel.Fields.Deserialize<Dictionary<string, ModelFieldInfoTemplate>>();
                foreach (var child in lookupFields)
                {
                    if (!child.Value.Options.ReadOnly)
                    {
                        // Children take the parent's group, so they sit under the same header.
                        var childField = new SpreadsheetFieldInfo()
                        {
                            Caption = child.Value.Options.Label,
                            IsRequired = child.Value.Options.Required,
                            Type = child.Value.Type,
                            Field = $"{prefix}.{child.Key}",
                            Entity = $"{prefix}",
                            GroupLevel = field.GroupLevel,
                            GroupName = field.GroupName,
                            LookupDataRequest = child.Value?.DataParams?.DataRequestKey,
                            LookupDisplayField = child.Value?.DataParams?.DisplayField,
                        };
                        if (child.Value.DataParams?.Values != null && child.Value.DataParams?.Values.Any() == true)
                        {
                            childField.Values = new List<string>(child.Value.DataParams.Values);
                        }
                        if (!child.Value.Options.ReadOnly)
                        {
                            allDataItems.Add(childField);
                        }
                    }
                }
            }
            return Task.FromResult(allDataItems);
        }
        private string GetSearchFieldKey(ModelFieldInfoTemplate formField)
        {
            // DataRequest must be set, and both callers return early when it is null.
            string searchEntity = formField.DataRequest.RepoName;
            // Each matching check below replaces searchField, so the last one that matches wins:
            // "physicianKey" ends as "physician" and "primaryInsuranceKey" as "primaryinsurance".
            string searchField = $"{searchEntity}Key";
            if (formField.FieldName.StartsWith("physician"))
            {
                searchField = "physicianKey";
            }
            if (formField.FieldName.ToLower().StartsWith("physician"))
            {
                searchField = "physician";
            }
            if (formField.FieldName.ToLower().StartsWith("collectionfacility"))
            {
                searchField = "collectionfacility";
            }
            if (formField.FieldName.ToLower().StartsWith("primaryinsurancekey"))
            {
                searchField = "primaryinsurance";
            }
            if (formField.FieldName.ToLower().StartsWith("secondaryinsurancekey"))
            {
                searchField = "secondaryinsurance";
            }
            // Callers adjust the ending themselves: ProcessEntityData appends "Key" when it is
            // missing, and FillEntityData strips it.
            return searchField;
        }
    }
}
