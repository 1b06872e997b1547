using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Enums;
using ALDANIX.Repository.quaroMex;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LabWebPortal.Tests
{
    /// <summary>The entity repositories as the program starts them (issue 3).</summary>
    [Collection("Portal")]
    public class EntityStoreTests
    {
        [Fact]
        public void TestOrderGetsItsPatientAndFacilityCopiedOnSave()
        {
            using var portal = new Portal();
            var entities = portal.Scoped<EntityManager>();
            var facility = entities.AddOrUpdate("Facility", new FacilityInfo { Name = "North Lab", City = "Albany" });
            var patient = entities.AddOrUpdate("Patient", new PatientInfo { FirstName = "Ann", LastName = "Lee", FacilityKey = facility.Key });

            var order = (TestOrderInfo)entities.AddOrUpdate("TestOrder", new TestOrderInfo { PatientKey = patient.Key, FacilityKey = facility.Key, Status = TestOrderStatus.Received });

            Assert.Equal("Ann", order.PatientFirstName);
            Assert.Equal("North Lab", order.FacilityName);
            Assert.Equal("Ann", ((TestOrderInfo)entities.Get("TestOrder", order.Key)).PatientFirstName);
        }

        /// <summary>On a server east of UTC and of another culture too: a birth date keeps its day on every save; one that can't be read is not saved.</summary>
        [Fact]
        public void PatientBirthDateKeepsItsDay() => Portal.EastOfUtc(() =>
        {
            using var portal = new Portal();
            var entities = portal.Scoped<EntityManager>();
            var patient = entities.AddOrUpdate("Patient", new PatientInfo { FirstName = "Ann", DateOfBirth = "1980-05-02" });
            entities.AddOrUpdate("Patient", patient);
            Assert.Equal("05/02/1980", ((PatientInfo)entities.Get("Patient", patient.Key)).DateOfBirth);

            Assert.ThrowsAny<Exception>(() => entities.AddOrUpdate("Patient", new PatientInfo { FirstName = "Bo", DateOfBirth = "May the 2nd" }));
            Assert.DoesNotContain(portal.Get<PatientRepository>().GetAll(), p => p.FirstName == "Bo");
        });

        [Fact]
        public async Task DataRequestFileFiltersOrdersAndPages()
        {
            var folder = Path.Combine(Path.GetTempPath(), "labportal-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "cache", "DataRequest"));
            File.WriteAllText(Path.Combine(folder, "cache", "DataRequest", "AlbanyLabs.DataRequest"), @"{
                ""Key"": ""AlbanyLabs"", ""RepoName"": ""Facility"", ""Columns"": [""Key"", ""Name""],
                ""Filters"": [{ ""FieldName"": ""city"", ""Operator"": 2, ""Values"": [""Albany""] }],
                ""Orderings"": [{ ""FieldName"": ""Name"", ""Direction"": ""ASC"" }] }");
            using var portal = new Portal(folder);
            var entities = portal.Scoped<EntityManager>();
            foreach (var (name, city) in new[] { ("South Lab", "Albany"), ("East Lab", "Troy"), ("Central Lab", "Albany") })
                entities.AddOrUpdate("Facility", new FacilityInfo { Name = name, City = city });

            var page = await entities.GetData(new DataRequestFilter { DataRequestKey = "AlbanyLabs", PageNumber = 2, NumberPerPage = 1 });

            Assert.Equal(2, page.TotalItems);
            Assert.Equal("South Lab", (string)JObject.FromObject(page.Data.Single())["Name"]);
        }

        [Fact]
        public async Task AttachmentIsReadBack()
        {
            using var portal = new Portal();
            var attachments = portal.Get<AttachmentRepository>();
            var bytes = Encoding.UTF8.GetBytes("lab attachment");

            var stored = attachments.AddOrUpdate(new AttachmentInfo { FileName = "note.txt", AttachmentFileBytes = bytes, AttachedToEntity = "TestOrder", AttachedToKey = "T1" });

            Assert.Equal(bytes, await attachments.GetAttachmentFile(attachments.Find(stored.Key)));
        }
    }
}
