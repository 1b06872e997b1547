/*
 * Saves animal orders and keeps denormalized copies of related data on each one. Before every save
 * it resets the order's errors and copies details from the creating user, facility, physician or
 * contact, lab location and form. For non-pending orders it stamps submission and status dates.
 * After a save, a non-pending order that has no accessioning report gets a PDF built through
 * ExtensionService and stored in ReportRepository; the order is then flagged and saved again. Two
 * further entry points send a per-order notification email and a daily summary email, gated by the
 * recipient's notification preference and user status.
 */
using Hangfire;
using ALDANIX.Business;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Notifications;
using ALDANIX.Business.Request;
using ALDANIX.Repository.quaroMex.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ALDANIX.Repository.quaroMex
{
    public class AnimalOrderRepository : Repository<AnimalOrderInfo>
    {

        /// <summary>
        /// Returns 990 as this repository's sync priority, compared with 200 and 999 in the other
        /// repositories here.
        /// </summary>
        protected override int PriorityOfSync { get { return 990; } }
        /// <summary>
        /// Each related repository and service is resolved from Services on every access. Members
        /// using GetService yield null when nothing is registered, while members using
        /// GetRequiredService throw instead.
        /// </summary>
        private FacilityRepository Facilities { get { return Services.GetService<FacilityRepository>(); } }
        private ContactRepository Contacts { get { return Services.GetRequiredService<ContactRepository>(); } }
        private PhysicianRepository Physicians { get { return Services.GetRequiredService<PhysicianRepository>(); } }
        private ExtensionService Extensions { get { return Services.GetService<ExtensionService>(); } }
        private ReportRepository Reports { get { return Services.GetRequiredService<ReportRepository>(); } }
        private FormRepository FormRepo { get { return Services.GetService<FormRepository>(); } }
        private LabLocationRepository LabLocations { get { return Services.GetRequiredService<LabLocationRepository>(); } }
        private NotificationPreferenceRepository NotificationPreferences { get { return Services.GetService<NotificationPreferenceRepository>(); } }

        protected override void AfterStartup()
        {
           
        }

        /// <summary>
        /// The helper always sets cancel to false, so this hook never blocks a save.
        /// </summary>
        protected override void BeforeAddOrUpdate(AnimalOrderInfo info, UserInfo user, out bool cancel)
        {
            Repo_BeforeAddOrUpdate(info, user, out cancel);
        }

        protected override void AfterAddOrUpdate(AnimalOrderInfo info, UserInfo user, out bool canJournalize)
        {
            // The helper's value is overwritten on the next line, so journalizing is always
            // allowed after an order save.
            Repo_AfterAddOrUpdate(info, user, out canJournalize);
            canJournalize = true;
        }

        #region OrderRepo triggers

        /// <summary>
        /// Order info generation
        /// </summary>
        private void Repo_BeforeAddOrUpdate(AnimalOrderInfo item, UserInfo user, out bool cancel)
        {
            // Errors are cleared on each save so that messages from an earlier pass do not stay on
            // the record.
            cancel = false;
            item.HasErrors = false;

            if(item.Errors == null)
            {
                item.Errors = new List<String>();
            }

            item.Errors.Clear();

            // Each lookup below runs only when its key is set. It copies the linked record's
            // current data onto the order, so these snapshot fields are refreshed on every save.
            // The creator details are copied only when the saving user is the creator.
            if (!String.IsNullOrEmpty(item.CreatedByKey))
            {
                FillOrderCreatedByInfo(item, user);
            }          

            if (!String.IsNullOrEmpty(item.FacilityKey))
            {
                FillOrderFacilityInfo(item);
            }               

            if (!String.IsNullOrEmpty(item.PhysicianKey))
            {
                FillOrderPhysicianInfo(item);
            }

            if (!String.IsNullOrEmpty(item.ContactKey))
            {
                FillOrderContactInfo(item);
            }

            if (!String.IsNullOrEmpty(item.LabLocationKey))
            {
                FillOrderLabLocationInfo(item);

            }

            // Submitting an order is a save with IsPending false. For example, an order saved with
            // Status Pending and no DateSubmitted leaves this step as Received, with DateSubmitted
            // set to the current UTC time.
            if (!item.IsPending)
            {
                if (item.DateSubmitted == null || item.DateSubmitted == DateTime.MinValue)
                {
                    item.DateSubmitted = DateTime.UtcNow;
                }

                if (item.Status == Business.Enums.TestOrderStatus.Pending)
                {
                    item.Status = TestOrderStatus.Received;
                }
            }

            // Fills FormName from FormKey only when the name is still empty, so a name already on
            // the order is kept.
            SetFormInfo(item);

            // Runs for pending orders too; a pending order keeps no DateSubmitted until it is
            // submitted.
            CorrectDates(item);

            // DateInProcess is set only on the first save that finds the order InProcess. Later
            // saves keep that first timestamp.
            if (item.Status == Business.Enums.TestOrderStatus.InProcess)
            {
                if (item.DateInProcess == null)
                {
                    item.DateInProcess = DateTime.UtcNow;
                }
            }
        }

        private void Repo_AfterAddOrUpdate(AnimalOrderInfo item, UserInfo user, out bool canJournalize)
        {
            // Pending orders and orders that already have a report skip report creation entirely.
            canJournalize = true;

            if (!item.HasAccessioningReport && !item.IsPending)
            {
                // The order key doubles as the file name prefix for the accessioning PDF.
                Business.Entity.ReportInfo report = SendToReporting(item, item.Key);
                if (report != null)
                {
                    // The flag is set before the re-save. If the re-save runs this hook again, the
                    // condition above is already false, so no second report is created. When
                    // SendToReporting returns null, the flag stays false and the next non-pending
                    // save tries again.
                    item.HasAccessioningReport = true;
                    this.AddOrUpdate(item, false);
                }
            }
        }
        #endregion

        #region Reporting
        /// <summary>
        /// The Hangfire Queue attribute places this method on the pdfqueue queue when it runs as a
        /// background job. The direct call from the after-save hook runs it inline instead.
        /// </summary>
        [Queue("pdfqueue")]       
        public Business.Entity.ReportInfo SendToReporting(AnimalOrderInfo reportableItem, string unique)
        {
            // Builds the accessioning report record. Its AttachedTo fields link it back to this
            // order by key and LimsKey.
            Business.Entity.ReportInfo result = new Business.Entity.ReportInfo();
            try
            {
                result.AttachedToEntity = EntityName;
                result.AttachedToKey = reportableItem.Key;
                result.AttachedToLimsKey = reportableItem.LimsKey;
                result.DateReceived = DateTime.UtcNow;
                result.FileType = "application/pdf";
                // For example, a unique value of K1 gives the name K1-Accessioning.pdf.
                result.Name = unique + "-Accessioning.pdf";
                result.Stamp = DateTime.UtcNow;
                result.TypeOfReport = "Accessioning";

                // The template defaults to the client code in upper case.
                ReportCreationRequest reportcreationrequest = new ReportCreationRequest
                {
                    DataObject = reportableItem.ExtendObjectProperties(),
                    Template = Settings.ClientCode.ToUpper()
                };

                // A ModelKey selects a model-specific template. For example, with ModelKey M1 and
                // client code ab, the template becomes M1.ab rather than AB. For client code 19 it
                // becomes just M1.
                if (!String.IsNullOrEmpty(reportableItem.ModelKey))
                {
                    reportcreationrequest.Template = reportableItem.ModelKey + "." + Settings.ClientCode;
                }
                if (Settings.ClientCode == "19")
                {
                    if (!String.IsNullOrEmpty(reportableItem.ModelKey))
                    {
                        reportcreationrequest.Template = reportableItem.ModelKey ?? "";
                    }
                }

                // The asynchronous PDF call is blocked on, so the caller's thread waits for the
                // PDF bytes.
                result.AttachmentFileBytes = Extensions.CreatePdf(reportcreationrequest, new CancellationToken()).GetAwaiter().GetResult();

                // Each attached file is stored as its own Attachment report. Its bytes are also
                // queued after the accessioning PDF, in dictionary order.
                if (reportableItem.AttachedFiles?.Any() == true)
                {
                    DownloadReportsRequest request = new DownloadReportsRequest();
                    request.DataObjects.Add(result.AttachmentFileBytes);

                    foreach (var attachment in reportableItem.AttachedFiles)
                    {
                        Business.Entity.ReportInfo report = new Business.Entity.ReportInfo();
                        report.AttachedToEntity = EntityName;
                        report.AttachedToKey = reportableItem.Key;
                        report.AttachmentFileBytes = attachment.Value;
                        report.Name = attachment.Key;
                        report.TypeOfReport = "Attachment";

                        request.DataObjects.Add(attachment.Value);

                        Reports.AddReport(report);
                    }

                    // The combined output of DownloadPdf replaces the accessioning PDF bytes on
                    // the report record.
                    result.AttachmentFileBytes = Extensions.DownloadPdf(request, new CancellationToken()).GetAwaiter().GetResult();
                    // The attachments are cleared from the order so they are not processed again.
                    // The cleared state persists when the caller re-saves the order.
                    reportableItem.AttachedFiles = new Dictionary<string, byte[]>();
                }

                // The stored report returned by AddReport replaces the local object and becomes
                // the return value.
                result = Reports.AddReport(result);
            }

            catch (Exception ex)
            {
                // Any failure is logged with the order key and turned into a null result, which
                // the after-save hook treats as "no report yet".
                Logger.LogError("ERROR: Accessioning Report was not generated.  Please contact support to re generate this report.\n Error: " + ex.Message + "\n Order: " + reportableItem.Key + "\n Stack:TestOrderRepository.SendToReporting:\n" + ex.StackTrace);
                return null;
            }
            return result;
        }
        #endregion


        /// <summary>
        /// Fills the submission date for non-pending orders, and stores the session user's local
        /// time and time zone the first time an order is saved within a session.
        /// </summary>
        private void CorrectDates(AnimalOrderInfo order)
        {
            if (!order.IsPending && (order.DateSubmitted == null || order.DateSubmitted == DateTime.MinValue))
            {
                order.DateSubmitted = DateTime.UtcNow;
            }
            
            // Without a session, or when UserLocalTime is already set, the local time fields are
            // left unchanged.
            if (SessionManager.CurrentSession != null)
            {
                if (string.IsNullOrEmpty(order.UserLocalTime))
                {
                    // The session value is wrapped in single quotes. For example, 10:30 is stored
                    // as '10:30'.
                    order.UserLocalTime = $"'{SessionManager.CurrentSession.UserLocalTime}'";
                    order.UserLocalTimezoneId = SessionManager.CurrentSession.UserLocalTimeZoneId;
                }
            }
        }

        /// <summary>
        /// Copies contact fields from the saving user only when that user is the order's creator. A
        /// null user, or a save by someone else, leaves the stored creator fields as they are.
        /// </summary>
        public void FillOrderCreatedByInfo(AnimalOrderInfo info, UserInfo? currentUser)
        {
            if (currentUser == null)
            {
                return;
            }

            if (info.CreatedByKey == currentUser?.Key)
            {
                info.CreatedByEmail = currentUser.EmailAddress;
                info.CreatedByName = currentUser.AddressingName;
                info.CreatedByTitle = currentUser.UserTitle;
                info.CreatedByPhoneMain = currentUser.PhoneMain;
            }
        }

        /// <summary>
        /// Every facility field on the order is overwritten. With a null facility, all of them
        /// become null.
        /// </summary>
        public void FillFacilityInfo(AnimalOrderInfo info, FacilityInfo? facility)
        {
            info.FacilityCity = facility?.City;
            info.FacilityContact = facility?.DefaultContact;
            info.FacilityContactLastName = facility?.DefaultContactLastName;
            info.FacilityContactFirstName = facility?.DefaultContactFirstName;
            info.FacilityCountry = facility?.Country;
            info.FacilityCounty = facility?.County;
            info.FacilityEmail = facility?.Email;
            info.FacilityPhoneFax = facility?.PhoneFax;
            info.FacilityLimsKey = facility?.LimsKey;
            info.FacilityLimsId = facility?.LimsId;
            info.FacilityHL7Id = facility?.HL7Id;
            info.FacilityName = facility?.Name;
            info.FacilityPhoneMain = facility?.PhoneMain;
            info.FacilityState = facility?.State;
            info.FacilityAddress = facility?.Address;
            info.FacilityAddressLine2 = facility?.Address2;
            info.FacilityLabType = facility?.LabType;
            info.FacilityLabTypeOther = facility?.LabTypeOther;
            info.FacilityLabTypeNumber = facility?.LabTypeNumber;
            info.FacilityType = facility?.FacilityType;
            info.FacilityTypeOther = facility?.FacilityTypeOther;
            info.FacilityCliaNumber = facility?.CliaNumber;
            info.FacilityZipCode = facility?.ZipCode;
            info.FacilityNpi = facility?.Npi;
            info.FacilityAgencyNumber = facility?.AgencyNumber;
            info.FacilityDepartment = facility?.Department;
        }

        /// <summary>
        /// The empty-key check lets this be called directly. An unknown facility key leaves the
        /// existing facility fields untouched.
        /// </summary>
        private void FillOrderFacilityInfo(AnimalOrderInfo info)
        {
            if (String.IsNullOrEmpty(info.FacilityKey))
            {
                return;
            }

            FacilityInfo? facility = Facilities.Find(info.FacilityKey);
            if(facility != null)
            {
                FillFacilityInfo(info, facility);
            }
        }

        private void FillOrderPhysicianInfo(AnimalOrderInfo info)
        {
            if (String.IsNullOrEmpty(info.PhysicianKey))
            {
                return;
            }

            // Keys starting with CNT are looked up as contacts and copied into the physician
            // fields. Any other key is looked up among physicians. A key that is not found changes
            // nothing.
            if (info.PhysicianKey.StartsWith("CNT"))
            {
                var resultContact = Contacts.Find(info.PhysicianKey);
                if(resultContact != null)
                {
                    info.FillContactPhysicianDetails(resultContact);
                }
            }
            else
            {
                var resultPhysician = Physicians.Find(info.PhysicianKey);
                if (resultPhysician != null)
                {
                    info.FillPhysicianInfo(resultPhysician);
                }
            }
        }

        private void FillOrderContactInfo(AnimalOrderInfo info)
        {
            if (String.IsNullOrEmpty(info.ContactKey))
            {
                return;
            }

            // Only keys starting with CNT are resolved. Any other contact key leaves the contact
            // fields unchanged.
            if (info.ContactKey.StartsWith("CNT"))
            {
                var result = Contacts.Find(info.ContactKey);
                if (result != null)
                {
                    info.FillContactDetails(result);
                }

            }
        }

        /// <summary>
        /// Copies lab location details only when the key resolves to a record. Otherwise the order
        /// keeps its previous values.
        /// </summary>
        private void FillOrderLabLocationInfo(AnimalOrderInfo info)
        {
            if (String.IsNullOrEmpty(info.LabLocationKey))
            {
                return;
            }

            LabLocatioInfo? labLocation = LabLocations.Find(info.LabLocationKey);
            if (labLocation != null)
            {
                info.FillLabLocationDetails(labLocation);
            }
        }

        private void SetFormInfo(AnimalOrderInfo info)
        {
            if (String.IsNullOrEmpty(info.FormName) && !String.IsNullOrEmpty(info.FormKey))
            {
                var result = FormRepo.Get(info.FormKey);
                if (result != null)
                {
                    info.FormName = result.Name;
                }
            }
        }

        #region UserNotifications

        /// <summary>
        /// Only Email notifications are handled. For any other type, the method returns without
        /// changing Status.
        /// </summary>
        public void SendNotification(Business.Notifications.NotificationInfo notification)
        {
            NotificationType ntf = notification.Type;

            switch (ntf)
            {
                case NotificationType.Email:
 
                    JObject formdata = new JObject(); // This can be used to conditionally display email body conditions
                    // Every early return below marks the notification UnSent without sending
                    // anything.
                    NotificationPreferenceInfo preferences = NotificationPreferences.Find(notification.NotificationPreferenceKey);
                    if (preferences == null)
                    {
                        notification.Status = NotificationStatus.UnSent;
                        return;
                    }

                    // When the preference names a user, that user must exist and be Approved. The
                    // user's fields then seed the template parameters, and the user's email
                    // becomes SendTo. Without a user key, SendTo keeps whatever value it already
                    // had.
                    if (!String.IsNullOrEmpty(preferences.UserKey))
                    {
                        UserInfo? user = Users.Find(preferences.UserKey);
                        if (user == null)
                        {
                            notification.Status = NotificationStatus.UnSent;
                            return;
                        }

                        if (user.Status != UserStatus.Approved)
                        {
                            notification.Status = NotificationStatus.UnSent;
                            return;
                        }

                        formdata = JObject.FromObject(user);
                        notification.SendTo = user.EmailAddress;
                    }

                    // Both an animalOrder entry and a reporting entry must be attached and must
                    // resolve. The order is exposed to the template as TestOrder and the report as
                    // Reporting.
                    if (!notification.AttachedToEntities.ContainsKey("animalOrder"))
                    {
                        notification.Status = NotificationStatus.UnSent;
                        return;
                    }

                    AnimalOrderInfo? relatedToOrder = this.Find(notification.AttachedToEntities["animalOrder"]);
                    if (relatedToOrder == null)
                    {
                        notification.Status = NotificationStatus.UnSent;
                        return;
                    }

                    formdata.Add("TestOrder", JObject.FromObject(relatedToOrder));

                    if (!notification.AttachedToEntities.ContainsKey("reporting"))
                    {
                        notification.Status = NotificationStatus.UnSent;
                        return;
                    }

                    Business.Entity.ReportInfo? relatedToReport = Reports.Find(notification.AttachedToEntities["reporting"]);
                    if (relatedToReport == null)
                    {
                        notification.Status = NotificationStatus.UnSent;
                        return;
                    }

                    formdata.Add("Reporting", JObject.FromObject(relatedToReport));

                    // A template given on the notification wins. Otherwise the template is
                    // NotificationEmailAnimal followed by the client code and .txt.
                    EmailSendRequest request = new EmailSendRequest
                    {
                        Template = notification.Template ?? ("NotificationEmailAnimal." + Settings.ClientCode + ".txt"),
                        ToEmail = notification.SendTo,
                        ToFull = notification.SendTo,
                        Parameters = formdata.ToObject<Dictionary<string, object>>(),
                    };

                    // The send is waited for, so a failed send throws to the caller, which marks the
                    // notification Failed.
                    notification.Status = NotificationStatus.Sent;

                    Extensions.SendEmail(request, new CancellationToken()).GetAwaiter().GetResult();
                    break;
            }
        }

        /// <summary>
        /// Sends a digest email using the same preference and user checks as SendNotification. No
        /// order or report needs to be attached.
        /// </summary>
        public void SendSummaryNotification(Business.Notifications.NotificationInfo notification)
        {
            NotificationType ntf = notification.Type;

            switch (ntf)
            {
                case NotificationType.Email:

                    JObject formdata = new JObject(); // This can be used to conditionally display email body conditions
                    NotificationPreferenceInfo preferences = NotificationPreferences.Find(notification.NotificationPreferenceKey);
                    if (preferences == null)
                    {
                        notification.Status = NotificationStatus.UnSent;
                        return;
                    }

                    if (!String.IsNullOrEmpty(preferences.UserKey))
                    {
                        UserInfo? user = Users.Find(preferences.UserKey);
                        if (user == null)
                        {
                            notification.Status = NotificationStatus.UnSent;
                            return;
                        }

                        if (user.Status != UserStatus.Approved)
                        {
                            notification.Status = NotificationStatus.UnSent;
                            return;
                        }

                        formdata = JObject.FromObject(user);
                        notification.SendTo = user.EmailAddress;
                    }

                    // Collects the keys of orders whose DateSubmitted falls within the 24 hours
                    // before now, in UTC.
                    IEnumerable<string> orders = Lookup(new List<FieldFilterInfo> 
                    { 
                        new FieldFilterInfo { FieldName = "DateSubmitted", Operator = (int)FilterOperator.GreaterThan, Values = new List<object> { DateTime.UtcNow.AddDays(-1) } }
                    }, null).Select(o => o.Key);

                    // Collects the order keys of Final reports received in the same 24-hour
                    // window. An order can appear once for each report.
                    IEnumerable<string> reports = Reports.Lookup(new List<FieldFilterInfo>
                    {
                        new FieldFilterInfo { FieldName = "DateReceived", Operator = (int)FilterOperator.GreaterThan, Values = new List<object> { DateTime.UtcNow.AddDays(-1) } },
                        new FieldFilterInfo { FieldName = "TypeOfReport", Operator = (int)FilterOperator.Equals, Values = new List<object> { "Final" } }
                    }, null).Select(r => r.AttachedToKey);

                    // Keys are joined with a comma and a space. For example, A1 and A2 become "A1,
                    // A2", and no matches give an empty string.
                    formdata.Add("Orders", String.Join(", ", orders));
                    formdata.Add("Reports", String.Join(", ", reports));

                    // The summary template is fixed and ignores notification.Template.
                    EmailSendRequest request = new EmailSendRequest
                    {
                        Template = "NotificationSummaryEmail." + Settings.ClientCode + ".txt",
                        ToEmail = notification.SendTo,
                        ToFull = notification.SendTo,
                        Parameters = formdata.ToObject<Dictionary<string, object>>(),
                    };

                    // Status is set to Sent before the send completes. If SendEmail throws, the
                    // exception leaves this method with Status already Sent.
                    notification.Status = NotificationStatus.Sent;

                    Extensions.SendEmail(request, new CancellationToken()).GetAwaiter().GetResult();
                    break;
            }
        }

        #endregion
    }
}
