using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.SupportClasses;
using ALDANIX.Repository.quaroMex;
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
        private static readonly UserInfo User = new UserInfo
        {
            Key = "U1", UserName = "batcher", FullName = "Batch User", AddressingName = "Batch User",
            DefaultRole = new RoleInfo { BatchUploadPermissions = { new DashboardItemPermission { UniqueId = "T1" } } }
        };

        /// <summary>A template T1 (and T2, not permitted) over a LabLocation model, written where the program reads them.</summary>
        private static string DataFolderWithTemplates()
        {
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
            var session = new DistributedSession(portal.Get<IDistributedCache>(), Guid.NewGuid().ToString(), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(1), () => true, NullLoggerFactory.Instance, true);
            var context = new DefaultHttpContext();
            context.Features.Set<ISessionFeature>(new SessionFeature { Session = session });
            portal.Get<IHttpContextAccessor>().HttpContext = context;
            SessionManager.Add(new SessionInfo { SessionId = session.Id, User = User });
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

            await Assert.ThrowsAsync<FileNotFoundException>(() => mediator.Send(new GenerateSpreadsheetRequest { TemplateKey = "T9", Manager = manager }));
            var sheetFile = Path.Combine(portal.DataFolder, "upload.xlsx");
            using (var book = new XLWorkbook(new MemoryStream(await mediator.Send(new GenerateSpreadsheetRequest { TemplateKey = "T1", Manager = manager }))))
            {
                var sheet = book.Worksheet(1);
                Assert.Equal(new[] { "name", "city" }, sheet.Row(1).CellsUsed().Select(c => c.GetString()));
                sheet.Cell(3, 1).Value = "North Lab"; sheet.Cell(3, 2).Value = "Albany";
                sheet.Cell(4, 2).Value = "Troy";
                sheet.Cell(5, 1).Value = "South Lab"; sheet.Cell(5, 2).Value = "Utica";
                book.SaveAs(sheetFile);
            }

            var rows = await mediator.Send(new ImportExcelFileRequest { TemplateKey = "T1", FilePath = sheetFile, Manager = manager });
            Assert.Equal(new object[] { 3, 4, 5 }, rows.Select(r => r["SpreadsheetLineNumber"]));
            Assert.Equal(new object[] { false, true, false }, rows.Select(r => r["HasErrors"]));
            Assert.Contains("Name - is a required field", Assert.Single((List<string>)rows[1]["Errors"]));

            var returned = await mediator.Send(new SubmitBatchRequest { FormModelKey = "M1", Items = rows.Select(JObject.FromObject).ToList(), Manager = manager });
            Assert.Equal("Troy", ((Dictionary<string, object>)Assert.Single(returned))["city"]);

            var locations = portal.Get<LabLocationRepository>();
            for (int i = 0; i < 300 && (locations.FetchFirst("Name", "South Lab") == null || locations.FetchFirst("Name", "North Lab") == null); i++) await Task.Delay(100);
            Assert.Equal("Albany", locations.FetchFirst("Name", "North Lab")?.City);
            Assert.Equal("Utica", locations.FetchFirst("Name", "South Lab")?.City);
        }
    }
}
