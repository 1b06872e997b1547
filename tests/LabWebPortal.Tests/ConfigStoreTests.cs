using System.IO;
using System.Linq;
using System.Threading;
using ALDANIX.Business;
using ALDANIX.Business.Dashboard;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.SupportClasses;
using ALDANIX.Repository.quaroMex;
using Hangfire.Storage;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LabWebPortal.Tests
{
    /// <summary>The configuration stores and the failure and audit stores (jobs 19 and 21).</summary>
    [Collection("Portal")]
    public class ConfigStoreTests
    {
        [Fact]
        public void StoresKeepWhatIsSavedAcrossARestart()
        {
            string folder;
            using (var portal = new Portal())
            {
                folder = portal.DataFolder;
                // The second portal below reopens this folder, so its files must outlast this
                // portal's disposal.
                portal.KeepData = true;
                portal.Get<TilesRepository>().Add(new TileInfo { Key = "t1", Title = "Orders" });
                portal.Get<PasswordPolicyRepository>().Add(new PasswordRecovery { Key = "r1", UserKey = "U1" });
                portal.Scoped<EntityManager>().AddOrUpdate("StaticData", new StaticValueInfo { Category = "Colors", Display = "Teal", Value = "teal" });
                // Checked while this portal still runs: the start must have registered a recurring
                // job with the id "dump".
                Assert.Contains(Hangfire.JobStorage.Current.GetConnection().GetRecurringJobs(), job => job.Id == "dump");
                portal.Get<RolesRepository>().Add(new RoleInfo { Key = "Clinic", Name = "Clinic staff" });
                portal.Get<FormRepository>().Add(new FormInfo { Key = "F1", Name = "Intake" });
                portal.Get<GridViewRepository>().Add(new GridViewInfo { Key = "G1", DataRequestKey = "D1" });
                portal.Get<HelpPageRepository>().Update(new HelpPageInfo { FAQ = { new HelpQuestionInfo { Key = "Q1", Question = "Why?" } } });
                portal.Get<PasswordPolicyRepository>().SetPasswordPolicy(new PasswordPolicy { MinPasswordLength = 9 });
                portal.Get<ResourcesRepository>().Add(new ResourceInfo { Key = "privacystatement" });
                portal.Get<DashboardPageRepository>().Update(new DashboardPageInfo { Menu = { new DashboardDisplayItem { Key = "M1" } } });
            }
            // Static data is kept in a static field that outlives the stop, so the stop's own write is looked for on disk.
            Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(folder, "Colors.StaticData", SearchOption.AllDirectories)
                .Any(f => File.ReadAllText(f).Contains("Teal")), 5000));
            // Everything asserted in this block must come from what the first run wrote to the
            // folder.
            using (var portal = new Portal(folder))
            {
                // Saved as "t1" and found as "T1", as "Clinic" is found as "clinic" below: key
                // lookups must ignore case.
                Assert.Equal("Orders", portal.Get<TilesRepository>().Find("T1")?.Title);
                Assert.Equal("U1", portal.Get<PasswordPolicyRepository>().Find("r1")?.UserKey);
                Assert.Equal("Clinic staff", portal.Get<RolesRepository>().Find("clinic").Name);
                Assert.Equal("Intake", portal.Get<FormRepository>().GetFormOnly("F1").Name);
                Assert.Equal("D1", portal.Get<GridViewRepository>().GetGridView("G1").DataRequestKey);
                Assert.Equal("Why?", portal.Get<HelpPageRepository>().Get().FAQ.Single().Question);
                Assert.Equal(9, portal.Get<PasswordPolicyRepository>().GetPasswordPolicy().MinPasswordLength);
                // The flag must follow from the resource saved with the key "privacystatement".
                Assert.True(portal.Get<LoginPageRepository>().Get().HasPrivacyStatement);
                Assert.Equal("M1", portal.Get<DashboardPageRepository>().GetPageInformation().Menu.Single().Key);
            }
        }

        [Fact]
        public void FormThatLooksItselfUpListsItsDataRequests()
        {
            using var portal = new Portal();
            var forms = portal.Get<FormRepository>();
            var field = new ModelFieldInfo { LookupOptions = new ModelLookupOptions { FormId = "F1" }, DataParams = new ModelDataParams { DataRequestKey = "D1" } };
            forms.AddModel(new FormModelInfo { Key = "M1", Fields = JObject.FromObject(new { Lab = field }) });
            // The model is added first, and its field looks up this same form F1.
            forms.Add(new FormInfo { Key = "F1", Name = "Intake", ModelKey = "M1" });

            // Single() fails on a repeat, so following the form's lookup back to itself must
            // neither loop nor add D1 twice.
            Assert.Equal("D1", forms.GetModelDataRequests("M1").Single());
        }

        [Fact]
        public void RoleOverridesTheFiltersOfADataRequest()
        {
            using var portal = new Portal();
            var requests = portal.Get<DataRequestRepository>();
            requests.Add(new DataRequest { Key = "Orders", RepoName = "TestOrder", Filters = { new FieldFilterInfo { FieldName = "Status", Values = { "Received" } } } });
            var role = new RoleInfo { Key = "Clinic", OverwrittenDataRequests = { new DataRequest { Key = "Orders", Filters = { new FieldFilterInfo { FieldName = "FacilityKey" } } } } };

            // The role's request with the same key replaces the filters outright: the stored
            // Status filter must not be merged in.
            Assert.Equal("FacilityKey", requests.GetRequest("Orders", role).Filters.Single().FieldName);
            // A role with no overwritten request gets the stored filters.
            Assert.Equal("Status", requests.GetRequest("Orders", new RoleInfo { Key = "Other" }).Filters.Single().FieldName);
        }

        [Fact]
        public void FailureWritesItsLogAndMailsSupport()
        {
            using var portal = new Portal();
            // The folder is relative to the working directory and may hold other tests' logs, so
            // only the growth is checked.
            var logs = Path.Combine(Directory.GetCurrentDirectory(), "Logs");
            int before = Directory.Exists(logs) ? Directory.GetFiles(logs).Length : 0;

            var failure = portal.Get<FailureRepository>().AddOrUpdate(new FailureInfo { FromSystem = "LIMS", Status = "Open" });

            // Exactly one new log file per failure.
            Assert.Equal(before + 1, Directory.GetFiles(logs).Length);
            // The mail is written in the background, so it is polled for up to 5 seconds.
            Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(StandIns.MailFolder).Any(f => File.ReadAllText(f).Contains(failure.Key) && File.ReadAllText(f).Contains("support@lab.test")), 5000));
        }

        [Fact]
        public void FailureIsKeptWhenTheMailServiceRefusesIt()
        {
            using var portal = StandIns.PortalWithRefusingService();

            var failure = portal.Get<FailureRepository>().AddOrUpdate(new FailureInfo { FromSystem = "LIMS", Status = "Open" });

            // A fixed wait; the record must still be there after the refused send.
            Thread.Sleep(2000); // the refused send has ended by then
            Assert.Equal("LIMS", portal.Get<FailureRepository>().Find(failure.Key)?.FromSystem);
        }

        [Fact]
        public void AuditTrailStoresARecord()
        {
            using var portal = new Portal();
            var record = portal.Scoped<EntityManager>().AddOrUpdate("AuditTrail", new AuditTrailInfo { Action = "Report Viewed", Data = "R1" });

            // Polled: the record may not be readable at once after the save returns.
            Assert.True(SpinWait.SpinUntil(() => portal.Get<AuditTrailRepository>().Find(record.Key)?.Data == "R1", 5000));
        }
    }
}
