using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Notifications;
using ALDANIX.Business.Request;
using ALDANIX.Business.Settings;
using ALDANIX.Repository.quaroMex;
using Hangfire;
using LabWebPortalCore.Managers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Session;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Primitives;
using Xunit;

namespace LabWebPortal.Tests
{
    /// <summary>Extension service mails, registration, plug-ins, notifications and Slack (issue 7).</summary>
    [Collection("Portal")]
    public class ExtensionTests
    {
        /// <summary>
        /// Matches the field as serialized with no spaces in the files written to the mail folder.
        /// </summary>
        private static bool MailTo(string address) => Directory.GetFiles(StandIns.MailFolder).Any(f => File.ReadAllText(f).Contains("\"ToEmail\":\"" + address + "\""));

        private static void WaitFor(Func<bool> condition)
        {
            // Polls for up to 100 × 100 ms = 10 s and gives up silently; the caller asserts
            // afterwards.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        }

        [Fact]
        public void RegistrationFormRegistersAndCancels()
        {
            using var portal = new Portal();
            // The guid is both the client key of the form and the local part of the address, so
            // each run registers a new user.
            var guid = Guid.NewGuid().ToString("N");
            var email = guid + "@lab.test";
            var regdata = "<F3UserRegistration><F3UserRegistrationItem><key>Email_Address</key><value>" + email
                + "</value></F3UserRegistrationItem><F3UserRegistrationItem><key>First_Name</key><value>Ann</value></F3UserRegistrationItem></F3UserRegistration>";
            var loginPage = portal.Get<LoginPageRepository>();
            var page = loginPage.Get();
            // The admin address differs from the user's, so the two mails can be checked apart.
            page.UserRequestEmailAddress = "admin-" + email;
            loginPage.Update(page);
            var form = new FormCollection(new Dictionary<string, StringValues> { ["f3-action"] = "REGISTER", ["f3-guid"] = guid, ["f3-regdata"] = regdata });
            portal.Get<CoreSettings>().SSOSettings.UseSSO = false; // the store then keeps the password it is given

            Assert.IsType<OkObjectResult>(RegistrationManager.SamlRegistrationForm(form));
            var users = portal.Get<IUserRepository>();
            var registered = users.FindUserByClientKey(guid);
            Assert.Equal(email, registered?.EmailAddress);
            registered.Status = UserStatus.Active;
            users.Update(registered);
            Assert.Equal(LoginResult.BadCredentials, users.Login(email, guid).Result); // the client key of the form is no password
            // Both the user's mail and the admin's mail must be sent.
            WaitFor(() => MailTo(email) && MailTo("admin-" + email));
            Assert.True(MailTo(email) && MailTo("admin-" + email));
            Func<bool> audited = () => portal.Get<AuditTrailRepository>().GetAll().Any(a => a.Action == "Registration Request" && a.Data.Contains(email));
            WaitFor(audited);
            Assert.True(audited());

            // Cancelling by guid must remove the user that was registered.
            Assert.IsType<OkResult>(RegistrationManager.SamlRegistrationForm(new FormCollection(new Dictionary<string, StringValues> { ["f3-action"] = "CANCEL", ["f3-guid"] = guid })));
            Assert.Null(users.FindUserByClientKey(guid));
            // A form with no action is a bad request.
            Assert.IsType<BadRequestObjectResult>(RegistrationManager.SamlRegistrationForm(new FormCollection(new Dictionary<string, StringValues>())));
            // An unknown action is answered with Ok and a message, through the dictionary
            // overload.
            Assert.Equal("Do not know this action RENEW", ((OkObjectResult)RegistrationManager.SamlRegistrationForm(new Dictionary<string, string> { ["f3-action"] = "RENEW" })).Value);
        }

        [Fact]
        public async Task FacilityPluginStampsTheSignedInUser()
        {
            using var portal = new Portal();
            portal.Get<UsersRepository>().Add(new UserInfo { UserName = "fmaker", EmailAddress = "fmaker@lab.test", Status = UserStatus.Active }, "Secret#123");
            // '#' is sent as %23; unencoded it would start the URL fragment and cut the password
            // short.
            var login = await portal.CreateClient().GetAsync("/Login/Login?UserName=fmaker&Password=Secret%23123");
            Assert.True(login.IsSuccessStatusCode);

            // A request of the signed-in user: a session of its own, signed in as the login route does.
            var user = SessionManager.GetAll().Single().User;
            var session = new DistributedSession(portal.Get<IDistributedCache>(), Guid.NewGuid().ToString(), TimeSpan.FromMinutes(20), TimeSpan.FromMinutes(1), () => true, NullLoggerFactory.Instance, true);
            var context = new DefaultHttpContext();
            context.Features.Set<ISessionFeature>(new SessionFeature { Session = session });
            // The save below must take its creator from this context's session.
            portal.Get<IHttpContextAccessor>().HttpContext = context;
            // Registered under the new session's id, so that id maps to the signed-in user.
            SessionManager.Add(new SessionInfo { SessionId = session.Id, User = user });

            var facility = portal.Scoped<EntityManager>().AddOrUpdate("Facility", new FacilityInfo { Name = "Plug-in Lab" });
            var stored = portal.Get<FacilityRepository>().Find(facility.Key);
            Assert.Equal(user.Key, stored.CreatedByKey);
            Assert.Equal("fmaker", stored.CreatedByName);
        }

        /// <summary>
        /// The TestOrders plug-in, listed as appsettings would list it, on a server east of UTC and of another
        /// culture: birth and death dates keep their day, and an accessioning PDF it cannot write is logged.
        /// </summary>
        [Fact]
        public void TestOrderPluginKeepsTheDaysAndLogsAReportItCannotWrite()
        {
            // A double underscore separates nested configuration keys. The variables are set
            // before the portal is built and cleared in the finally block, so other tests never
            // see them.
            Environment.SetEnvironmentVariable("CoreSettings__SlackSettings__Enabled", "true");
            Environment.SetEnvironmentVariable("CoreSettings__Extensions__TestOrders__DLLFileName", "ALDANIX.CoreExtensions.quaroMex.dll");
            Environment.SetEnvironmentVariable("CoreSettings__Extensions__TestOrders__Namespace", "ALDANIX.CoreExtensions.quaroMex.TestOrders");
            try
            {
                Portal.EastOfUtc(() =>
                {
                    using var portal = new Portal();
                    OrderWorkflowTests.SignIn(portal, "plugger");
                    // The location points at a file, not a folder, so the accessioning PDF can't
                    // be written there.
                    File.WriteAllText(portal.Get<CoreSettings>().ReportingServiceLocation = Path.Combine(portal.DataFolder, "a-file"), "");

                    var order = portal.Scoped<EntityManager>().AddOrUpdate("TestOrder", new TestOrderInfo { PatientDateOfBirth = "1980-05-02", PatientDateOfDeath = "2020-01-03", Status = TestOrderStatus.InTransit });

                    var stored = portal.Get<TestOrderRepository>().Find(order.Key);
                    // Both dates are stored month/day/year with the day unchanged.
                    Assert.Equal("05/02/1980 01/03/2020", stored.PatientDateOfBirth + " " + stored.PatientDateOfDeath);
                    // The write failure must reach the Slack log, which is enabled above.
                    Func<bool> logged = () => File.Exists(StandIns.SlackFile) && File.ReadAllText(StandIns.SlackFile).Contains("TestOrders.SendToReporting");
                    WaitFor(logged);
                    Assert.True(logged());
                });
            }
            finally
            {
                foreach (var name in new[] { "SlackSettings__Enabled", "Extensions__TestOrders__DLLFileName", "Extensions__TestOrders__Namespace" })
                    Environment.SetEnvironmentVariable("CoreSettings__" + name, null);
            }
        }

        [Fact]
        public void QueuedNotificationsAreSentAndKeepTheirOutcome()
        {
            using var portal = new Portal();
            var users = portal.Get<UsersRepository>();
            users.Add(new UserInfo { UserName = "notified", EmailAddress = "notified@lab.test", Status = UserStatus.Active }, "Secret#123");
            var manager = portal.Scoped<EntityManager>();
            var userKey = users.FindByUserName("notified").Key;
            var preference = manager.AddOrUpdate("NotificationPreference", new NotificationPreferenceInfo { UserKey = userKey, Event = NotificationEvent.OrderErrored, Enabled = true });
            manager.AddOrUpdate("NotificationPreference", new NotificationPreferenceInfo { UserKey = userKey, Event = NotificationEvent.OrderReceivedInLab, Enabled = true });
            var order = (TestOrderInfo)manager.AddOrUpdate("TestOrder", new TestOrderInfo { Status = TestOrderStatus.InTransit }); // queues the summary notification
            order.Status = TestOrderStatus.Received;
            manager.AddOrUpdate("TestOrder", order); // queues the received-in-lab notification
            // No preference has this key, so this notification ends in Error.
            var failed = manager.AddOrUpdate("Notification", new NotificationInfo { SendRepo = "TestOrder", SendMethod = "SendSummaryNotification", NotificationPreferenceKey = "NO-SUCH-KEY" });
            // The queued summary is told apart from the failing one by its key.
            var queued = manager.GetAll("Notification").Single(n => n.Key != failed.Key && ((NotificationInfo)n).SendMethod == "SendSummaryNotification");
            var inLab = manager.GetAll("Notification").Single(n => ((NotificationInfo)n).SendMethod == "SendNotification");
            // E-mails sent by the manager itself: one attached to a facility that exists, one to a missing one.
            var facility = manager.AddOrUpdate("Facility", new FacilityInfo { Name = "North Lab" });
            NotificationInfo Mail(string facilityKey) => (NotificationInfo)manager.AddOrUpdate("Notification", new NotificationInfo
                { NotificationPreferenceKey = preference.Key, AttachedToEntities = { ["Facility"] = facilityKey } });
            var mailed = Mail(facility.Key);
            // No facility has this key, so this mail ends Failed and sends nothing.
            var orphan = Mail("NO-SUCH-FACILITY");

            // Runs the job now rather than at its schedule.
            portal.Get<IRecurringJobManager>().Trigger("notifications");

            Func<string, NotificationStatus> status = key => ((NotificationInfo)manager.Get("Notification", key)).Status;
            // Any status above InProgress means the notification is done.
            WaitFor(() => new[] { queued, failed, mailed, orphan, inLab }.All(n => status(n.Key) > NotificationStatus.InProgress) && MailTo("notified@lab.test"));
            // Notifications handed to a repository method end Closed; those the manager mails
            // itself end Completed.
            Assert.Equal(NotificationStatus.Closed, status(queued.Key));
            Assert.Equal(NotificationStatus.Error, status(failed.Key));
            Assert.Equal(NotificationStatus.Completed, status(mailed.Key));
            Assert.Equal(NotificationStatus.Failed, status(orphan.Key));
            Assert.Equal(NotificationStatus.Closed, status(inLab.Key));
            // The orphan sends nothing: one mail of the manager's own template.
            Assert.Single(Directory.GetFiles(StandIns.MailFolder).Select(File.ReadAllText), m => m.Contains("\"ToEmail\":\"notified@lab.test\"") && m.Contains("\"Template\":\"NotificationEmail."));
        }

        [Fact]
        public void NotificationsTheMailServiceRefusesAreFailedAndTheBatchGoesOn()
        {
            using var portal = StandIns.PortalWithRefusingService();
            var manager = portal.Scoped<EntityManager>();
            var preference = manager.AddOrUpdate("NotificationPreference", new NotificationPreferenceInfo { Event = NotificationEvent.OrderErrored, Enabled = true });
            var animal = manager.AddOrUpdate("AnimalOrder", new AnimalOrderInfo { IsPending = true, Status = TestOrderStatus.Pending });
            // The report attached to the animal order feeds the last notification.
            var report = portal.Get<ReportRepository>().AddReport(new ReportInfo { AttachedToKey = animal.Key, Name = "final.pdf", TypeOfReport = "Final" });
            NotificationInfo Queue(string repo, string method, Dictionary<string, string> attached = null) => (NotificationInfo)manager.AddOrUpdate("Notification",
                new NotificationInfo { NotificationPreferenceKey = preference.Key, SendTo = "refused@lab.test", SendRepo = repo, SendMethod = method, AttachedToEntities = attached ?? new Dictionary<string, string>() });
            // The manager's own e-mail, the order summaries and an animal order notification.
            var notifications = new[] { Queue(null, null), Queue("TestOrder", "SendSummaryNotification"), Queue("AnimalOrder", "SendSummaryNotification"),
                Queue("EnvironmentalOrder", "SendSummaryNotification"), Queue("Sample", "SendSummaryNotification"),
                Queue("AnimalOrder", "SendNotification", new Dictionary<string, string> { ["animalOrder"] = animal.Key, ["reporting"] = report.Key }) };

            portal.Get<IRecurringJobManager>().Trigger("notifications");

            Func<string, NotificationStatus> status = key => ((NotificationInfo)manager.Get("Notification", key)).Status;
            WaitFor(() => notifications.All(n => status(n.Key) > NotificationStatus.InProgress));
            // Every refused send ends Failed, and one refusal must not stop the others in the
            // batch.
            Assert.All(notifications, n => Assert.Equal(NotificationStatus.Failed, status(n.Key)));
        }

        [Fact]
        public void DailyNotificationIsDueAtTheNextPreferredUtcTime()
        {
            // A server zone whose date is not the UTC date at this hour.
            var zone = Environment.GetEnvironmentVariable("TZ");
            // Etc/GMT+12 is UTC−12, so before noon UTC its date is the day before. At 08:00 UTC it
            // is 20:00 the previous day. Kiritimati is UTC+14, so after noon its date is the day
            // after. At 15:00 UTC it is 05:00 the next day.
            Environment.SetEnvironmentVariable("TZ", DateTime.UtcNow.Hour < 12 ? "Etc/GMT+12" : "Pacific/Kiritimati");
            // TimeZoneInfo.Local is cached, so it would not see the new TZ without this.
            TimeZoneInfo.ClearCachedData();
            try
            {
                using var portal = new Portal();
                var users = portal.Get<UsersRepository>();
                users.Add(new UserInfo { UserName = "daily", EmailAddress = "daily@lab.test", Status = UserStatus.Active }, "Secret#123");
                var preference = new NotificationPreferenceInfo { UserKey = users.FindByUserName("daily").Key, Frequency = NotificationFrequency.Daily, PreferedTime = DateTime.UtcNow.AddHours(1) };

                portal.Get<NotificationsManager>().AddNotification(new Dictionary<string, string>(), preference);

                var due = ((NotificationInfo)portal.Scoped<EntityManager>().GetAll("Notification").Single()).TimeToSend;
                // The slot is an hour ahead in UTC. Taking the date from the server zone would
                // move it by a whole day, far outside the 50–70 minute range.
                Assert.InRange(due - DateTime.UtcNow, TimeSpan.FromMinutes(50), TimeSpan.FromMinutes(70));
            }
            finally
            {
                // Restored and the cache cleared again, so later tests see the server's own zone.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public async Task CancelledMailIsNotReportedAsSent()
        {
            using var portal = new Portal();
            // The token is cancelled before the call, so the send must throw rather than report
            // success.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => portal.Get<ExtensionService>().SendEmail(new EmailSendRequest { ToEmail = "late@lab.test" }, new CancellationToken(true)));
        }

        [Fact]
        public void LoggedErrorReachesSlack()
        {
            Environment.SetEnvironmentVariable("CoreSettings__SlackSettings__Enabled", "true");
            try
            {
                using var portal = new Portal();
                var message = "test error " + Guid.NewGuid().ToString("N");
                portal.Get<ILogger>().LogError(message);
                // Read with no wait: the message must be written by the time LogError returns.
                Assert.Contains(message, File.ReadAllText(StandIns.SlackFile));
            }
            finally
            {
                Environment.SetEnvironmentVariable("CoreSettings__SlackSettings__Enabled", null);
            }
        }

        [Fact]
        public void NewTestOrderStoresItsAccessioningReportAndMailsIt()
        {
            using var portal = new Portal();
            var loginPage = portal.Get<LoginPageRepository>();
            var page = loginPage.Get();
            // The address is keyed by the model key given to the order below.
            page.NewOrderEmails = new Dictionary<string, string> { ["Covid"] = "neworder@lab.test" };
            loginPage.Update(page);

            var order = portal.Scoped<EntityManager>().AddOrUpdate("TestOrder", new TestOrderInfo { ModelKey = "Covid", Status = TestOrderStatus.InTransit });

            // The accessioning report must be stored during the save itself, attached to the new
            // order.
            Assert.Contains(portal.Get<ReportRepository>().GetAll(), r => r.AttachedToKey == order.Key && r.TypeOfReport == "Accessioning");
            WaitFor(() => MailTo("neworder@lab.test"));
            Assert.True(MailTo("neworder@lab.test"));
        }
    }
}
