/*
 * Keeps test orders in an in-memory record set backed by data storage, and fills in linked details
 * on each save. Before a save, the order is reset, filled from its facility, contact, insurance,
 * patient, form and test records, and compared with the stored copy to stamp status-change dates.
 * After a save, accessioning and amended PDFs are rendered and attached in background tasks.
 * Notification callbacks build and send emails, including summary emails and report shares with
 * third parties. Startup builds indexes and then runs a one-time pass that re-saves every order,
 * guarded by marker files.
 */
using ALDANIX.Business;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Entity.Vermont;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Notifications;
using ALDANIX.Business.Request;
using ALDANIX.Business.SupportClasses;
using ALDANIX.Repository.quaroMex.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace ALDANIX.Repository.quaroMex
{
    /// <summary>
    /// Orders are held in Records keyed by the upper-cased order key; Entities, Settings,
    /// CurrentUser and DataStorage come from the base repository.
    /// </summary>
    public class VTTestOrderRepository : Repository<VTTestOrderInfo>
    {
        const string DateOnlyFormateString = "MM/dd/yyyy";
        /// <summary>
        ///     This overrides that define Index template in parent
        /// </summary>
        protected override void AfterStartup()
        {
            // These names are the fields the base repository indexes, so lookups filtered on any
            // of them can use an index.
            AddIndex("PatientKey");
            AddIndex("FacilityKey");
            AddIndex("Status");
            AddIndex("StatusString");
            AddIndex("DateSubmitted");
            AddIndex("HasAnyReport");
            AddIndex("CreationDate");
            AddIndex("CreatedByKey");
            AddIndex("HasPrelimReport");
            AddIndex("HasOtherReports");
            AddIndex("DateCreated");

            // The one-time data update runs after the indexes exist, so its re-saves of every
            // order see them.
            RunCommands();
        }

        /// <summary>
        /// Each of these properties resolves from the service provider on every access, not once
        /// per repository.
        /// </summary>
        private ReportRepository Reports => Services.GetRequiredService<ReportRepository>();

        private FormRepository FormRepo => Services.GetRequiredService<FormRepository>();

        private IUserRepository Users => Services.GetRequiredService<IUserRepository>();

        /// <summary>
        /// GetService returns null when no NotificationsManager is registered, which is why its
        /// callers use the null-conditional call.
        /// </summary>
        private NotificationsManager Notifications => Services.GetService<NotificationsManager>();

        private LoginPageRepository LoginPageRepo => Services.GetRequiredService<LoginPageRepository>();

        private ExtensionService Extensions => Services.GetRequiredService<ExtensionService>();

        protected override void InitializeData()
        {
            // Only the records within the Settings.HotDays window are loaded into memory at start;
            // older orders stay in storage and are reached through CanYouFindRecord.
            foreach (var v in DataStorage.GetHot(Settings.HotDays))
                PutInNewRecord(v);
        }

        protected void AddOnlyHotData(VTTestOrderInfo item)
        {
            PutInNewRecord(item);
        }

        /// <summary>
        /// Only records flagged IsDirty are written, so a bulk store costs one upsert per changed
        /// order rather than one per loaded order.
        /// </summary>
        protected override void StoreData()
        {
            // we are interested only in changed records

            foreach (var v in Records.Values.Where(x => x.IsDirty))
            {
                DataStorage.Upsert(v);
            }
        }


        protected override int PriorityOfSync => 990;

        /// <summary>
        /// Storage is searched by the key first, and by the partial client key only when the key
        /// finds nothing; a null result tells the base repository the record does not exist
        /// anywhere.
        /// </summary>
        protected override VTTestOrderInfo CanYouFindRecord(string aldanixKey, string partialLimsKey)
        {
            if (!string.IsNullOrEmpty(aldanixKey))
            {
                var foundItemAldanixKey = DataStorage.Get(aldanixKey);
                if (foundItemAldanixKey != null) return foundItemAldanixKey;
            }

            if (string.IsNullOrEmpty(partialLimsKey))
                return null;

            var foundItem = DataStorage.GetByClientKey(partialLimsKey);
            if (foundItem != null) return foundItem;

            return null;
        }

        /// <summary>
        /// Performs before Add or Update operations.
        /// </summary>
        /// <param name="item">The item.</param>
        protected override void BeforeAddOrUpdate(VTTestOrderInfo item, out bool cancel)
        {
            Repo_BeforeAddOrUpdate(item, out cancel);
        }

        /// <summary>
        /// Performs any after-add-update.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="canJournalize"></param>
        protected override void AfterAddOrUpdate(VTTestOrderInfo item, out bool canJournalize)
        {
            Repo_AfterAddOrUpdate(item);

            // Journal entries are skipped while the order is still pending, so only orders past
            // that state are recorded in the journal.
            canJournalize = !item.IsPending;
        }

        protected override bool SaveDirtyRecord(string action, VTTestOrderInfo item)
        {
            // The action is compared case-insensitively, so "delete" and "Delete" both remove the
            // row; any other action upserts.
            if (action.ToUpper() == "DELETE")
                DataStorage.Delete(item.Key);
            else
                DataStorage.Upsert(item);

            // The flag is cleared only after the storage call returns, so a throwing delete or
            // upsert leaves the record dirty for the next StoreData pass.
            item.IsDirty = false;

            return true;
        }

        public override IEnumerable<NotificationEventInfo> GetEvents()
        {
            // The summary event is admin-only, while the new-order event is offered to all users.
            yield return new NotificationEventInfo { Event = NotificationEvent.NewTestOrderSubmitted };
            yield return new NotificationEventInfo
            {
                Event = NotificationEvent.SummaryOfSubmittedTestOrders,
                AdminOnly = true
            };
        }

        /// <summary>
        /// Returns false when a record with the same upper-cased key is already present, in which
        /// case the existing record is kept and the new one is not added.
        /// </summary>
        private bool PutInNewRecord(VTTestOrderInfo rec)
        {
            // we must have a key at this point.
            if (rec != null && string.IsNullOrEmpty(rec.Key))
                rec.Key = Guid.NewGuid().ToString().ToUpper();

            return Records.TryAdd(rec.Key.ToUpper(), rec);
        }

        /// <summary>
        /// Performs before Add or Update operations.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="cancel"></param>
        private void Repo_BeforeAddOrUpdate(VTTestOrderInfo item, out bool cancel)
        {
            // Errors are reset on every save, so validation messages from an earlier save never
            // carry over.
            cancel = false;
            item.HasErrors = false;

            if (item.Errors == null)
                item.Errors = new List<string>();

            item.Errors.Clear();

            // A locked order keeps its stored details: none of the fill steps, date stamps or
            // notifications below run for it.
            if (item.IsLocked)
                return;

            if (!item.DateSubmitted.HasValue)
                item.DateSubmitted = DateTime.UtcNow;

            // Date correction
            CorrectDates(item);

            // Set CreatedByObject
            if (string.IsNullOrEmpty(item.CreatedByKey))
            {
                item.FillOrderCreatedByInfo(CurrentUser);
            }

            // Set Facility*
            if (!string.IsNullOrEmpty(item.FacilityKey))
            {
                // The fill steps run only when their key is set, and each one leaves the order
                // unchanged if the linked record is not found.
                FillOrderFacilityInfo(item);
            }

            // Set ContactObject
            if (!string.IsNullOrEmpty(item.ContactKey))
            {
                FillOrderContactInfo(item);
            }

            // Set PrimaryInsuranceObject
            if (!string.IsNullOrEmpty(item.PatientPrimaryInsuranceKey))
            {
                FillOrderPrimaryInsuranceInfo(item);
            }

            // Set SecondaryInsuranceObject
            if (!string.IsNullOrEmpty(item.PatientSecondaryInsuranceKey))
            {
                FillOrderSecondaryInsuranceInfo(item);
            }

            // Set Patient*
            if (!string.IsNullOrEmpty(item.PatientKey))
            {
                // The patient fill must come before SetPatientDrugs because it may replace a LIMS
                // patient id in PatientKey with the patient's real key, which SetPatientDrugs then
                // uses.
                FillOrderPatientInfo(item);
            }

            // Set Form*
            if (!string.IsNullOrEmpty(item.FormKey))
            {
                FillFormInfo(item);
            }

            // Set Test + ConfirmationTest
            FillTestsInfo(item);

            SetPatientDrugs(item);

            // The stored copy is read before this save replaces it, so comparing its Status with
            // the incoming Status shows which transition is happening.
            var existing = Find(item.Key);

            if (existing != null)
            {
                // amended
                if (item.Status == TestOrderStatus.Amended && existing.Status != TestOrderStatus.Amended)
                {
                    // HasFinalReport already Prepared
                    if (item.HasFinalReport)
                        item.DateAmended = DateTime.UtcNow;
                    else
                        item.DateFirstAmend = DateTime.UtcNow;

                    // The email task is not awaited, so the save goes on while the email is being
                    // sent.
                    SendTestOrderAmendedEmail(item, CurrentUser);
                }

                if (item.Status == TestOrderStatus.InProcess)
                {
                    // DateInProcess is set once, on the first save seen in InProcess, and is not
                    // overwritten afterwards.
                    if (!item.DateInProcess.HasValue)
                        item.DateInProcess = DateTime.UtcNow;
                }

                // Canceled
                if (item.Status == TestOrderStatus.Canceled &&
                    existing.Status != TestOrderStatus.Canceled)
                {
                    item.DateCanceled = DateTime.UtcNow;
                }
            }
            else
            {
                // New orders reach this branch; every enabled summary preference is checked so
                // that it ends up with a queued summary notification.
                var notificationPreferences = Entities.Lookup("NotificationPreference", new List<FieldFilterInfo>
                {
                    new FieldFilterInfo
                    {
                        FieldName = "Event",
                        Operator = ConditionalOperator.Equal,
                        Values = new List<object> {NotificationEvent.SummaryOfSubmittedTestOrders}
                    },
                    new FieldFilterInfo
                    {
                        FieldName = "Enabled",
                        Operator = ConditionalOperator.Equal,
                        Values = new List<object> {true}
                    }
                });

                foreach (var setting in notificationPreferences.Select(t => (NotificationPreferenceInfo)t))
                {
                    var alreadyHas = Entities.Lookup("Notification", new List<FieldFilterInfo>
                    {
                        new FieldFilterInfo
                        {
                            FieldName = "NotificationPreferenceKey",
                            Operator = ConditionalOperator.Equal,
                            Values = new List<object> {setting.Key}
                        },
                        new FieldFilterInfo
                        {
                            FieldName = "Status",
                            Operator = ConditionalOperator.Equal,
                            Values = new List<object> {NotificationStatus.Pending}
                        }
                    }).Select(t => (NotificationInfo)t);
                    // A notification is queued only when the preference has no pending one, so
                    // many new orders submitted before the summary is sent share a single pending
                    // notification. For example, ten new orders with one enabled preference queue
                    // one notification, not ten.
                    if (!alreadyHas.Any())
                        Notifications?.AddNotification(new Dictionary<string, string>(), setting,
                            null, "VTTestOrder", "SendSummaryNotification");
                }
            }
        }

        /// <summary>
        /// Performs any after-add stuff
        /// </summary>
        /// <param name="item">The item.</param>
        private void Repo_AfterAddOrUpdate(VTTestOrderInfo item)
        {
            // The flags are set right after the task starts, not when it finishes, so a second
            // save arriving while the PDF is still rendering does not start a second report.
            if (!item.IsPending && !item.HasAccessioningReport)
            {
                Task.Run(() => SendToReporting(item, item.Key));

                item.HasAccessioningReport = true;
            }

            if (item.Status == TestOrderStatus.Amended && !item.HasAmendedReport)
            {
                // The amended report is made once per order; HasAmendedReport stays true, so later
                // amended saves do not make another one.
                Task.Run(() => SendToReportingAmended(item, item.Key));

                item.HasAmendedReport = true;
            }
        }

        /// <summary>
        /// Order-Patient
        /// </summary>
        /// <param name="order"></param>
        private void FillOrderPatientInfo(VTTestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.PatientKey))
                return;

            // The key is looked up first as a patient key and then as a LIMS patient id; on a LIMS
            // match the order's PatientKey is rewritten to the patient's own key.
            var patient = (PatientInfo)Entities.Get("Patient", order.PatientKey);
            if (patient == null)
            {
                patient = (PatientInfo)Entities.GetEntityItem("Patient", "LimsPID", order.PatientKey);
                if (patient != null)
                    order.PatientKey = patient.Key;
            }
            if (patient != null)
                order.FillPatientDetails(patient);
        }

        /// <summary>
        /// Order-Form
        /// </summary>
        /// <param name="order"></param>
        private void FillFormInfo(VTTestOrderInfo order)
        {
            if (!string.IsNullOrEmpty(order.FormKey))
            {
                var reportingForm = FormRepo.GetFormOnly(order.FormKey);
                if (reportingForm != null)
                    order.FormName = reportingForm.Name;
            }
        }

        /// <summary>
        /// Each list is rebuilt from its selected values on every save; when a selection list is
        /// null, the matching test list is left as it was.
        /// </summary>
        private void FillTestsInfo(VTTestOrderInfo order)
        {
            if (order.TestsSelected != null)
            {
                order.Tests = new List<TestInfo>();
                foreach (var v in order.TestsSelected)
                {
                    if (v == null)
                        continue;
                    // A selected value is matched against Test records by Value within the
                    // Toxicology category; the first match is used, and values with no match are
                    // dropped without an error.
                    var ti = Entities.Lookup("Test", new List<FieldFilterInfo>
                    {
                        new FieldFilterInfo
                        {
                            FieldName = "Value",
                            Operator = ConditionalOperator.Equal,
                            Values = new List<object>
                            {
                                v
                            }
                        },
                        new FieldFilterInfo
                        {
                            FieldName = "Category",
                            Operator = ConditionalOperator.Equal,
                            Values = new List<object>
                            {
                                "Toxicology"
                            }
                        }
                    }).Select(t => (TestInfo)t);
                    if (ti.Any())
                        order.Tests.Add(ti.First());
                }
            }

            if (order.ConfirmationTestsSelected != null)
            {
                order.ConfirmationTests = new List<TestInfo>();
                foreach (var v in order.ConfirmationTestsSelected)
                {
                    if (v == null)
                        continue;
                    // Confirmation tests are matched the same way, but within the UDS
                    // Confirmations category, so the same value can resolve to different Test
                    // records in the two lists.
                    var ti = Entities.Lookup("Test", new List<FieldFilterInfo>
                    {
                        new FieldFilterInfo
                        {
                            FieldName = "Value",
                            Operator = ConditionalOperator.Equal,
                            Values = new List<object>
                            {
                                v
                            }
                        },
                        new FieldFilterInfo
                        {
                            FieldName = "Category",
                            Operator = ConditionalOperator.Equal,
                            Values = new List<object>
                            {
                                "UDS Confirmations"
                            }
                        }
                    }).Select(t => (TestInfo)t);
                    if (ti.Any())
                        order.ConfirmationTests.Add(ti.First());
                }
            }
        }

        /// <summary>
        /// Order-Facility
        /// </summary>
        /// <param name="order"></param>
        private void FillOrderFacilityInfo(VTTestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.FacilityKey))
                return;

            var facility = (FacilityInfo)Entities.Get("Facility", order.FacilityKey);
            if (facility != null)
                order.FillFacilityDetails(facility);
        }

        /// <summary>
        /// Order-Contact
        /// </summary>
        /// <param name="order"></param>
        private void FillOrderContactInfo(VTTestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.ContactKey))
                return;

            var contact = (ContactInfo)Entities.Get("Contact", order.ContactKey);

            if (contact != null)
                order.FillContactDetails(contact);
        }

        private void FillOrderPrimaryInsuranceInfo(VTTestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.PatientPrimaryInsuranceKey))
                return;

            var insurance = (VTPatientInsuranceInfo)Entities.Get("VTPatientInsurance", order.PatientPrimaryInsuranceKey);

            if (insurance != null)
                order.FillPrimaryInsuranceInfo(insurance);
        }

        private void FillOrderSecondaryInsuranceInfo(VTTestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.PatientSecondaryInsuranceKey))
                return;

            var insurance = (VTPatientInsuranceInfo)Entities.Get("VTPatientInsurance", order.PatientSecondaryInsuranceKey);

            if (insurance != null)
                order.FillSecondaryInsuranceInfo(insurance);
        }

        /// <summary>
        /// Renders the accessioning PDF and stores it as a report attached to the order. The file
        /// name comes from the unique argument: for example, "A1B2" gives "A1B2-Original.pdf".
        /// </summary>
        public ReportInfo SendToReporting(VTTestOrderInfo reportableItem, string unique)
        {
            var name = $"{unique}-Original.pdf";

            var reportInfo = new ReportInfo
            {
                AttachedToEntity = "VTTestOrder",
                AttachedToKey = reportableItem.Key,
                AttachedToLimsKey = reportableItem.LimsKey,
                DateReceived = DateTime.UtcNow,
                FileType = "application/pdf",
                Name = name,
                Stamp = DateTime.UtcNow,
                TypeOfReport = "Accessioning"
            };

            var reportCreationRequest = new ReportCreationRequest();

            // The order is copied to its extended form with the test names added, and those
            // properties become the data object for the PDF template.
            var order = FillTestsNames(reportableItem);
            reportCreationRequest.DataObject = order.ExtendObjectProperties();
            // The template is the upper-cased client code, with a suffix taken from the form name.
            // Later checks overwrite earlier ones: with client code "abc", a form named "Form
            // 201/408" gives "ABC408".
            reportCreationRequest.Template = Settings.ClientCode.ToUpper();

            if (!string.IsNullOrEmpty(reportableItem.FormKey))
            {
                var f = this.FormRepo.GetFormOnly(reportableItem.FormKey);
                if (f != null)
                {
                    if (f.Name.Contains("201")) reportCreationRequest.Template = $"{Settings.ClientCode.ToUpper()}201";
                    if (f.Name.Contains("203")) reportCreationRequest.Template = $"{Settings.ClientCode.ToUpper()}203";
                    if (f.Name.Contains("408")) reportCreationRequest.Template = $"{Settings.ClientCode.ToUpper()}408";
                }
            }
            // The PDF call blocks until it finishes; this method runs inside Task.Run from
            // Repo_AfterAddOrUpdate, so the wait is on a pool thread and not on the save.
            reportInfo.AttachmentFileBytes = this.Extensions.CreatePdf(reportCreationRequest).GetAwaiter().GetResult();

            Reports.AddReport(reportInfo);

            reportableItem.HasAccessioningReport = true;

            return reportInfo;
        }

        /// <summary>
        /// Builds and stores the amended PDF in the same way as SendToReporting, but names it
        /// "{key}-Amended.pdf", sets HasAmendedReport, and returns only the file name.
        /// </summary>
        public string SendToReportingAmended(VTTestOrderInfo reportableItem, string key)
        {
            var name = $"{key}-Amended.pdf";

            var reportInfo = new ReportInfo
            {
                AttachedToEntity = "VTTestOrder",
                AttachedToKey = reportableItem.Key,
                AttachedToLimsKey = reportableItem.LimsKey,
                DateReceived = DateTime.UtcNow,
                FileType = "application/pdf",
                Name = name,
                Stamp = DateTime.UtcNow,
                TypeOfReport = "Accessioning"
            };

            var reportCreationRequest = new ReportCreationRequest();

            var order = FillTestsNames(reportableItem);
            reportCreationRequest.DataObject = order.ExtendObjectProperties();
            reportCreationRequest.Template = Settings.ClientCode.ToUpper();

            if (!string.IsNullOrEmpty(reportableItem.FormKey))
            {
                var f = this.FormRepo.GetFormOnly(reportableItem.FormKey);
                if (f != null)
                {
                    if (f.Name.Contains("201")) reportCreationRequest.Template = $"{Settings.ClientCode.ToUpper()}201";
                    if (f.Name.Contains("203")) reportCreationRequest.Template = $"{Settings.ClientCode.ToUpper()}203";
                    if (f.Name.Contains("408")) reportCreationRequest.Template = $"{Settings.ClientCode.ToUpper()}408";
                }
            }

            reportInfo.AttachmentFileBytes = this.Extensions.CreatePdf(reportCreationRequest).GetAwaiter().GetResult();

            Reports.AddReport(reportInfo);

            reportableItem.HasAmendedReport = true;

            return reportInfo.Name;
        }

        /// <summary>
        /// The caller does not wait for this. The save goes on while the amendment email to the
        /// client service address is sent, and a failed send stays in the returned task.
        /// </summary>
        public async Task SendTestOrderAmendedEmail(VTTestOrderInfo testOrder, UserInfo user)
        {
            // The template parameters hold the user's fields at the top level, with the whole
            // order nested under "testOrder".
            var parameters = JObject.FromObject(user);
            var loginInfo = LoginPageRepo.Get();
            parameters.Add("testOrder", JObject.FromObject(testOrder));
            var template = $"TestOrderAmendedEmail.{Settings.ClientCode}.txt";
            var subject = $"{Settings.ClientCode}: Order Amended";

            // The email goes to the client service address from the login page settings, while
            // ToFull carries the acting user's addressing name.
            var sender = new EmailSendRequest
            {
                Subject = subject,
                Template = template,
                ToEmail = loginInfo.ClientServiceEmailAddress,
                ToFull = user.AddressingName,
                Parameters = parameters.ToObject<Dictionary<string, object>>()
            };

            await this.Extensions.SendEmail(sender).ConfigureAwait(false);
        }

        private void CorrectDates(VTTestOrderInfo order)
        {
            // UserLocalTime is filled only when empty, using the session's value wrapped in single
            // quotes; for example, 10:30 becomes '10:30'.
            if (string.IsNullOrEmpty(order.UserLocalTime))
                order.UserLocalTime = $"'{SessionManager.CurrentSession.UserLocalTime}'";
        }

        private VTTestOrderExt FillTestsNames(VTTestOrderInfo order)
        {
            // Serializing the order and reading it back as VTTestOrderExt gives a separate copy,
            // so adding name lists never changes the saved order.
            var result = JsonConvert.DeserializeObject<VTTestOrderExt>(JObject.FromObject(order).ToString());
            if (result.Tests != null && result.Tests.Any())
            {
                // Distinct runs on the TestInfo objects before the names are taken, and the names
                // keep the order of the test list.
                result.TestsNames = result.Tests.Distinct().Select(t => t.Name).ToList();
            }

            if (result.ConfirmationTests != null && result.ConfirmationTests.Any())
            {
                result.ConfirmationTestsNames = result.ConfirmationTests.Distinct().Select(t => t.Name).ToList();
            }
            return result;
        }

        private void SetPatientDrugs(VTTestOrderInfo item)
        {
            // The patient's test names and diagnosis codes are replaced with fresh lists copied
            // from this order, and a null source gives an empty list. The update is saved without
            // a journal entry.
            var patient = (PatientInfo)Entities.Get("Patient", item.PatientKey);
            if (patient != null)
            {
                patient.Tests = new List<string>(item.Tests?.Select(t => t.Name) ?? new List<string>());
                patient.DiagnosesCodes = new List<string>(item.IcdCodes ?? new List<string>());

                Entities.AddOrUpdateNoJournal("Patient", patient);
            }
        }

        /// <summary>
        /// Only email notifications are handled here. Each lookup that fails marks the notification
        /// Failed and stops, so that status survives the InProgress-to-Sent step after the switch.
        /// </summary>
        public void SendNotification(NotificationInfo notification)
        {
            switch (notification.Type)
            {
                case NotificationType.Email:
                    var parameters = new JObject();
                    var setting = (NotificationPreferenceInfo)Entities.Get("NotificationPreference", notification.NotificationPreferenceKey);
                    if (setting == null)
                    {
                        notification.Status = NotificationStatus.Failed;
                        break;
                    }
                    // Without a user on the preference, the notification keeps the SendTo it
                    // already had, and the parameters start out empty.
                    if (!string.IsNullOrEmpty(setting.UserKey))
                    {
                        var user = Users.Find(setting.UserKey);
                        if (user == null)
                        {
                            notification.Status = NotificationStatus.Failed;
                            break;
                        }
                        parameters = JObject.FromObject(user);
                        notification.SendTo = user.EmailAddress;
                    }

                    // The order and report keys are read from AttachedToEntities under
                    // "VTTestOrder" and "Reporting", and both records must exist before anything
                    // is sent.
                    var testOrder = (VTTestOrderInfo)Entities.Get("VTTestOrder",
                        notification.AttachedToEntities["VTTestOrder"]);
                    if (testOrder == null)
                    {
                        notification.Status = NotificationStatus.Failed;
                        break;
                    }
                    parameters.Add("VTTestOrder", JObject.FromObject(testOrder));

                    var report = (ReportInfo)Entities.Get("Reporting",
                        notification.AttachedToEntities["Reporting"]);
                    if (report == null)
                    {
                        notification.Status = NotificationStatus.Failed;
                        break;
                    }
                    parameters.Add("Reporting", JObject.FromObject(report));

                    var sender = new EmailSendRequest
                    {
                        Template = notification.Template ??
                                   $"NotificationEmail.{Settings.ClientCode}.txt",
                        ToEmail = notification.SendTo,
                        ToFull = notification.SendTo,
                        Parameters = parameters.ToObject<Dictionary<string, object>>()
                    };

                    this.Extensions.SendEmail(sender).GetAwaiter().GetResult();

                    // After the main email, each allowed third party gets a separate share email;
                    // the third-party calls are not awaited.
                    foreach (var recipient in GetRecipients(setting, testOrder))
                    {
                        SendNotificationEmailToThirdParty(testOrder, recipient);
                    }

                    break;
            }
            // Any type not handled in the switch goes straight to this step, so an InProgress
            // notification of another type is marked Sent.
            if (notification.Status == NotificationStatus.InProgress)
                notification.Status = NotificationStatus.Sent;
        }

        /// <summary>
        /// Emails a summary listing the keys of recently submitted orders and of recent final
        /// reports. A missing preference or missing user marks the notification Failed.
        /// </summary>
        public void SendSummaryNotification(NotificationInfo notification)
        {
            switch (notification.Type)
            {
                case NotificationType.Email:
                    var parameters = new JObject();
                    var setting = (NotificationPreferenceInfo)Entities.Get("NotificationPreference", notification.NotificationPreferenceKey);
                    if (setting == null)
                    {
                        notification.Status = NotificationStatus.Failed;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(setting.UserKey))
                        {
                            var user = Users.Find(setting.UserKey);
                            if (user == null)
                            {
                                notification.Status = NotificationStatus.Failed;
                                break;
                            }
                            parameters = JObject.FromObject(user);
                            notification.SendTo = user.EmailAddress;
                        }
                        // The order filter uses Between with a single bound one day before the
                        // current UTC time on DateSubmitted.
                        var orders = Entities.Lookup("VTTestOrder", new List<FieldFilterInfo>
                        {
                            new FieldFilterInfo
                            {
                                FieldName = "DateSubmitted",
                                Operator = ConditionalOperator.Between,
                                Values = new List<object>
                                {
                                    DateTime.UtcNow.AddDays(-1),
                                }
                            }
                        });

                        var listOrders = orders.Select(o => ((VTTestOrderInfo)o).Key);

                        // Only reports whose TypeOfReport is "Final" are counted; their attached
                        // order keys are listed, not the report keys.
                        var reportings = Entities.Lookup("Reporting", new List<FieldFilterInfo>
                        {
                            new FieldFilterInfo
                            {
                                FieldName = "DateReceived",
                                Operator = ConditionalOperator.Between,
                                Values = new List<object>
                                {
                                    DateTime.UtcNow.AddDays(-1),
                                }
                            },
                            new FieldFilterInfo
                            {
                                FieldName = "TypeOfReport",
                                Operator = ConditionalOperator.Equal,
                                Values = new List<object> { "Final" }
                            }
                        });

                        var listReports = reportings.Select(r => ((ReportInfo)r).AttachedToKey);
                        // Keys are joined with a comma and a space, for example "K1, K2"; an empty
                        // result gives an empty string.
                        parameters.Add("Orders", string.Join(", ", listOrders));
                        parameters.Add("Reports", string.Join(", ", listReports));
                        var sender = new EmailSendRequest
                        {
                            Template = $"NotificationSummaryEmail.{Settings.ClientCode}.txt",
                            ToEmail = notification.SendTo,
                            ToFull = notification.SendTo,
                            Parameters = parameters.ToObject<Dictionary<string, object>>()
                        };

                        // The status becomes Sent before the email call, so an exception from the
                        // send leaves the notification already marked Sent.
                        notification.Status = NotificationStatus.Sent;

                        this.Extensions.SendEmail(sender).GetAwaiter().GetResult();
                    }
                    break;
            }
            if (notification.Status == NotificationStatus.InProgress)
                notification.Status = NotificationStatus.Sent;
        }

        private async Task SendNotificationEmailToThirdParty(VTTestOrderInfo testOrder, Tuple<string, string> recipient)
        {
            var shareRequest = new SharedReportsInfo();
            // The share covers the order's latest report, as returned by GetLastInfo for the order
            // key.
            var report = this.Reports.GetLastInfo(testOrder.Key);

            shareRequest.ReportKeys.Add(report.Key);

            shareRequest.SharedToEmails = new List<string>
            {
                recipient.Item1
            };

            shareRequest.Comment = $"Notification";
            // Expiry is the configured number of minutes from now, stored in UTC; for example,
            // with 60 minutes set, a share made at 09:00 local time expires at 10:00 local time,
            // written as UTC.
            shareRequest.Expired = DateTime.Now.AddMinutes(Settings.ShareReportExpireMinutes).ToUniversalTime();
            // The "N" format gives 32 hex digits with no hyphens, and the first 12 of them form
            // the share password.
            shareRequest.Password = Guid.NewGuid().ToString("N").Substring(0, 12);

            this.Reports.AddSharedReport(shareRequest);

            var parameters = JObject.FromObject(testOrder);
            parameters.Add("ShareReportPassword", shareRequest.Password);
            parameters.Add("ShareReportComment", shareRequest.Comment);
            // The key and the sharing-user fields are read after AddSharedReport, so any values
            // that call assigns reach the email.
            parameters.Add("ShareReportKey", shareRequest.Key);
            parameters.Add("SharedByUserKey", shareRequest.SharedByUserKey);
            parameters.Add("SharedByUserName", shareRequest.SharedByUserName);

            var sender = new EmailSendRequest
            {
                Subject = $"LabWebPortal {Settings.ClientCode}",
                Template =
                    $"NotificationEmailToThirdParty.{Settings.ClientCode}.txt",
                ToEmail = recipient.Item1,
                ToFull = recipient.Item1,
                Parameters = parameters.ToObject<Dictionary<string, object>>()
            };

            await this.Extensions.SendEmail(sender);
        }

        /// <summary>
        /// Returns pairs of email address and recipient kind. Only the facility can be added, and
        /// only when the preference asks for it, the login page allows it and the order has a
        /// facility email.
        /// </summary>
        private List<Tuple<string, string>> GetRecipients(NotificationPreferenceInfo setting, VTTestOrderInfo testOrder)
        {
            var recipients = new List<Tuple<string, string>>();
            var allowedRecipients = LoginPageRepo.Get().AllowedRecipients ?? new Dictionary<TestOrderRecipient, string>();
            if (!allowedRecipients.Any())
                return recipients;

            if (setting.Recipients != null &&
                setting.Recipients.Contains(TestOrderRecipient.Facility) &&
                allowedRecipients.ContainsKey(TestOrderRecipient.Facility) &&
                !string.IsNullOrEmpty(testOrder.FacilityEmail))
                recipients.Add(new Tuple<string, string>(testOrder.FacilityEmail,
                    TestOrderRecipient.Facility.EnumToString()));

            return recipients;
        }

        /// <summary>
        /// For each item with a patient key, attaches up to five of that patient's latest orders
        /// with an outcome, as date and 1/0 points, oldest first.
        /// </summary>
        public void SetTrends(RepoCommandRequest request)
        {
            var matchedTestOrders = new Dictionary<string, IOrderedEnumerable<VTTestOrderInfo>>();
            foreach (var item in request.Data)
            {
                Type type = item.GetType();
                string patientKey = item.PatientKey;
                if (string.IsNullOrEmpty(patientKey))
                    continue;

                if (!matchedTestOrders.ContainsKey(patientKey))
                {
                    // The ordered query is cached per patient key but is lazy, so each use
                    // re-reads Records.Values at that moment.
                    var orders = Records.Values.Where(v => v.PatientKey == patientKey && v.Outcome != null)
                        .OrderByDescending(v => v.Stamp);
                    matchedTestOrders.Add(patientKey, orders);
                }

                // Trends is assigned only when the item's runtime type declares a property with
                // that name.
                if (type.GetProperties().Any(p => p.Name.Equals("Trends")))
                {
                    var listOrders = new List<object>();
                    var count = 0;
                    foreach (var t in matchedTestOrders[patientKey])
                    {
                        count++;
                        // Only the exact outcome "POSITIVE" counts as 1; any other outcome,
                        // including "positive", counts as 0.
                        var d = new { t.DateReceived, result = t.Outcome == "POSITIVE" ? 1 : 0 };
                        listOrders.Add(d);
                        if (count == 5)
                            break;
                    }
                    // The loop collects the newest orders first, and the reverse puts them oldest
                    // first: for outcomes newest-first POSITIVE, NEGATIVE, the result is [0, 1].
                    listOrders.Reverse();
                    item.Trends = listOrders;
                }


            }
        }

        /// <summary>
        /// Copies each item's patient drugs and diagnosis codes onto the item, as new lists, when
        /// the item's type has the matching property. Items without a patient key, or with an
        /// unknown patient, are left as they are.
        /// </summary>
        public void SetPatientDrugs(RepoCommandRequest request)
        {
            foreach (var item in request.Data)
            {
                Type type = item.GetType();
                string patientKey = item.PatientKey;
                if (!string.IsNullOrEmpty(patientKey))
                {
                    var patient = (PatientInfo)Entities.Get("Patient", patientKey);
                    if (patient == null)
                        continue;

                    if (type.GetProperties().Any(p => p.Name.Equals("Drugs")))
                    {
                        item.Drugs = new List<string>(patient.Drugs ?? new List<string>());
                    }

                    if (type.GetProperties().Any(p => p.Name.Equals("IcdCodes")))
                    {
                        item.IcdCodes = new List<string>(patient.DiagnosesCodes ?? new List<string>());
                    }
                }
            }
        }
        #region Data Cleanup Command

        /// <summary>
        /// Runs once from AfterStartup, after the indexes have been added.
        /// </summary>
        private void RunCommands()
        {
            UpdateData();
        }

        private string LogFileForUpdates { get; set; }

        private DateTime UpdateStamp = DateTime.MinValue;

        public static string AppPath
        {
            get
            {
                // CodeBase is a file URI, so the directory name comes back as, for example,
                // "file:\C:\app\bin", and removing the first six characters leaves "C:\app\bin".
                var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
                if (path.StartsWith(@"file:\"))
                    path = path.Substring(6);
                return path;
            }
        }

        private void UpdateData()
        {
            // The Completed marker makes the pass run only once per install folder and entity
            // name.
            var fileCompleted = Path.Combine(AppPath, $"{EntityName}UpdateData.Completed");
            if (File.Exists(fileCompleted))
                return;

            this.LogFileForUpdates = Path.Combine(AppPath, $"_{EntityName}UpdateData.Pending");
            // While the Pending log exists, the pass is skipped; a run that stops before the final
            // move leaves that file in place, and no later start runs the pass until it is
            // removed.
            if (File.Exists(LogFileForUpdates))
            {
                return;
            }

            // The Pending log is created by this first write, which is why LogFileForUpdates must
            // be set before WriteToLog is called.
            WriteToLog($"Started Update:::::: {DateTime.Now.ToString()}");

            var orders = GetAll();
            foreach (var order in orders)
            {
                // Every order goes through Update, so the add-or-update hooks such as the fill
                // steps and report checks run on it again.
                Update(order, false);
            }

            WriteToLog($"Completed: {DateTime.Now.ToString()}");
            if (File.Exists(fileCompleted))
            {
                // File.Move throws when the target exists, so any Completed file already there is
                // deleted first.
                File.Delete(fileCompleted);
            }

            File.Move(LogFileForUpdates, fileCompleted);
        }

        /// <summary>
        /// Each message is appended as one line in the form "timestamp - message", using local
        /// time.
        /// </summary>
        private void WriteToLog(string message)
        {
            var now = DateTime.Now;
            var line = $"{now} - {message}";
            File.AppendAllLines(LogFileForUpdates, new List<string> { line });
        }

        #endregion
    }
}
