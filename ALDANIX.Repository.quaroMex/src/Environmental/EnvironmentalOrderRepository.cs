/*
 * Stores environmental test orders and, around each save, fills in derived data and starts the
 * follow-up work. Before a save, the order is checked against the stored copy, stamped with submit
 * time and status, and given copied form, creator, facility, collection facility and contact
 * details. After a save, a submitted order without an accessioning report gets a PDF built and
 * stored, and the order is saved again with that flag set. Draft orders then get new-order emails
 * in a background task. Separate entry points send per-order and daily summary notification
 * emails. Each entry point resolves its user and checks the linked entities first, marking the
 * notification Failed when any of them is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Hangfire;
using ALDANIX.Business;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Entity.Environmental;
using ALDANIX.Business.Enums;
using ALDANIX.Business.EventArgs;
using ALDANIX.Business.Notifications;
using ALDANIX.Business.Request;
using ALDANIX.Repository.quaroMex.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALDANIX.Repository.quaroMex.Environmental
{
    /// <summary>
    /// Repository for environmental orders that uses the base repository's hooks for validation,
    /// enrichment, reporting and email. It also uses the base members Find, Lookup, Users,
    /// Settings, Logger and Services.
    /// </summary>
    public class EnvironmentalOrderRepository : Repository<EnvironmentalOrderInfo>
    {
        protected override int PriorityOfSync { get { return 990; } }
        /// <summary>
        /// Each service property asks the container again on every access. The GetService ones
        /// yield null when a service isn't registered, and the GetRequiredService ones throw
        /// instead.
        /// </summary>
        private FacilityRepository Facilities => Services.GetService<FacilityRepository>();
        private ExtensionService Extensions => Services.GetService<ExtensionService>();
        private ReportRepository Reports => Services.GetRequiredService<ReportRepository>();
        private ContactRepository Contacts => Services.GetRequiredService<ContactRepository>();
        private FormRepository FormRepo => Services.GetService<FormRepository>();
        private LoginPageRepository LoginPageRepo => Services.GetRequiredService<LoginPageRepository>();
        private NotificationPreferenceRepository NotificationPreferences => Services.GetService<NotificationPreferenceRepository>();

        protected override void AfterStartup()
        {
        }

        protected override void BeforeAddOrUpdate(EnvironmentalOrderInfo info, UserInfo user, out bool cancel)
        {
            // Setting cancel to true inside the helper would stop the save. The helper sets it to
            // false unless it throws.
            Repo_BeforeAddOrUpdate(info, user, out cancel);
        }

        protected override void AfterAddOrUpdate(EnvironmentalOrderInfo info, UserInfo user, out bool canJournalize)
        {
            // The helper already sets canJournalize to true, and the hook sets it again here, so
            // every save is journalized whatever the helper does.
            Repo_AfterAddOrUpdate(info, user, out canJournalize);
            canJournalize = true;
        }


        //-------------------------ENTITY REPO-------------------------------
        private void Repo_BeforeAddOrUpdate(EnvironmentalOrderInfo item, UserInfo user, out bool cancel)
        {
            // The duplication rule compares the incoming order with the stored one under the same
            // key. It only applies once the stored order has left Pending.
            var existing = Find(item.Key);
            // Once stored past Pending, an order can't be saved back as pending, and it can't lose
            // a submit date it already has. For example, stored Draft with a date, incoming
            // IsPending false and DateSubmitted null: this throws.
            if (existing != null && existing.Status != TestOrderStatus.Pending
                && (item.IsPending || (item.DateSubmitted == null && existing.DateSubmitted != null)))
            {
                throw new EntityDuplicationException();
            }

            cancel = false;

            // Errors are reset on every save, so any earlier error list is discarded and HasErrors
            // starts false.
            item.HasErrors = false;
            if (item.Errors == null) item.Errors = new List<string>();
            item.Errors.Clear();

            // The session's local time is copied only when a session exists and the order has none
            // yet. A later save keeps the first recorded value.
            if (SessionManager.CurrentSession != null && string.IsNullOrEmpty(item.UserLocalTime))
            {
                // The stored value is the session time wrapped in single quotes.
                item.UserLocalTime = "'" + SessionManager.CurrentSession.UserLocalTime + "'";
                item.UserLocalTimezoneId = SessionManager.CurrentSession.UserLocalTimeZoneId;
            }

            // Submission stamping: an order that is no longer pending gets a submit time if it
            // lacks a real one. A null date or DateTime.MinValue both count as missing.
            if (!item.IsPending)
            {
                if (!item.DateSubmitted.HasValue || item.DateSubmitted == DateTime.MinValue)
                    item.DateSubmitted = DateTime.UtcNow;
                // A submitted order can't stay Pending, so it moves to Draft. Other statuses are
                // left as they are.
                if (item.Status == TestOrderStatus.Pending)
                    item.Status = TestOrderStatus.Draft;
            }

            SetFormInfo(item);
            // Each fill step runs only when its key is set. An unknown key leaves the order's
            // existing copied fields untouched.
            if (!string.IsNullOrEmpty(item.CreatedByKey))
            {
                FillOrderCreatedByInfo(item, user);
            }

            if (!string.IsNullOrEmpty(item.FacilityKey))
            {
                FillOrderFacilityInfo(item);
            }

            if (!string.IsNullOrEmpty(item.CollectionFacilityKey))
            {
                FillOrderCollectionFacilityInfo(item);
            }

            if (!string.IsNullOrEmpty(item.ContactKey))
            {
                FillOrderContactInfo(item);
            }

            // A Completed order with no in-process date is given the current UTC time, so
            // DateInProcess is never empty on a completed order.
            if (item.Status == TestOrderStatus.Completed && !item.DateInProcess.HasValue)
            {
                item.DateInProcess = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Runs after the save. Pending orders, and orders already flagged with an accessioning
        /// report, skip all of this.
        /// </summary>
        private void Repo_AfterAddOrUpdate(EnvironmentalOrderInfo item, UserInfo user, out bool canJournalize)
        {
            canJournalize = true;

            if (!item.HasAccessioningReport && !item.IsPending)
            {
                // The order key is the unique part of the PDF name, giving
                // "<key>-Accessioning.pdf".
                var report = SendToReporting(item, item.Key);
                if (report != null)
                {
                    // The flag is set before the second save. If that save runs this hook again,
                    // the condition is false and no second report is built. If no report came
                    // back, the flag stays false and the next save tries again.
                    item.HasAccessioningReport = true;
                    AddOrUpdate(item, false);
                }

                // The email task is started without awaiting it, so the save doesn't wait for
                // mail. It starts whether or not a report was built, so report may be null here.
                if (item.Status == TestOrderStatus.Draft)
                    Task.Run(() => SendEmail(item, report));
            }

        }

        /// <summary>
        /// Hangfire puts jobs enqueued for this method on the "pdfqueue" queue. A direct call, as
        /// in the after-save hook, runs it inline.
        /// </summary>
        [Queue("pdfqueue")]
        public ReportInfo SendToReporting(EnvironmentalOrderInfo reportableItem, string unique)
        {
            // The report is tied to this repository's entity name and to the order's key and LIMS
            // key, and both time stamps are set to now.
            var report = new ReportInfo();
            try
            {
                report.AttachedToEntity = EntityName;
                report.AttachedToKey = reportableItem.Key;
                report.AttachedToLimsKey = reportableItem.LimsKey;
                report.DateReceived = DateTime.UtcNow;
                report.FileType = "application/pdf";
                report.Name = unique + "-Accessioning.pdf";
                report.Stamp = DateTime.UtcNow;
                report.TypeOfReport = "Accessioning";
                // Templates get a copy of the order with contact names resolved, flattened by
                // ExtendObjectProperties.
                EnvironmentalOrderInfoExt extOrder = FillContactsInfo(reportableItem);
                // Template choice starts with the upper-cased client code. With ClientCode "ab"
                // and no ModelKey, the template is "AB".
                ReportCreationRequest request = new ReportCreationRequest
                {
                    DataObject = extOrder.ExtendObjectProperties(),
                    Template = Settings.ClientCode.ToUpper()
                };

                if (!string.IsNullOrEmpty(extOrder.ModelKey))
                {
                    // When there is a ModelKey, the template becomes "<ModelKey>.<client code>"
                    // with the client code not upper-cased. With ModelKey "M1" and ClientCode "ab"
                    // it gives "M1.ab".
                    request.Template = extOrder.ModelKey + '.' + Settings.ClientCode;
                }

                // For client code "19" the model key alone is used as the template name, replacing
                // the dotted form.
                if (Settings.ClientCode == "19" && !string.IsNullOrEmpty(extOrder.ModelKey))
                {
                    request.Template = extOrder.ModelKey ?? "";
                }

                // The PDF service is called synchronously. A failure here lands in the catch
                // below, and no report is stored.
                report.AttachmentFileBytes = Extensions.CreatePdf(request).GetAwaiter().GetResult();

                // With attachments, the stored accessioning PDF becomes one merged document. The
                // generated PDF comes first, followed by each attached file in dictionary order.
                if (reportableItem.AttachedFiles?.Any() == true)
                {
                    DownloadReportsRequest downloadReq = new DownloadReportsRequest();
                    downloadReq.DataObjects.Add(report.AttachmentFileBytes);

                    foreach (var file in reportableItem.AttachedFiles)
                    {
                        // Each attachment is also stored as its own "Attachment" report on the
                        // same order.
                        ReportInfo reportFile = new ReportInfo();
                        reportFile.AttachedToEntity = EntityName;
                        reportFile.AttachedToKey = reportableItem.Key;
                        reportFile.AttachmentFileBytes = file.Value;
                        reportFile.Name = file.Key;
                        reportFile.TypeOfReport = "Attachment";
                        downloadReq.DataObjects.Add(file.Value);
                        Reports.AddReport(reportFile);
                    }

                    report.AttachmentFileBytes = Extensions.DownloadPdf(downloadReq).GetAwaiter().GetResult();
                    // The attachments are emptied once they have been stored and merged, so the
                    // order no longer carries their bytes.
                    reportableItem.AttachedFiles = new Dictionary<string, byte[]>();
                }

                // Only the merged, or plain, accessioning report is returned. The caller treats a
                // non-null result as success.
                return Reports.AddReport(report);
            }
            catch (Exception e)
            {
                // Any failure is logged with the order key and stack trace and turned into a null
                // result. No exception reaches the save that called this.
                Logger.LogError("ERROR: Accessioning Report was not generated.  Please contact support to re generate this report.\n Error: " + e.Message
                    + "\n Order: " + reportableItem.Key + "\n Stack:TestOrderRepository.SendToReporting:\n" + e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Builds an EnvironmentalOrderInfoExt copy of the order, adding display names for its
        /// contact keys. The order passed in isn't changed.
        /// </summary>
        public EnvironmentalOrderInfoExt FillContactsInfo(EnvironmentalOrderInfo order)
        {
            // The JSON round trip copies every serialized property into the derived type, giving a
            // separate object that later changes don't reach.
            var tempOrder = JsonConvert.DeserializeObject<EnvironmentalOrderInfoExt>(JObject.FromObject(order).ToString());

            // Without contacts, ContactNames stays as the JSON copy left it. With contacts, keys
            // that don't resolve are skipped, so the names list can be shorter than Contacts.
            if (tempOrder.Contacts != null && tempOrder.Contacts.Any())
            {
                tempOrder.ContactNames = new List<string>();
                foreach (var contact in tempOrder.Contacts)
                {
                    var contactInfo = Contacts.Find(contact);
                    if (contactInfo != null)
                        tempOrder.ContactNames.Add(contactInfo.FullName);
                }
            }

            return tempOrder;
        }

        /// <summary>
        /// Creator details are copied only when the order's creator is the user doing the save.
        /// With a null user, or an order created by someone else, the stored creator fields are
        /// kept.
        /// </summary>
        public void FillOrderCreatedByInfo(EnvironmentalOrderInfo environmentalOrderInfo, UserInfo currentUser)
        {
            if (currentUser == null) return;
            if (environmentalOrderInfo.CreatedByKey == currentUser?.Key)
            {
                environmentalOrderInfo.CreatedByEmail = currentUser.EmailAddress;
                environmentalOrderInfo.CreatedByName = currentUser.AddressingName;
                environmentalOrderInfo.CreatedByTitle = currentUser.UserTitle;
                environmentalOrderInfo.CreatedByPhoneMain = currentUser.PhoneMain;
            }
        }

        /// <summary>
        /// Copies the facility's fields onto the order's Facility* fields. A null facility sets
        /// every one of them to null, clearing earlier values.
        /// </summary>
        public void FillFacilityInfo(EnvironmentalOrderInfo environmentalOrderInfo, FacilityInfo facility)
        {
            environmentalOrderInfo.FacilityCity = facility?.City;
            environmentalOrderInfo.FacilityContact = facility?.DefaultContact;
            environmentalOrderInfo.FacilityContactLastName = facility?.DefaultContactLastName;
            environmentalOrderInfo.FacilityContactFirstName = facility?.DefaultContactFirstName;
            environmentalOrderInfo.FacilityCountry = facility?.Country;
            environmentalOrderInfo.FacilityCounty = facility?.County;
            environmentalOrderInfo.FacilityEmail = facility?.Email;
            environmentalOrderInfo.FacilityPhoneFax = facility?.PhoneFax;
            environmentalOrderInfo.FacilityLimsKey = facility?.LimsKey;
            environmentalOrderInfo.FacilityLimsId = facility?.LimsId;
            environmentalOrderInfo.FacilityHL7Id = facility?.HL7Id;
            environmentalOrderInfo.FacilityName = facility?.Name;
            environmentalOrderInfo.FacilityPhoneMain = facility?.PhoneMain;
            environmentalOrderInfo.FacilityState = facility?.State;
            environmentalOrderInfo.FacilityAddress = facility?.Address;
            environmentalOrderInfo.FacilityAddressLine2 = facility?.Address2;
            environmentalOrderInfo.FacilityLabType = facility?.LabType;
            environmentalOrderInfo.FacilityLabTypeOther = facility?.LabTypeOther;
            environmentalOrderInfo.FacilityLabTypeNumber = facility?.LabTypeNumber;
            environmentalOrderInfo.FacilityType = facility?.FacilityType;
            environmentalOrderInfo.FacilityTypeOther = facility?.FacilityTypeOther;
            environmentalOrderInfo.FacilityCliaNumber = facility?.CliaNumber;
            environmentalOrderInfo.FacilityZipCode = facility?.ZipCode;
            environmentalOrderInfo.FacilityNpi = facility?.Npi;
            environmentalOrderInfo.FacilityAgencyNumber = facility?.AgencyNumber;
            environmentalOrderInfo.FacilityDepartment = facility?.Department;
        }

        /// <summary>
        /// Does the same as FillFacilityInfo for the collection facility fields, also copying
        /// NpiRaw and NpiFull. A null facility clears them all.
        /// </summary>
        public void FillCollectionFacilityInfo(EnvironmentalOrderInfo environmentalOrderInfo, FacilityInfo facility)
        {
            environmentalOrderInfo.CollectionFacilityCity = facility?.City;
            environmentalOrderInfo.CollectionFacilityContact = facility?.DefaultContact;
            environmentalOrderInfo.CollectionFacilityContactLastName = facility?.DefaultContactLastName;
            environmentalOrderInfo.CollectionFacilityContactFirstName = facility?.DefaultContactFirstName;
            environmentalOrderInfo.CollectionFacilityCountry = facility?.Country;
            environmentalOrderInfo.CollectionFacilityCounty = facility?.County;
            environmentalOrderInfo.CollectionFacilityEmail = facility?.Email;
            environmentalOrderInfo.CollectionFacilityPhoneFax = facility?.PhoneFax;
            environmentalOrderInfo.CollectionFacilityLimsKey = facility?.LimsKey;
            environmentalOrderInfo.CollectionFacilityLimsId = facility?.LimsId;
            environmentalOrderInfo.CollectionFacilityName = facility?.Name;
            environmentalOrderInfo.CollectionFacilityPhoneMain = facility?.PhoneMain;
            environmentalOrderInfo.CollectionFacilityState = facility?.State;
            environmentalOrderInfo.CollectionFacilityAddress = facility?.Address;
            environmentalOrderInfo.CollectionFacilityAddressLine2 = facility?.Address2;
            environmentalOrderInfo.CollectionFacilityLabType = facility?.LabType;
            environmentalOrderInfo.CollectionFacilityLabTypeOther = facility?.LabTypeOther;
            environmentalOrderInfo.CollectionFacilityLabTypeNumber = facility?.LabTypeNumber;
            environmentalOrderInfo.CollectionFacilityType = facility?.FacilityType;
            environmentalOrderInfo.CollectionFacilityTypeOther = facility?.FacilityTypeOther;
            environmentalOrderInfo.CollectionFacilityCliaNumber = facility?.CliaNumber;
            environmentalOrderInfo.CollectionFacilityZipCode = facility?.ZipCode;
            environmentalOrderInfo.CollectionFacilityNpi = facility?.Npi;
            environmentalOrderInfo.CollectionFacilityNpiRaw = facility?.NpiRaw;
            environmentalOrderInfo.CollectionFacilityNpiFull = facility?.NpiFull;
            environmentalOrderInfo.CollectionFacilityAgencyNumber = facility?.AgencyNumber;
            environmentalOrderInfo.CollectionFacilityDepartment = facility?.Department;
        }

        /// <summary>
        /// Looks up the facility by FacilityKey and copies it only if found, so a missing facility
        /// never clears fields.
        /// </summary>
        private void FillOrderFacilityInfo(EnvironmentalOrderInfo environmentalOrderInfo)
        {
            if (string.IsNullOrEmpty(environmentalOrderInfo.FacilityKey)) return;
            var facility = Facilities.Find(environmentalOrderInfo.FacilityKey);
            if (facility != null)
            {
                FillFacilityInfo(environmentalOrderInfo, facility);
            }
        }

        /// <summary>
        /// Looks up the collection facility, and a missing one leaves the collection fields as they
        /// were.
        /// </summary>
        private void FillOrderCollectionFacilityInfo(EnvironmentalOrderInfo environmentalOrderInfo)
        {
            if (string.IsNullOrEmpty(environmentalOrderInfo.CollectionFacilityKey)) return;
            var facility = Facilities.Find(environmentalOrderInfo.CollectionFacilityKey);
            if (facility != null)
            {
                FillCollectionFacilityInfo(environmentalOrderInfo, facility);
            }
        }

        /// <summary>
        /// Copies contact details only when ContactKey resolves to a stored contact.
        /// </summary>
        private void FillOrderContactInfo(EnvironmentalOrderInfo environmentalOrderInfo)
        {
            if (string.IsNullOrEmpty(environmentalOrderInfo.ContactKey)) return;
            var contact = Contacts.Find(environmentalOrderInfo.ContactKey);
            if (contact != null)
            {
                environmentalOrderInfo.FillContactDetails(contact);
            }
        }

        /// <summary>
        /// The form name is looked up only when missing. A name already on the order is never
        /// refreshed from the form.
        /// </summary>
        private void SetFormInfo(EnvironmentalOrderInfo info)
        {
            if (string.IsNullOrEmpty(info.FormName) && !string.IsNullOrEmpty(info.FormKey))
            {
                var form = FormRepo.Get(info.FormKey);
                if (form != null)
                    info.FormName = form.Name;
            }
        }

        /// <summary>
        /// Sends new-order emails from the login page settings, and only for orders with a
        /// ModelKey. Emails go one at a time, in order, with each send awaited before the next.
        /// </summary>
        public async Task SendEmail(EnvironmentalOrderInfo reportableItem, ReportInfo report)
        {
            if (string.IsNullOrEmpty(reportableItem.ModelKey)) return;
            LoginPageInfo loginPageInfo = LoginPageRepo.Get();
            // First source: a single address mapped directly from the order's ModelKey.
            if (loginPageInfo.NewOrderEmails != null && loginPageInfo.NewOrderEmails.Any() &&
                loginPageInfo.NewOrderEmails.ContainsKey(reportableItem.ModelKey))
            {
                string newOrderEmailAddress = loginPageInfo.NewOrderEmails[reportableItem.ModelKey];
                await SendNewOrderEmail(reportableItem, report, newOrderEmailAddress);
            }

            // Second source: per-test settings for this ModelKey. A setting matches when any test
            // on the order equals its Test value, ignoring case.
            if (loginPageInfo.NewOrderTestsEmails != null && loginPageInfo.NewOrderTestsEmails.Any())
            {
                var testsNewOrderEmails = loginPageInfo.NewOrderTestsEmails.Where(o => o.ModelKey.Equals(reportableItem.ModelKey));
                if (testsNewOrderEmails.Any())
                {
                    var possibleNewOrderEmails = testsNewOrderEmails.Where(setting =>
                            reportableItem.Tests.Any(test => string.Equals(test, setting.Test, StringComparison.InvariantCultureIgnoreCase)))
                        .ToList();

                    // Duplicate addresses are removed with an exact, case-sensitive match. With
                    // settings (M1, "Lead", A), (M1, "Copper", A), (M1, "Zinc", B) and tests
                    // ["lead", "copper"], only A gets mail. The removal doesn't cover the address
                    // from the first source.
                    var newOrderEmails = new List<string>();

                    foreach (var possibleEmail in possibleNewOrderEmails)
                    {
                        if (!newOrderEmails.Contains(possibleEmail.Email))
                            newOrderEmails.Add(possibleEmail.Email);
                    }

                    foreach (string testsNewOrderEmail in newOrderEmails)
                    {
                        await SendNewOrderEmail(reportableItem, report, testsNewOrderEmail);
                    }
                }
            }
        }

        /// <summary>
        /// Sends one new-order email. Empty addresses are skipped, and the template parameters are
        /// the flattened order with contact names.
        /// </summary>
        private async Task SendNewOrderEmail(EnvironmentalOrderInfo reportableItem, ReportInfo report, string newOrderEmailAddress)
        {
            if (!string.IsNullOrEmpty(newOrderEmailAddress))
            {
                // Contact names are resolved again for each recipient, so each email reflects the
                // current contact records.
                var jObject = JObject.FromObject(FillContactsInfo(reportableItem).ExtendObjectProperties());
                var emailInfo = new EmailSendRequest
                {
                    Subject = "LabWebPortal " + Settings.ClientCode,
                    Template = "NewEnvironmentalOrderEmail." + Settings.ClientCode + ".txt",
                    ToEmail = newOrderEmailAddress,
                    ToFull = newOrderEmailAddress,
                    Parameters = jObject.ToObject<Dictionary<string, object>>(),
                };
                await Extensions.SendEmail(emailInfo);
            }
        }

        /// <summary>
        /// Sends the per-order notification email. Non-email types return with the status
        /// unchanged, and each failed check marks the notification Failed and returns before
        /// sending.
        /// </summary>
        public void SendNotification(NotificationInfo notification)
        {
            switch (notification.Type)
            {
                case NotificationType.Email:
                {
                    // The model starts empty. Without a user on the preference, the email goes to
                    // the SendTo already on the notification, and the model holds only the order
                    // and report.
                    JObject model = new JObject();
                    var preference = NotificationPreferences.Find(notification.NotificationPreferenceKey);

                    if (preference == null)
                    {
                        notification.Status = NotificationStatus.Failed;
                        return;
                    }

                    if (!string.IsNullOrEmpty(preference.UserKey))
                    {
                        // A linked user must exist and be Approved. Their properties become the
                        // base of the template model, and their address replaces SendTo.
                        var user = Users.Find(preference.UserKey);
                        if (user == null)
                        {
                            notification.Status = NotificationStatus.Failed;
                            return;
                        }

                        if (user.Status != UserStatus.Approved)
                        {
                            notification.Status = NotificationStatus.Failed;
                            return;
                        }

                        model = JObject.FromObject(user);
                        notification.SendTo = user.EmailAddress;
                    }

                    // The notification must name both an order, under "environmentalOrder", and a
                    // report, under "reporting". Both must still exist.
                    if (!notification.AttachedToEntities.ContainsKey("environmentalOrder"))
                    {
                        notification.Status = NotificationStatus.Failed;
                        return;
                    }

                    var order = Find(notification.AttachedToEntities["environmentalOrder"]);
                    if (order == null)
                    {
                        notification.Status = NotificationStatus.Failed;
                        return;
                    }

                    // The order is added under "TestOrder" and the report under "Reporting", next
                    // to the user's own properties.
                    model.Add("TestOrder", JObject.FromObject(order));

                    if (!notification.AttachedToEntities.ContainsKey("reporting"))
                    {
                        notification.Status = NotificationStatus.Failed;
                        return;
                    }

                    var report = Reports.Find(notification.AttachedToEntities["reporting"]);
                    if (report == null)
                    {
                        notification.Status = NotificationStatus.Failed;
                        return;
                    }

                    model.Add("Reporting", JObject.FromObject(report));

                    // A template set on the notification wins over the default environmental one
                    // for the client code.
                    var req = new EmailSendRequest
                    {
                        Template = notification.Template ?? "NotificationEmailEnvironmental." + Settings.ClientCode + ".txt",
                        ToEmail = notification.SendTo,
                        ToFull = notification.SendTo,
                        Parameters = model.ToObject<Dictionary<string, object>>()
                    };

                    // Status is set to Complete before sending, and the send is waited for, so a
                    // failed send throws to the caller, which marks the notification Failed.
                    notification.Status = NotificationStatus.Complete;
                    Extensions.SendEmail(req).GetAwaiter().GetResult();
                    break;
                }
                default: return;
            }
        }

        /// <summary>
        /// Sends a daily summary email listing recent order keys and the orders that got final
        /// reports. User checks and failure handling match SendNotification.
        /// </summary>
        public void SendSummaryNotification(NotificationInfo notification)
        {
            switch (notification.Type)
            {
                case NotificationType.Email:
                {
                    JObject model = new JObject();
                    var preference = NotificationPreferences.Find(notification.NotificationPreferenceKey);

                    if (preference == null)
                    {
                        notification.Status = NotificationStatus.Failed;
                        return;
                    }

                    if (!string.IsNullOrEmpty(preference.UserKey))
                    {
                        var user = Users.Find(preference.UserKey);
                        if (user == null)
                        {
                            notification.Status = NotificationStatus.Failed;
                            return;
                        }

                        if (user.Status != UserStatus.Approved)
                        {
                            notification.Status = NotificationStatus.Failed;
                            return;
                        }

                        model = JObject.FromObject(user);
                        notification.SendTo = user.EmailAddress;
                    }

                    // The order lookup has only this time filter, so every recipient of a summary
                    // gets the same list.
                    var searchFilters = new List<FieldFilterInfo>
                    {
                        new FieldFilterInfo
                        {
                            // Orders submitted in the last 24 hours from now, not since midnight.
                            FieldName = nameof(EnvironmentalOrderInfo.DateSubmitted),
                            Operator = (int)FilterOperator.GreaterThan,
                            Values = new List<object>
                            {
                                DateTime.UtcNow.AddDays(-1),
                            }
                        }
                    };

                    // Only the keys are kept, and the keys are joined into the model below.
                    var orders = Lookup(searchFilters).Select(o => o.Key);

                    // Reports must have arrived in the last 24 hours and be of type "Final". Their
                    // AttachedToKey values name the orders those reports belong to.
                    var reportsFilters = new List<FieldFilterInfo>
                    {
                        new FieldFilterInfo
                        {
                            FieldName = nameof(ReportInfo.DateReceived),
                            Operator = (int)FilterOperator.GreaterThan,
                            Values = new List<object>
                            {
                                DateTime.UtcNow.AddDays(-1),
                            }
                        },
                        new FieldFilterInfo
                        {
                            FieldName = nameof(ReportInfo.TypeOfReport),
                            Operator = (int)FilterOperator.Equals,
                            Values = new List<object>
                            {
                                "Final",
                            }
                        }
                    };

                    var reports = Reports.Lookup(reportsFilters).Select(r => r.AttachedToKey);

                    // Both lists become comma-separated strings. With nothing found, the value is
                    // an empty string, and the email is still sent.
                    model.Add("Orders", string.Join(", ", orders));
                    model.Add("Reports", string.Join(", ", reports));

                    var req = new EmailSendRequest
                    {
                        Template = "NotificationSummaryEmail." + Settings.ClientCode + ".txt",
                        ToEmail = notification.SendTo,
                        ToFull = notification.SendTo,
                        Parameters = model.ToObject<Dictionary<string, object>>()
                    };

                    // As in SendNotification, the status is set to Complete before the blocking
                    // send, so any send error reaches the caller.
                    notification.Status = NotificationStatus.Complete;
                    Extensions.SendEmail(req).GetAwaiter().GetResult();
                    break;
                }
                default: return;
            }
        }
    }

    /// <summary>
    /// Order copy that adds resolved contact display names. FillContactsInfo builds it for report
    /// and email templates, and it isn't saved.
    /// </summary>
    public class EnvironmentalOrderInfoExt : EnvironmentalOrderInfo
    {
        public List<string> ContactNames { get; set; }
    }
}
