using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Entity.Environmental;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Settings;
using ALDANIX.Repository.quaroMex;
using ALDANIX.Repository.quaroMex.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Session;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LabWebPortal.Tests
{
    /// <summary>The order repositories fill linked records, store accessioning reports and send status mails (job J16).</summary>
    [Collection("Portal")]
    public class OrderWorkflowTests
    {
        private static bool Mailed(string to, string text = "")
        {
            // Matches the exact "ToEmail" value in the stored mail files, so one address is never
            // taken for another.
            Func<bool> found = () => Directory.GetFiles(StandIns.MailFolder).Select(File.ReadAllText).Any(m => m.Contains("\"ToEmail\":\"" + to + "\"") && m.Contains(text));
            // A mail may land after the save returns, so this polls up to 100 times at 100 ms
            // (about 10 s), then checks once more.
            for (int i = 0; i < 100 && !found(); i++) Thread.Sleep(100);
            return found();
        }

        /// <summary>
        /// Only accessioning reports on the given key count; other report types attached to it are
        /// ignored.
        /// </summary>
        private static bool HasReport(Portal portal, string key) => portal.Get<ReportRepository>().GetAll().Any(r => r.AttachedToKey == key && r.TypeOfReport == "Accessioning");

        /// <summary>A request of a signed-in active user, as the login route makes it.</summary>
        internal static void SignIn(Portal portal, string name)
        {
            var users = portal.Get<UsersRepository>();
            users.Add(new UserInfo { UserName = name, EmailAddress = name + "@lab.test", Status = UserStatus.Active }, "Secret#123");
            // A new session whose id is registered with SessionManager for the stored user, so
            // code reading the current HttpContext sees that user.
            var session = new DistributedSession(portal.Get<IDistributedCache>(), Guid.NewGuid().ToString(), TimeSpan.FromMinutes(20), TimeSpan.FromMinutes(1), () => true, NullLoggerFactory.Instance, true);
            var context = new DefaultHttpContext();
            context.Features.Set<ISessionFeature>(new SessionFeature { Session = session });
            portal.Get<IHttpContextAccessor>().HttpContext = context;
            SessionManager.Add(new SessionInfo { SessionId = session.Id, User = users.FindByUserName(name) });
        }

        private static (EntityManager, FacilityInfo) Start(Portal portal, string model, string mail)
        {
            var loginPage = portal.Get<LoginPageRepository>();
            var page = loginPage.Get();
            // One address serves both the model's new-order mail and the errored-order mail, so a
            // test checks a single mailbox.
            page.NewOrderEmails = new Dictionary<string, string> { [model] = mail };
            page.ErroredOrderEmailAddress = mail;
            page.SendEmailOnEpiApproval = true;
            loginPage.Update(page);
            var entities = portal.Scoped<EntityManager>();
            // The facility is stored first so orders can name its key and have its name copied in.
            return (entities, (FacilityInfo)entities.AddOrUpdate("Facility", new FacilityInfo { Name = "North Lab", City = "Albany" }));
        }

        public class CorrectedOrder
        {
            public Dictionary<string, object> CorrectionFields { get; set; }
        }

        [Fact]
        public void CorrectionFieldsExtendAgainAndMayBeEmpty()
        {
            var order = new CorrectedOrder { CorrectionFields = new Dictionary<string, object> { ["collected"] = new DateTime(2024, 3, 1, 9, 30, 0), ["comment"] = null } };
            // The first call extends the object. The second must cope with fields already extended
            // and with the null value.
            order.ExtendObjectProperties();

            var fields = JObject.FromObject(order.ExtendObjectProperties())["correctionFields"];
            // The DateTime 09:30 gives "collectedTimeOnlyHHmm" = "09:30" in the extended copy
            // only.
            Assert.Equal("09:30", (string)fields["collectedTimeOnlyHHmm"]);
            // Extending never adds keys to the dictionary itself, which keeps its 2 entries.
            Assert.Equal(2, order.CorrectionFields.Count);
        }

        [Fact]
        public void PendingOrderCopiesPatientMailsErroredAndMovesToTestOrder()
        {
            using var portal = new Portal();
            SignIn(portal, "pender");
            var (entities, facility) = Start(portal, "Covid", "errored@lab.test");
            var patient = entities.AddOrUpdate("Patient", new PatientInfo { FirstName = "Ann", LastName = "Lee", FacilityKey = facility.Key });
            portal.Get<FormRepository>().AddModel(new FormModelInfo { Key = "Pending", Fields = JObject.FromObject(new { question1 = new { type = "text", options = new { label = "Fever?" } } }) });
            var record = JObject.FromObject(new PendingOrderInfo { ModelKey = "Pending", PatientKey = patient.Key, FacilityKey = facility.Key, IsPending = true, Status = TestOrderStatus.Errored });
            record["question1"] = "yes";
            record["question2"] = "no"; // a flat answer the model has no field for

            var order = (PendingOrderInfo)entities.AddOrUpdate("PendingOrder", record);
            // question1 takes its label from the form model. question2 has no model field, so its
            // QuestionText is null.
            Assert.Equal(new[] { "Fever?", null }, order.EpiQuestions.Select(q => q.QuestionText));
            Assert.Equal("Ann", order.PatientFirstName);
            Assert.Equal("North Lab", order.FacilityName);
            // The closing quote tells this mail apart from the later "Errored Order Saved" one.
            Assert.True(Mailed("errored@lab.test", "Errored Order\""));
            order.Status = TestOrderStatus.Incomplete;
            entities.AddOrUpdate("PendingOrder", order);
            Assert.True(Mailed("errored@lab.test", "Errored Order Saved"));
            order.IsPending = false;
            entities.AddOrUpdate("PendingOrder", order);
            // Clearing IsPending moves the record: it leaves PendingOrder and is found under
            // TestOrder by the same key.
            Assert.Null(entities.Get("PendingOrder", order.Key));
            Assert.Equal("Ann", ((TestOrderInfo)entities.Get("TestOrder", order.Key)).PatientFirstName);
        }

        /// <summary>On a server east of UTC and of another culture too: birth and death dates keep their day on every save and on the move to TestOrder.</summary>
        [Fact]
        public void OrderBirthAndDeathDatesKeepTheirDay() => Portal.EastOfUtc(() =>
        {
            using var portal = new Portal();
            var entities = portal.Scoped<EntityManager>();
            // Dates go in as yyyy-MM-dd and come back as MM/dd/yyyy, e.g. "1980-05-02" gives
            // "05/02/1980". A shift through UTC would land on the previous day.
            var order = (PendingOrderInfo)entities.AddOrUpdate("PendingOrder", new PendingOrderInfo { PatientDateOfBirth = "1980-05-02", PatientDateOfDeath = "2020-01-03", IsPending = true, Status = TestOrderStatus.Pending });
            // The second save reparses the MM/dd/yyyy form it stored.
            order = (PendingOrderInfo)entities.AddOrUpdate("PendingOrder", order);
            Assert.Equal("05/02/1980 01/03/2020", order.PatientDateOfBirth + " " + order.PatientDateOfDeath);
            order.IsPending = false;
            entities.AddOrUpdate("PendingOrder", order);
            var moved = (TestOrderInfo)entities.Get("TestOrder", order.Key);
            Assert.Equal("05/02/1980 01/03/2020", moved.PatientDateOfBirth + " " + moved.PatientDateOfDeath);
        });

        [Fact]
        public void AnimalOrderCopiesFacilityAndContactAndStoresReport()
        {
            using var portal = new Portal();
            var (entities, facility) = Start(portal, "Animal", "animal@lab.test");
            var contact = entities.AddOrUpdate("Contact", new ContactInfo { FirstName = "Bo", LastName = "Vet" });

            var order = (AnimalOrderInfo)entities.AddOrUpdate("AnimalOrder", new AnimalOrderInfo { FacilityKey = facility.Key, ContactKey = contact.Key, IsPending = true, Status = TestOrderStatus.Pending });
            Assert.Equal("North Lab", order.FacilityName);
            Assert.False(HasReport(portal, order.Key));
            // A draft has no DateSubmitted. Submitting sets it, marks the order Received and
            // stores the accessioning report.
            Assert.Null(order.DateSubmitted); // a draft is not submitted yet
            order.IsPending = false;
            order = (AnimalOrderInfo)entities.AddOrUpdate("AnimalOrder", order);
            Assert.Equal(TestOrderStatus.Received, order.Status);
            Assert.NotNull(order.DateSubmitted);
            Assert.True(HasReport(portal, order.Key));
            Assert.Equal("Bo", ((AnimalOrderInfo)entities.Get("AnimalOrder", order.Key)).ContactFirstName);
        }

        [Fact]
        public void StaleOrderStaysCanceledAfterARestart()
        {
            string folder, key;
            // KeepData leaves the folder for the next portal. The last portal drops it.
            using (var portal = new Portal { KeepData = true })
            {
                folder = portal.DataFolder;
                // Submitted 40 days ago, past the 30-day limit set after the restart.
                key = portal.Scoped<EntityManager>().AddOrUpdate("TestOrder", new TestOrderInfo { Status = TestOrderStatus.InTransit, DateSubmitted = DateTime.UtcNow.AddDays(-40) }).Key;
            }
            using (var portal = new Portal(folder) { KeepData = true })
            {
                var loginPage = portal.Get<LoginPageRepository>();
                var page = loginPage.Get();
                page.AutoCancelOrders = true;
                page.AutoCancelOrdersAfterDays = 30;
                loginPage.Update(page);
                // Dump writes the repository so the next portal over the same folder loads this
                // state.
                portal.Get<TestOrderRepository>().Dump();
            }
            using (var portal = new Portal(folder))
            {
                Assert.Equal(TestOrderStatus.Canceled, portal.Get<TestOrderRepository>().Find(key).Status);
                // Without a result entry no results are made and the order keeps its status.
                Assert.Null(portal.Get<ResultRepository>().FakeResults(key));
                Assert.Equal(TestOrderStatus.Canceled, portal.Get<TestOrderRepository>().Find(key).Status);
            }
        }

        [Fact]
        public void EnvironmentalOrderCopiesFacilitiesStoresReportAndMails()
        {
            using var portal = new Portal();
            var (entities, facility) = Start(portal, "Water", "water@lab.test");
            var contact = entities.AddOrUpdate("Contact", new ContactInfo { FirstName = "Cy", LastName = "Well" });

            var order = (EnvironmentalOrderInfo)entities.AddOrUpdate("EnvironmentalOrder", new EnvironmentalOrderInfo { ModelKey = "Water", FacilityKey = facility.Key, CollectionFacilityKey = facility.Key, ContactKey = contact.Key, IsPending = true, Status = TestOrderStatus.Pending });
            Assert.Equal("North Lab", order.CollectionFacilityName);
            order.IsPending = false;
            order = (EnvironmentalOrderInfo)entities.AddOrUpdate("EnvironmentalOrder", order);
            // An environmental order leaves pending as Draft, unlike an animal order, which
            // becomes Received.
            Assert.Equal(TestOrderStatus.Draft, order.Status);
            Assert.Equal("Cy", order.ContactFirstName);
            Assert.True(HasReport(portal, order.Key));
            Assert.True(Mailed("water@lab.test"));
        }

        [Fact]
        public void SampleCopiesPatientAndStoresReport()
        {
            using var portal = new Portal();
            var (entities, facility) = Start(portal, "Sample", "sample@lab.test");
            var patient = entities.AddOrUpdate("Patient", new PatientInfo { FirstName = "Di", LastName = "Ng", FacilityKey = facility.Key });

            var sample = (SampleInfo)entities.AddOrUpdate("Sample", new SampleInfo { FacilityKey = facility.Key, PatientKey = patient.Key, IsPending = true, Status = TestOrderStatus.Pending, Tests = new List<SampleTestRef> { new SampleTestRef { Value = "PB" } } });
            Assert.Equal("Di", sample.PatientFirstName);
            sample.IsPending = false;
            sample = (SampleInfo)entities.AddOrUpdate("Sample", sample);
            Assert.Equal("North Lab", sample.FacilityName);
            Assert.True(HasReport(portal, sample.Key));
        }

        [Fact]
        public void SupplyOrderBuildsItemsStoresReportAndMails()
        {
            using var portal = new Portal();
            SignIn(portal, "supplier");
            var (entities, facility) = Start(portal, "Supply", "supply@lab.test");
            // Mailing on new supply records is switched on only after Start.
            portal.Get<CoreSettings>().SupplyOrder.SendEmailOnNewRecord = true;
            var forms = portal.Get<FormRepository>();
            var model = forms.AddModel(new FormModelInfo { Key = "Supply", Fields = JObject.FromObject(new { orderitem1 = new { type = "number", options = new { label = "500ml" } } }) });
            var form = forms.Add(new FormInfo { Name = "Supplies", FormString = "{\"components\":[{\"key\":\"orderitem1\",\"label\":\"Bottles\"}]}" });

            var order = new SupplyOrderInfo { ModelKey = model.Key, FormKey = form.Key, FacilityKey = facility.Key, IsPending = true, Status = TestOrderStatus.Pending };
            order.FormFields["orderitem1"] = 3;
            order = (SupplyOrderInfo)entities.AddOrUpdate("SupplyOrder", order);
            Assert.Equal("North Lab", order.FacilityName);
            // The item name joins the form component's label and the model field's label:
            // "Bottles" and "500ml" give "Bottles - 500ml".
            Assert.Equal("Bottles - 500ml", order.Items.Single().Key);
            order.IsPending = false;
            order.Status = TestOrderStatus.ReadyForReview;
            order = (SupplyOrderInfo)entities.AddOrUpdate("SupplyOrder", order);
            Assert.True(HasReport(portal, order.Key));
            Assert.True(Mailed("supply@lab.test"));
            order.Status = TestOrderStatus.Draft;
            entities.AddOrUpdate("SupplyOrder", order);
            // Moving back to Draft mails the signed-in user, whose address SignIn made from
            // "supplier".
            Assert.True(Mailed("supplier@lab.test"));
        }
    }
}
