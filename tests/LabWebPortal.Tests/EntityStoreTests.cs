using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Entity.Environmental;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Request;
using ALDANIX.Repository.quaroMex;
using ALDANIX.Repository.quaroMex.Environmental;
using LiteDB;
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

            // The saved order must carry copies of the patient's first name and the facility's
            // name.
            var order = (TestOrderInfo)entities.AddOrUpdate("TestOrder", new TestOrderInfo { PatientKey = patient.Key, FacilityKey = facility.Key, Status = TestOrderStatus.Received });

            Assert.Equal("Ann", order.PatientFirstName);
            Assert.Equal("North Lab", order.FacilityName);
            // Read back from the store, so the copies must be saved and not only set on the
            // returned object.
            Assert.Equal("Ann", ((TestOrderInfo)entities.Get("TestOrder", order.Key)).PatientFirstName);
        }

        /// <summary>On a server east of UTC and of another culture too: a birth date keeps its day on every save; one that can't be read is not saved.</summary>
        [Fact]
        public void PatientBirthDateKeepsItsDay() => Portal.EastOfUtc(() =>
        {
            using var portal = new Portal();
            var entities = portal.Scoped<EntityManager>();
            // Stored as month/day/year below. East of UTC a local midnight falls on the previous
            // UTC day, so a pass through UTC would show 05/01.
            var patient = entities.AddOrUpdate("Patient", new PatientInfo { FirstName = "Ann", DateOfBirth = "1980-05-02" });
            // A second save of the already formatted value must not move the day either.
            entities.AddOrUpdate("Patient", patient);
            Assert.Equal("05/02/1980", ((PatientInfo)entities.Get("Patient", patient.Key)).DateOfBirth);

            Assert.ThrowsAny<Exception>(() => entities.AddOrUpdate("Patient", new PatientInfo { FirstName = "Bo", DateOfBirth = "May the 2nd" }));
            // The failed save must leave no record behind.
            Assert.DoesNotContain(portal.Get<PatientRepository>().GetAll(), p => p.FirstName == "Bo");
        });

        [Fact]
        public async Task DataRequestFileFiltersOrdersAndPages()
        {
            // A fresh folder per run, so no files from an earlier run are read.
            var folder = Path.Combine(Path.GetTempPath(), "labportal-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "cache", "DataRequest"));
            // The filter names "city" in lower case, so field names must match ignoring case.
            File.WriteAllText(Path.Combine(folder, "cache", "DataRequest", "AlbanyLabs.DataRequest"), @"{
                ""Key"": ""AlbanyLabs"", ""RepoName"": ""Facility"", ""Columns"": [""Key"", ""Name""],
                ""Filters"": [{ ""FieldName"": ""city"", ""Operator"": 2, ""Values"": [""Albany""] }],
                ""Orderings"": [{ ""FieldName"": ""Name"", ""Direction"": ""ASC"" }] }");
            using var portal = new Portal(folder);
            var entities = portal.Scoped<EntityManager>();
            foreach (var (name, city) in new[] { ("South Lab", "Albany"), ("East Lab", "Troy"), ("Central Lab", "Albany") })
                entities.AddOrUpdate("Facility", new FacilityInfo { Name = name, City = city });

            // Two Albany labs in name order are Central Lab and South Lab. With one per page, page
            // 2 holds South Lab, and TotalItems counts both filtered records.
            var page = await entities.GetData(new DataRequestFilter { DataRequestKey = "AlbanyLabs", PageNumber = 2, NumberPerPage = 1 });

            Assert.Equal(2, page.TotalItems);
            Assert.Equal("South Lab", (string)JObject.FromObject(page.Data.Single())["Name"]);
        }

        [Fact]
        public async Task DeletesAndAsyncSavesRaiseTheRepositoryEvents()
        {
            using var portal = new Portal();
            var entities = portal.Scoped<EntityManager>();
            var facilities = portal.Get<FacilityRepository>();
            var locations = portal.Get<LocationRepository>();
            var facility = entities.AddOrUpdate("Facility", new FacilityInfo { Name = "North Lab" });
            var location = entities.AddOrUpdate("Location", new LocationInfo { Name = "Freezer" });
            var deleted = new List<string>();
            // Cancelling here must stop the delete, so the facility keeps its name below.
            facilities.OnBeforeDelete += (_, e) => e.Cancel = true;
            locations.OnAfterDelete += (_, e) => deleted.Add(e.Item.Key);
            // The async add and update below go through these handlers too. Both are cancelled, so
            // nothing new is stored and the name is not changed.
            facilities.OnBeforeAdd += (_, e) => e.Cancel = true;
            facilities.OnBeforeUpdate += (_, e) => e.Cancel = true;

            entities.Delete("Facility", facility.Key);
            entities.Delete("Location", location.Key);
            await facilities.AddOrUpdateAsync(new UpsertRequest { Item = JObject.FromObject(new FacilityInfo { Name = "Closed Lab" }) });
            await facilities.AddOrUpdateAsync(new UpsertRequest { Item = JObject.FromObject(new FacilityInfo { Key = facility.Key, Name = "South Lab" }) });

            Assert.Equal("North Lab", ((FacilityInfo)entities.Get("Facility", facility.Key))?.Name);
            // The after-delete event is raised exactly once, with the deleted record.
            Assert.Equal(new[] { location.Key }, deleted);
            Assert.DoesNotContain(facilities.GetAll(), f => f.Name == "Closed Lab");
        }

        /// <summary>A start that finds an add file beside the pending add file of a run that stopped.</summary>
        [Fact]
        public void AddFileIsTakenInOverAPendingAddFileLeftOnDisk()
        {
            var folder = Path.Combine(Path.GetTempPath(), "labportal-tests", Guid.NewGuid().ToString("N"));
            // A name prefix. "Add" and "PendingAdd" are appended to it to form the two files a
            // stopped run can leave.
            var store = Path.Combine(folder, "cache", "Location", "Location.");
            Directory.CreateDirectory(Path.GetDirectoryName(store));
            using (var db = new LiteDatabase(store + "Add"))
                db.GetCollection<LocationInfo>().Insert(new LocationInfo { Name = "Freezer" });
            File.WriteAllText(store + "PendingAdd", "left by a stopped run");

            using var portal = new Portal(folder);
            // The record in the add file must be loaded, and the pending add file removed.
            Assert.Equal(new[] { "Freezer" }, portal.Get<LocationRepository>().GetAll().Select(l => l.Name));
            Assert.False(File.Exists(store + "PendingAdd"));
        }

        [Fact]
        public async Task AttachmentIsReadBack()
        {
            using var portal = new Portal();
            var attachments = portal.Get<AttachmentRepository>();
            var bytes = Encoding.UTF8.GetBytes("lab attachment");

            var stored = attachments.AddOrUpdate(new AttachmentInfo { FileName = "note.txt", AttachmentFileBytes = bytes, AttachedToEntity = "TestOrder", AttachedToKey = "T1" });

            Assert.Equal(bytes, await attachments.GetAttachmentFile(attachments.Find(stored.Key)));
            stored.FileName = "renamed.txt"; // the returned record holds no bytes
            // Saving the record again without bytes must keep the file stored first.
            Assert.Equal(bytes, await attachments.GetAttachmentFile(attachments.Find(attachments.AddOrUpdate(stored).Key)));
        }

        [Fact]
        public async Task LiteDbEntityDataFileIsCopiedForANewVersionAndForAnIndex()
        {
            using var portal = new Portal();
            var entities = portal.Scoped<EntityManager>();
            var locations = portal.Get<LocationRepository>();
            var key = entities.AddOrUpdate("Location", new LocationInfo { Name = "Office" }).Key;
            entities.AddOrUpdate("Location", new LocationInfo { Name = "Bench" });
            var file = Path.Combine(portal.DataFolder, "cache", "Location", "Location.Repo3");

            // A unique index that the records break makes a copy of the data file, which is let go after.
            locations.AddIndex("CreatedByName", true);
            // FileShare.None succeeds only when no handle to the copy is left open.
            File.Open(Path.ChangeExtension(file, "RepoNext"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();

            // The copy for a new version holds new records of that version, with no update pending.
            await locations.RebuildRepo(portal.Get<ALDANIX.Business.Interfaces.ILogger>());
            // The connection is closed first, so the data file can be replaced.
            await locations.DisconnectDatabase();
            // The rebuilt copy takes the place of the data file, and the next read opens it.
            File.Move(Path.ChangeExtension(file, "RepoCopy"), file, true);
            var copied = (LocationInfo)entities.Get("Location", key);
            Assert.NotNull(copied.CoreVersion);
            Assert.False(copied.HasPendingUpdate);
        }

        [Fact]
        public async Task LiteDbEntityReplaysASaveItCouldNotWriteAndRefreshesWhileDisconnected()
        {
            using var portal = new Portal();
            var entities = portal.Scoped<EntityManager>();
            var locations = portal.Get<LocationRepository>();
            var key = entities.AddOrUpdate("Location", new LocationInfo { Name = "Office" }).Key;
            var file = Path.Combine(portal.DataFolder, "cache", "Location", "Location.Repo3");

            // The data file can't be opened: the save is journaled, and replayed onto the same record.
            await locations.DisconnectDatabase();
            // A directory at the data file's path makes opening it fail until the file is moved
            // back.
            File.Move(file, file + ".aside");
            Directory.CreateDirectory(file);
            locations.UpdateDirect(new LocationInfo { Key = key, Name = "Bench" });
            Directory.Delete(file);
            File.Move(file + ".aside", file);
            // One record with the key: the replay updated the record and added no second one.
            Assert.Equal(1, entities.LookupCount("Location", new List<FieldFilterInfo> { FieldFilterInfo.EqualsValue("Key", key) }));

            // A refresh imports the records again, with the database not open.
            await locations.DisconnectDatabase();
            // The date lies before the save above.
            await locations.RefreshDatabase(DateTime.Today.AddDays(-1));
            Assert.Equal("Bench", ((LocationInfo)entities.Get("Location", key))?.Name);
        }
    }
}
