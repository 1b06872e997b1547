using System.IO;
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Journals;
using ALDANIX.Repository.quaroMex;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LabWebPortal.Tests
{
    /// <summary>The entity store's sync from the client and its journal files (J12).</summary>
    [Collection("Portal")]
    public class SyncTests
    {
        /// <summary>
        /// Every record carries the same LIMS key F-7, so a second sync must find the first one.
        /// </summary>
        private static SyncRecord FromLims(string name) => new SyncRecord
        {
            ALDANIXEntityName = "Facility", SyncFrom = "LIMS",
            Keys = { ["LIMS"] = "F-7" },
            EntityObject = JObject.FromObject(new FacilityInfo { Name = name, LimsKey = "<lims|f-7>" })
        };

        [Fact]
        public void ClientSyncAddsThenUpdatesTheSameRecordAndJournalsIt()
        {
            using var portal = new Portal();
            var entities = portal.Scoped<EntityManager>();
            var key = entities.SyncFromClient(FromLims("North Lab"));
            Assert.Equal("North Lab", ((FacilityInfo)entities.Get("Facility", key))?.Name);
            // Each synced record leaves a journal file named after its entity and key.
            Assert.True(File.Exists(Path.Combine(portal.DataFolder, "journal", $"Facility.{key}.journal")));

            // The same key back means an update, not a second record.
            Assert.Equal(key, entities.SyncFromClient(FromLims("South Lab")));
            Assert.Equal("South Lab", ((FacilityInfo)entities.Get("Facility", key))?.Name);
        }

        [Fact]
        public void ClientSyncOfALiteDbEntityUpdatesTheRecordItMatches()
        {
            using var portal = new Portal();
            var entities = portal.Scoped<EntityManager>();
            SyncRecord Location(string name) => new SyncRecord
            {
                ALDANIXEntityName = "Location", SyncFrom = "LIMS", Keys = { ["LIMS"] = "L-7" },
                EntityObject = JObject.FromObject(new ALDANIX.Business.Entity.Environmental.LocationInfo { Name = name, LimsKey = "<lims|l-7>" })
            };

            // Equal keys show the second sync matched the record made by the first.
            Assert.Equal(entities.SyncFromClient(Location("Dock")), entities.SyncFromClient(Location("Lab")));
        }

        /// <summary>Into a restart over a stored record that no client sent (its LimsKey comes back from LiteDB as null).</summary>
        [Fact]
        public void SyncFilesLeftOnDiskAreReplayedAtStart()
        {
            string folder;
            using (var first = new Portal())
            {
                folder = first.DataFolder;
                first.KeepData = true;
                first.Scoped<EntityManager>().AddOrUpdate("Facility", new FacilityInfo { Name = "East Lab" });
            }
            // A .DbItem file in the journal folder is replayed when the portal starts.
            var file = Path.Combine(folder, "journal", "Facility.x.DbItem");
            JSON.DumpToFile(file, FromLims("West Lab"));
            // One for a repository the program doesn't have fails, and stays for a later start.
            var unknown = Path.Combine(folder, "journal", "Clinic.x.DbItem");
            var clinic = FromLims("Clinic");
            clinic.ALDANIXEntityName = "Clinic";
            JSON.DumpToFile(unknown, clinic);

            using var portal = new Portal(folder);
            // Looked up by client key, since the replayed file carries no portal key.
            var found = (FacilityInfo)portal.Scoped<EntityManager>().GetByClientKey("Facility", "LIMS", "F-7");
            Assert.Equal("West Lab", found?.Name);
            // A replayed file is deleted, so it is not applied again at the next start.
            Assert.False(File.Exists(file));
            Assert.True(File.Exists(unknown));
        }
    }
}
