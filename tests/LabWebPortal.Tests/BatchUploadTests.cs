using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ALDANIX.Business;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.SupportClasses;
using ALDANIX.Repository.quaroMex;
using ALDANIX.Repository.quaroMex.Managers;
using ClosedXML.Excel;
using LabWebPortalCore.Requests.BatchUpload;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Session;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LabWebPortal.Tests
{
    /// <summary>Batch upload: templates, spreadsheet, import and submit through IMediator (issue 6).</summary>
    [Collection("Portal")]
    public class BatchUploadTests
    {
        /// <summary>
        /// Only T1 is permitted through the default role, so T2 must be filtered out of the
        /// listings.
        /// </summary>
        private static readonly UserInfo User = new UserInfo
        {
            Key = "U1", UserName = "batcher", FullName = "Batch User", AddressingName = "Batch User",
            DefaultRole = new RoleInfo { BatchUploadPermissions = { new DashboardItemPermission { UniqueId = "T1" } } }
        };

        /// <summary>A template T1 (and T2, not permitted) over a LabLocation model, written where the program reads them.</summary>
        private static string DataFolderWithTemplates()
        {
            // A fresh folder per test keeps one test's templates and uploads away from another's;
            // the portal is given the parent of "cache".
            var cache = Path.Combine(Path.GetTempPath(), "labportal-tests", Guid.NewGuid().ToString("N"), "cache");
            FileCache.DumpToFile(Path.Combine(cache, "Form", "M1.Model"), new FormModelInfo
            {
                Key = "M1", Name = "Lab locations", Entity = "LabLocation",
                Fields = JObject.Parse(@"{ name: { type: 'text', options: { label: 'Name' }, validationRules: [ { type: 'required' } ] },
                    city: { type: 'text', options: { label: 'City' } }, phoneMain: { type: 'text', options: { label: 'Phone', readOnly: true } } }")
            });
            foreach (var key in new[] { "T1", "T2" })
                FileCache.DumpToFile(Path.Combine(cache, "BatchUpload", key + ".BatchUpload"), new BatchUploadInfo
                {
                    Key = key, Name = "Locations " + key, ModelKey = "M1",
                    // A group heading, with "name" in it and "city" in no group.
                    Fields = { new BatchUploadField { Key = "place", Label = "Place", IsGroup = true }, new BatchUploadField { Key = "name", Label = "Name", Visible = true, Groups = { "place" } },
                        new BatchUploadField { Key = "city", Label = "City", Visible = true }, new BatchUploadField { Key = "phoneMain", Label = "Phone" } }
                });
            return Path.GetDirectoryName(cache);
        }

        /// <summary>Signs the user in on this flow's HttpContext, as a request would, and gives its EntityManager.</summary>
        private static EntityManager SignIn(Portal portal)
        {
            // The session id is registered with SessionManager below so the EntityManager can find
            // the signed-in user through the accessor's context.
            var session = new DistributedSession(portal.Get<IDistributedCache>(), Guid.NewGuid().ToString(), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(1), () => true, NullLoggerFactory.Instance, true);
            var context = new DefaultHttpContext();
            context.Features.Set<ISessionFeature>(new SessionFeature { Session = session });
            portal.Get<IHttpContextAccessor>().HttpContext = context;
            SessionManager.Add(new SessionInfo { SessionId = session.Id, User = User });
            // Resolved only after the HttpContext is set, so the manager sees this session.
            return portal.Scoped<EntityManager>();
        }

        [Fact]
        public async Task SpreadsheetRowsImportAndTheGoodOnesAreStored()
        {
            using var portal = new Portal(DataFolderWithTemplates());
            var manager = SignIn(portal);
            var mediator = portal.Get<IMediator>();

            var templates = await mediator.Send(new GetBatchTemplatesRequest { User = User });
            Assert.Equal(new[] { "T1" }, templates.Select(t => t.Key));
            Assert.Equal("T1", (await mediator.Send(new GetBatchTemplateRequest { TemplateKey = "T1", User = User })).Key);
            Assert.Null(await mediator.Send(new GetBatchTemplateRequest { TemplateKey = "T2", User = User }));

            // A template key with no file throws FileNotFoundException.
            await Assert.ThrowsAsync<FileNotFoundException>(() => mediator.Send(new GenerateSpreadsheetRequest { TemplateKey = "T9", Manager = manager }));
            var sheetFile = Path.Combine(portal.DataFolder, "upload.xlsx");
            using (var book = new XLWorkbook(new MemoryStream(await mediator.Send(new GenerateSpreadsheetRequest { TemplateKey = "T1", Manager = manager }))))
            {
                var sheet = book.Worksheet(1);
                Assert.Equal(new[] { "name", "city" }, sheet.Row(1).CellsUsed().Select(c => c.GetString()));
                // Data rows start at row 3; row 4 has no name, so it alone should fail the
                // required rule.
                sheet.Cell(3, 1).Value = "North Lab"; sheet.Cell(3, 2).Value = "Albany";
                sheet.Cell(4, 2).Value = "Troy";
                sheet.Cell(5, 1).Value = "South Lab"; sheet.Cell(5, 2).Value = "Utica";
                book.SaveAs(sheetFile);
            }

            var rows = await mediator.Send(new ImportExcelFileRequest { TemplateKey = "T1", FilePath = sheetFile, Manager = manager });
            // SpreadsheetLineNumber is the sheet row, so errors can be traced back to the file.
            Assert.Equal(new object[] { 3, 4, 5 }, rows.Select(r => r["SpreadsheetLineNumber"]));
            Assert.Equal(new object[] { false, true, false }, rows.Select(r => r["HasErrors"]));
            Assert.Contains("Name - is a required field", Assert.Single((List<string>)rows[1]["Errors"]));

            // Submit hands back only the rows it could not store: here the Troy row, which lacks a
            // name.
            var returned = await mediator.Send(new SubmitBatchRequest { FormModelKey = "M1", Items = rows.Select(JObject.FromObject).ToList(), Manager = manager });
            Assert.Equal("Troy", ((Dictionary<string, object>)Assert.Single(returned))["city"]);

            var locations = portal.Get<LabLocationRepository>();
            // Storing happens in the background, so the test polls up to 300 × 100 ms = 30 s for
            // both good rows.
            for (int i = 0; i < 300 && (locations.FetchFirst("Name", "South Lab") == null || locations.FetchFirst("Name", "North Lab") == null); i++) await Task.Delay(100);
            Assert.Equal("Albany", locations.FetchFirst("Name", "North Lab")?.City);
            Assert.Equal("Utica", locations.FetchFirst("Name", "South Lab")?.City);
        }

        [Fact]
        public void ItemOfAModelWithNoRepositoryFailsQuietly()
        {
            using var portal = new Portal();
            var processor = portal.Get<QueueProcessor>();
            var item = BatchItem.CreateItem("B1", User, new FormModelInfo { Key = "M9", Entity = "NoSuchEntity" }, new Dictionary<string, object> { ["name"] = "North Lab" });
            processor.QueueBatchItem(item, 60);

            // An item whose entity has no repository must be processed without throwing.
            Assert.Null(Record.Exception(() => processor.ProcessBatchItem(item)));
        }

        /// <summary>
        /// Samples of a lab picked by name, whose city is required unless the lab is a mobile unit;
        /// the template's "city" names a group it lacks, and two read-only checkbox groups are in no column.
        /// </summary>
        [Fact]
        public async Task EachRowIsCheckedOnItsOwnAgainstItsOptionsAndConditions()
        {
            var folder = DataFolderWithTemplates();
            FileCache.DumpToFile(Path.Combine(folder, "cache", "Form", "M2.Model"), new FormModelInfo
            {
                Key = "M2", Name = "Samples", Entity = "LabLocation",
                Fields = JObject.Parse(@"{ lab: { type: 'select', options: { label: 'Lab' }, dataParams: { dataRequestKey: 'Labs', displayField: 'Name' }, lookupFields: [ { settings: {
                        calculateVariables: { mobile: { field: 'labname', operator: 'Contains', value: 'mobile' } }, behaviours: [ { type: 'setHidden', fields: [ 'city' ], conditions: [ 'mobile' ], value: true } ] } } ] },
                    city: { type: 'text', options: { label: 'City' }, validationRules: [ { type: 'required' } ] },
                    tags: { type: 'checkboxGroup', options: { label: 'Tags' }, dataParams: { values: [ 'Swab', 'Nasal Swab' ] } },
                    panels: { type: 'multiSelect', options: { label: 'Panels' }, dataParams: { values: [ 'Flu A', 'Flu B' ] } }, sites: { type: 'multiSelect', options: { label: 'Sites' }, dataParams: { dataRequestKey: 'Labs', displayField: 'Name' } },
                    collected: { type: 'datePicker', options: { label: 'Collected', disableFuture: true } },
                    kit: { type: 'checkboxGroup', options: { label: 'Kit', readOnly: true }, dataParams: { values: [ 'Box' ] } }, notes: { type: 'checkboxGroup', options: { label: 'Notes', readOnly: true } } }")
            });
            FileCache.DumpToFile(Path.Combine(folder, "cache", "BatchUpload", "T3.BatchUpload"), new BatchUploadInfo
            {
                Key = "T3", Name = "Samples", ModelKey = "M2",
                Fields = { new BatchUploadField { Key = "sample", Label = "Sample", IsGroup = true }, new BatchUploadField { Key = "lab", Label = "Lab", Visible = true, Groups = { "sample" } },
                    new BatchUploadField { Key = "city", Label = "City", Visible = true, Groups = { "site" } }, new BatchUploadField { Key = "tags", Label = "Tags", Visible = true },
                    new BatchUploadField { Key = "panels", Label = "Panels", Visible = true }, new BatchUploadField { Key = "sites", Label = "Sites", Visible = true }, new BatchUploadField { Key = "collected", Label = "Collected", Visible = true } }
            });
            using var portal = new Portal(folder);
            var manager = SignIn(portal);
            var mediator = portal.Get<IMediator>();
            // "Labs" supplies the option lists of "lab" and "sites" from the LabLocation names
            // added below.
            portal.Get<DataRequestRepository>().Add(new DataRequest { Key = "Labs", RepoName = "LabLocation" });
            foreach (var name in new[] { "Mobile Unit 1", "North Lab" })
                manager.AddOrUpdate("LabLocation", new LabLocatioInfo { Name = name });

            var sheetFile = Path.Combine(portal.DataFolder, "samples.xlsx");
            using (var book = new XLWorkbook(new MemoryStream(await mediator.Send(new GenerateSpreadsheetRequest { TemplateKey = "T3", Manager = manager }))))
            {
                var sheet = book.Worksheet(1);
                // "city" is still a column though its group "site" does not exist; "kit" and
                // "notes" are in no column.
                Assert.Equal(new[] { "lab", "city", "tags", "panels", "sites", "collected" }, sheet.Row(1).CellsUsed().Select(c => c.GetString()));
                // Row 3 is a mobile unit, so city is hidden and not required; "Nasal Swab" must
                // match that whole option, not "Swab"; several values are comma-separated.
                sheet.Cell(3, 1).Value = "Mobile Unit 1"; sheet.Cell(3, 3).Value = "Nasal Swab"; sheet.Cell(3, 4).Value = "Flu A, Flu B"; sheet.Cell(3, 5).Value = "Mobile Unit 1, North Lab"; sheet.Cell(3, 6).Value = DateTime.Today.AddDays(-1);
                // Row 4 is not mobile, so a missing city fails; "Flu C" is no option; a date two
                // days ahead is in the future.
                sheet.Cell(4, 1).Value = "North Lab"; sheet.Cell(4, 4).Value = "Flu C"; sheet.Cell(4, 6).Value = DateTime.Today.AddDays(2);
                book.SaveAs(sheetFile);
            }

            var rows = await mediator.Send(new ImportExcelFileRequest { TemplateKey = "T3", FilePath = sheetFile, Manager = manager });
            Assert.Empty((List<string>)rows[0]["Errors"]);
            Assert.Equal(new[] { "Nasal Swab" }, (List<string>)rows[0]["tags"]);
            Assert.Equal(new[] { "Flu A", "Flu B" }, (List<string>)rows[0]["panels"]);
            Assert.Equal(new[] { "Mobile Unit 1", "North Lab" }, (List<string>)rows[0]["sites"]);
            // The errors come in the model's field order: city, panels, collected.
            Assert.Collection((List<string>)rows[1]["Errors"], e => Assert.Contains("City - is a required field", e),
                e => Assert.Contains("Panels - One or more items", e), e => Assert.Contains("Collected - Date cannot be in the future", e));
            // A rejected date is left null, not kept.
            Assert.Null(rows[1]["collected"]);
        }
    }
}
