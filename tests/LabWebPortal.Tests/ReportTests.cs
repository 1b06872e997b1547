using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using ALDANIX.Business;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Request;
using ALDANIX.Business.Settings;
using ALDANIX.Repository.quaroMex;
using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.S3;
using Amazon.S3.Model;
using Xunit;

namespace LabWebPortal.Tests
{
    /// <summary>Report storage (J17) and the test search (J20), issue 8.</summary>
    [Collection("Portal")]
    public class ReportTests
    {
        /// <summary>
        /// Plain bytes, so a stored file that differs from them shows encryption.
        /// </summary>
        private static readonly byte[] Plain = Encoding.ASCII.GetBytes("%PDF-1.4 final report");

        private static ReportInfo AddReport(Portal portal) =>
            portal.Get<ReportRepository>().AddReport(new ReportInfo { Name = "final.pdf", TypeOfReport = "Final", AttachedToEntity = "Job", AttachedToKey = "JOB1", DateReceived = DateTime.UtcNow }, Plain);

        [Fact]
        public async Task LocalReportIsStoredEncryptedAndReadBack()
        {
            using var portal = new Portal();
            var report = AddReport(portal);

            // The stored file carries ".encrypted" in place of the StorageLocation extension.
            var stored = Path.ChangeExtension(Path.Combine(portal.Get<CoreSettings>().ReportingSettings.ReportStorageLocation, report.StorageLocation), ".encrypted");
            Assert.NotEqual(Plain, File.ReadAllBytes(stored));
            Assert.Equal(Plain, await portal.Get<ReportRepository>().GetReportBytes(report, default));
        }

        [Fact]
        public async Task ViewedReportLeavesTheUnreadListAndASharedLinkGivesIt()
        {
            using var portal = new Portal();
            var reports = portal.Get<ReportRepository>();
            var report = AddReport(portal);
            var user = new UserInfo { Key = "USR1", UserName = "jdoe" };

            // Unread is counted per attached key and user: one report before viewing, none after.
            Assert.Single(reports.GetUnreadReports(new List<string> { "JOB1" }, user.Key, null));
            await reports.MarkReportsAsViewed(user, new List<ReportInfo> { report });
            Assert.Empty(reports.GetUnreadReports(new List<string> { "JOB1" }, user.Key, null));

            // The expiry lies five minutes ahead so the link is still valid when read back.
            string shared = reports.AddSharedReport(new SharedReportsInfo { ReportKeys = { report.Key }, Expired = DateTime.UtcNow.AddMinutes(5) });
            // Shared key to temp link, and back through its ShareReportKey to the report keys.
            var link = reports.GetSharedLinkInfo(reports.GetTempSharedLink(reports.AddTempShareLink(shared)).ShareReportKey);
            Assert.Equal(Plain, await reports.GetReportBytes(reports.FindInfo(link.ReportKeys.Single()), default));
        }

        /// <summary>A row of a lookup whose reports are attached to its order.</summary>
        public class SampleRow
        {
            public string Key { get; set; }
            public string OrderKey { get; set; }
            public bool HasUnreadReport { get; set; }
            public bool IsNew { get; set; }
        }

        [Fact]
        public void UnreadReportCommandsMatchRowsByTheChosenKeyProperty()
        {
            using var portal = new Portal();
            AddReport(portal);
            var rows = new[] { new SampleRow { Key = "S1", OrderKey = "JOB1" }, new SampleRow { Key = "S2", OrderKey = "JOB1" }, new SampleRow { Key = "S3", OrderKey = "JOB2" } };
            // attachedToKeyProp makes rows match reports through OrderKey instead of their own
            // Key. S1 and S2 share JOB1; S3 has no report.
            RepoCommandRequest Command(string name) => new RepoCommandRequest { Repo = "Report", CommandName = name, Args = { ["attachedToKeyProp"] = "OrderKey" } };
            var entities = portal.Scoped<EntityManager>();
            var user = new UserInfo { Key = "USR1" };

            entities.CheckForAfterEvents(new List<RepoCommandRequest> { Command("SetHasUnreadReport") }, rows, user);
            Assert.Equal(new[] { true, true, false }, rows.Select(r => r.HasUnreadReport));
            // SkipReadReport returns only the rows that still have an unread report.
            var unread = entities.CheckForAfterEvents(new List<RepoCommandRequest> { Command("SkipReadReport") }, rows, user);
            Assert.Equal(new[] { "S1", "S2" }, unread.Cast<SampleRow>().Select(r => r.Key));
        }

        [Fact]
        public async Task AzureReportIsReadBackAndByItsLink()
        {
            // Port 0 lets azurite pick a free port, which NodeServer reads back from its output.
            using var azurite = new NodeServer("azurite-blob", "--blobHost 127.0.0.1 --blobPort 0 --location {0} --silent --disableTelemetry");
            using var portal = new Portal();
            var reporting = portal.Get<CoreSettings>().ReportingSettings;
            reporting.ServiceToUse = "azure";
            reporting.ReportStorageLocation = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=" + azurite.Url + "/devstoreaccount1;";
            var reports = portal.Get<ReportRepository>();
            var report = AddReport(portal);

            Assert.Equal(Plain, await reports.GetReportBytes(report, default));
            // The URL from GetReportUrl must serve the plain bytes to a client with no
            // credentials.
            Assert.Equal(Plain, await new HttpClient().GetByteArrayAsync(await reports.GetReportUrl(null, report, false)));
        }

        [Fact]
        public async Task S3ReportIsStoredEncryptedAndReadBack()
        {
            using var s3rver = new NodeServer("s3rver", "-d {0} -a 127.0.0.1 -p 0 --configure-bucket reports --silent");
            // Registered before the portal builds its S3 client. The registry applies to every S3
            // client made afterwards in the process.
            RuntimePipelineCustomizerRegistry.Instance.Register(new PlainS3Bodies());
            using var portal = new Portal();
            var reporting = portal.Get<CoreSettings>().ReportingSettings;
            reporting.ServiceToUse = "aws";
            reporting.ReportingServiceSettings = new Dictionary<string, string> { ["RegionEndpoint"] = "useast1", ["KeyId"] = "S3RVER", ["Secret"] = "S3RVER", ["BucketName"] = "reports", ["ServiceURL"] = s3rver.Url };
            var report = AddReport(portal);
            var reports = portal.Get<ReportRepository>();

            // s3rver keeps exactly one object file here, and it must differ from the plain bytes.
            Assert.NotEqual(Plain, File.ReadAllBytes(Directory.GetFiles(s3rver.Folder, "*._S3rver_object", SearchOption.AllDirectories).Single()));
            Assert.Equal(Plain, await reports.GetReportBytes(report, default));

            // An unencrypted copy is removed only once the encrypted one is there.
            var s3 = new AmazonS3Client("S3RVER", "S3RVER", new AmazonS3Config { ServiceURL = s3rver.Url, ForcePathStyle = true, RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED });
            // The object key is the client code, a slash, then StorageLocation with backslashes
            // turned into slashes.
            string pdfKey = portal.Get<CoreSettings>().ClientCode + "/" + report.StorageLocation.Replace('\\', '/');
            // Leaves only an unencrypted copy in the bucket.
            await s3.DeleteObjectAsync("reports", pdfKey.Replace(".pdf", ".encrypted"));
            await s3.PutObjectAsync(new PutObjectRequest { BucketName = "reports", Key = pdfKey, InputStream = new MemoryStream(Plain) });
            await reports.UpdateFileAndRemoveUnencryptedPdf(report, default);
            // With no encrypted copy present, the plain PDF is kept.
            Assert.True(await reports.CheckS3FileExists(pdfKey, "reports", default));
            Assert.Equal(Plain, await reports.GetReportBytes(report, default)); // stores the encrypted copy
            // GetReportBytes stored the encrypted copy, so this call now removes the plain PDF.
            await reports.UpdateFileAndRemoveUnencryptedPdf(report, default);
            Assert.False(await reports.CheckS3FileExists(pdfKey, "reports", default));
        }

        /// <summary>
        /// s3rver 3.7 keeps the aws-chunked bodies of AWSSDK.S3 4.x uploads as they come, framing and
        /// all, so the S3 clients of the test run send plain bodies.
        /// </summary>
        private sealed class PlainS3Bodies : PipelineHandler, IRuntimePipelineCustomizer
        {
            public string UniqueName => nameof(PlainS3Bodies);

            /// <summary>
            /// Added before the signer, so the signature is computed over the plain body that is
            /// actually sent.
            /// </summary>
            public void Customize(Type type, RuntimePipeline pipeline) => pipeline.AddHandlerBefore<Signer>(new PlainS3Bodies());

            public override Task<T> InvokeAsync<T>(IExecutionContext context)
            {
                // Set per request, so every S3 call in the run sends its body unframed.
                context.RequestContext.Request.UseChunkEncoding = false;
                return base.InvokeAsync<T>(context);
            }
        }

        [Fact]
        public async Task TestSearchFindsTestsByAWordOfTheirName()
        {
            string folder;
            using (var portal = new Portal())
            {
                folder = portal.DataFolder;
                // Set before the using ends so the folder survives for the second portal.
                portal.KeepData = true;
                portal.Scoped<EntityManager>().AddOrUpdate("Test", new TestInfo { Name = "Glucose Fasting", TestCode = "GLU" });
            }

            using (var portal = new Portal(folder))
            {
                var entities = portal.Scoped<EntityManager>();
                entities.AddOrUpdate("Test", new TestInfo { Name = "Fasting Insulin", TestCode = "INS" });
                // Both tests must match: one stored before the restart and one after, with
                // "fasting" as the first word of one name and the last word of the other.
                var found = await entities.Query(new DataRequestFilter { DataRequestKey = "Test", GlobalSearchValue = "fasting", PageNumber = 1, NumberPerPage = 10 });
                Assert.Equal(new[] { "Fasting Insulin", "Glucose Fasting" }, found.Data.Cast<TestInfo>().Select(t => t.Name));
            }
        }
    }
}
