/*
 * Manages supply orders through the repository's save hooks. Before a save it rejects invalid
 * moves against the stored copy and stamps the submission time for non-pending orders. It then
 * fills form, creator and facility details, rebuilds the item list from the form definition, flags
 * the order for EPI review and applies any chosen review status. Finally it fires status-change
 * emails on background tasks. After a non-pending save it builds an accessioning PDF once, records
 * that fact by saving again, and emails the new order. Services are resolved from the container on
 * each access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Entity.Environmental;
using ALDANIX.Business.EventArgs;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Request;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using ALDANIX.Business.SupportClasses;
using ALDANIX.Repository.quaroMex.Extensions;
using System.Threading.Tasks;
using Hangfire;
using System.Threading;
#pragma warning disable 169

namespace ALDANIX.Repository.quaroMex.Environmental
{
    public class SupplyOrderRepository : Repository<SupplyOrderInfo>
    {
        protected override int PriorityOfSync => 200;

        /// <summary>
        /// Each property resolves its service on every access rather than caching it. GetService
        /// yields null when a service is not registered, while GetRequiredService throws.
        /// </summary>
        private ExtensionService Extensions => Services.GetService<ExtensionService>();
        private RolesRepository Roles => Services.GetRequiredService<RolesRepository>();
        private FacilityRepository Facilities => Services.GetService<FacilityRepository>();
        private LoginPageRepository LoginPageRepo => Services.GetService<LoginPageRepository>();
        private FormRepository FormRepo => Services.GetService<FormRepository>();
        private ReportRepository Reports => Services.GetRequiredService<ReportRepository>();
        private EpiProgramRepository EpiPrograms => Services.GetService<EpiProgramRepository>();
        private EpiStatusRepository EpiStatuses => Services.GetService<EpiStatusRepository>();

        protected override void BeforeAddOrUpdate(SupplyOrderInfo info, UserInfo user, out bool cancel)
        {
            Repo_BeforeAddOrUpdate(info, user, out cancel);
        }

        protected override void AfterAddOrUpdate(SupplyOrderInfo info, UserInfo user, out bool canJournalize)
        {
            Repo_AfterAddOrUpdate(info, user, out canJournalize);
        }

        protected override void AfterStartup()
        {
            AddIndex("FacilityKey", unique: false);
            AddIndex("CreationDate", unique: false);
            AddIndex("Stamp", unique: false);
            AddIndex("DateSubmitted", unique: false);
            AddIndex("StatusString", unique: false);
        }

        private void Repo_BeforeAddOrUpdate(SupplyOrderInfo item, UserInfo user, out bool cancel)
        {
            //check if already exists / submitted
            var dbOrder = Find(item.Key);
            // Once the stored order has left Pending, a save may not make it pending again or
            // clear a submission date already recorded. Either attempt throws before any field is
            // touched. Example: stored Draft with DateSubmitted set, incoming DateSubmitted null,
            // throws.
            if (dbOrder != null && dbOrder.Status != TestOrderStatus.Pending)
            {
                if (item.IsPending)
                {
                    throw new EntityDuplicationException();
                }
                if (item.DateSubmitted == null && dbOrder.DateSubmitted != null)
                {
                    throw new EntityDuplicationException();
                }
            }

            // Errors are reset on every save so each pass starts without stale messages. A null
            // list is replaced first so that Clear cannot fail.
            cancel = false;
            item.HasErrors = false;
            if (item.Errors == null) item.Errors = new List<string>();
            item.Errors.Clear();

            // Local time is captured only when a session exists and none is set yet, so a later
            // save keeps the first value. The time is wrapped in single quotes.
            if (SessionManager.CurrentSession != null && string.IsNullOrEmpty(item.UserLocalTime))
            {
                item.UserLocalTime = "'" + SessionManager.CurrentSession.UserLocalTime + "'";
                item.UserLocalTimezoneId = SessionManager.CurrentSession.UserLocalTimeZoneId;
            }

            // A non-pending save counts as a submission. DateSubmitted gets UTC now when it is
            // null or MinValue, and a Pending status becomes Draft. Example: a new non-pending
            // order with Status Pending and no date becomes Draft, submitted now.
            if (!item.IsPending)
            {
                if ((item.DateSubmitted == null || item.DateSubmitted == DateTime.MinValue))
                {
                    item.DateSubmitted = DateTime.UtcNow;
                }
                if (item.Status == TestOrderStatus.Pending)
                {
                    item.Status = TestOrderStatus.Draft;
                }
            }

            // Order matters here. CheckForEPIReview may set ReadyForReview, and SetReviewStatus
            // can then resolve it in the same save through ReviewKey. The emails below see the
            // final status.
            SetFormInfo(item);

            // Creator details are copied only when the saving user is the creator; see
            // FillOrderCreatedByInfo.
            if (!string.IsNullOrEmpty(item.CreatedByKey))
            {
                FillOrderCreatedByInfo(item, user);
            }
            if (!string.IsNullOrEmpty(item.FacilityKey))
            {
                FillOrderFacilityInfo(item);
            }

            // Items are rebuilt from scratch on every save from the current form and model.
            SetOrderItems(item);
            CheckForEPIReview(item);
            SetReviewStatus(item);

            //notify submitter if the status has been changed
            var originalItem = Find(item.Key);
            // The stored copy is read again, and its status is compared with the status just
            // computed. Pending to ReadyForReview requests review. ReadyForReview or Rejected to
            // Draft announces approval. A brand-new order only triggers the review request, and
            // only when it is already ReadyForReview.
            if (originalItem != null)
            {
                if (originalItem.Status == TestOrderStatus.Pending && item.Status == TestOrderStatus.ReadyForReview)
                {
                    // Emails run through Task.Run and are not awaited, so the save does not wait
                    // for them.
                    Task.Run(() => SendTestOrderPendingReviewEmail(item, user));
                }
                if (item.Status == TestOrderStatus.Draft && ((originalItem.Status == TestOrderStatus.ReadyForReview || originalItem.Status == TestOrderStatus.Rejected)))
                {
                    Task.Run(() => SendTestOrderApprovedEmail(item, user));
                }
            }
            else
            {
                if (item.Status == TestOrderStatus.ReadyForReview)
                {
                    Task.Run(() => SendTestOrderPendingReviewEmail(item, user));
                }
            }
        }

        private void Repo_AfterAddOrUpdate(SupplyOrderInfo item, UserInfo user, out bool canJournalize)
        {
            canJournalize = true;

            // Pending saves return before the report step and turn journalizing off.
            if (item.IsPending)
            {
                //this will be required on second save.
                canJournalize = false;
                return;
            }

            // HasAccessioningReport keeps the PDF from being built twice. On success the flag is
            // set and the order saved again so the flag persists. When generation fails the flag
            // stays false, so the next non-pending save tries again.
            if (!item.HasAccessioningReport)
            {
                var report = SendToReporting(item, item.Key);
                if (report != null)
                {
                    item.HasAccessioningReport = true;
                    AddOrUpdate(item, false);
                }

                // The email task starts after the report attempt, whether or not a report was
                // returned.
                Task.Run(() => SendEmail(item, report));
            }
        }

        /// <summary>
        /// The Hangfire queue name applies only when this runs as a background job. Called
        /// directly, as it is here, it runs synchronously.
        /// </summary>
        [Queue("pdfqueue")]
        public ReportInfo SendToReporting(SupplyOrderInfo reportableItem, string unique)
        {
            // The report is tied to this repository's entity and the order keys, and named unique
            // plus "-Accessioning.pdf". Example: unique ABC gives ABC-Accessioning.pdf.
            var report = new ReportInfo();
            try
            {
                report.AttachedToEntity = EntityName;
                report.AttachedToKey = reportableItem.Key;
                report.AttachedToLimsKey = reportableItem.LimsKey;
                report.DateReceived = DateTime.UtcNow;
                report.FileType = "application/pdf";
                report.Name = unique +  "-Accessioning.pdf";
                report.Stamp = DateTime.UtcNow;
                report.TypeOfReport = "Accessioning";
                var request = new ReportCreationRequest();
                request.DataObject = reportableItem.ExtendObjectProperties();
                // Template choice: the upper-cased client code by default. With a ModelKey it is
                // ModelKey.ClientCode, not upper-cased. For client code "19" it is the ModelKey
                // alone. Example: ModelKey M1 with client ab gives "M1.ab"; with client 19 it
                // gives "M1".
                request.Template = Settings.ClientCode.ToUpper();
                if (!string.IsNullOrEmpty(reportableItem.ModelKey))
                {
                    request.Template = reportableItem.ModelKey + "." + Settings.ClientCode;
                }
                if (Settings.ClientCode == "19" && !string.IsNullOrEmpty(reportableItem.ModelKey))
                {
                    request.Template = reportableItem.ModelKey ?? "";
                }

                // Blocks on the asynchronous PDF call with a token that never cancels. The report
                // is stored only after the bytes arrive.
                report.AttachmentFileBytes = Extensions.CreatePdf(request, new CancellationToken()).GetAwaiter().GetResult();
                Reports.AddReport(report);
            }
            catch (Exception e)
            {
                // Any failure is logged and null is returned. Callers treat null as no report.
                Logger.LogError("ERROR: Accessioning Report was not generated.  Please contact support to re generate this report.\n Error: " + e.Message + "\n Order: " + reportableItem.Key + "\n Stack:TestOrderRepository.SendToReporting:\n" + e.StackTrace);
                return null;
            }
            return report;
        }

        public async Task SendTestOrderPendingReviewEmail(SupplyOrderInfo order, UserInfo user)
        {
            // Sends nothing unless the login-page setting enables EPI approval emails and a saving
            // user is known.
            if (!LoginPageRepo.Get().SendEmailOnEpiApproval)
            {
                return;
            }

            if (user == null)
            {
                return;
            }

            var @params = new JObject();             
            if (user != null)
            {
                // The email parameters are the user's properties plus an "order" object holding
                // the whole order.
                @params = JObject.FromObject(user);
            }
            @params.Add("order", JObject.FromObject(order));

            // Recipients are active users who hold any role whose EpiTests include "SupplyOrder"
            // and who are associated with the order's facility. The role filter is re-run for each
            // user check.
            var roles = Roles.GetAll().Where(r => r.EpiTests.Any(t => t == "SupplyOrder"));
            var recepients = Users.GetAll().Where(u => u.Roles != null && roles.Any(r => u.Roles.Contains(r.Key)) && u.AssociatedFacilities.Any(f => f == order.FacilityKey) && u.Status == UserStatus.Active);

            var templateName = $"PendingReviewSupplyOrderEmail.{Settings.ClientCode}.txt";
            // The first role with a template name overrides the default. Example:
            // EpiEmailTemplateName X with client ab gives X.ab.txt.
            var role = roles.Any() ? roles.FirstOrDefault(r => !string.IsNullOrEmpty(r.EpiEmailTemplateName)) : default;
            if (!string.IsNullOrEmpty(role?.EpiEmailTemplateName))
            {
                templateName = $"{role.EpiEmailTemplateName}.{Settings.ClientCode}.txt";
            }

            // Addresses are joined with ";". With no recipients, ToEmail is an empty string.
            var request = new EmailSendRequest()
            {
                Subject = $"{Settings.ClientCode}: Order for review",
                Template = templateName,
                ToEmail = string.Join(";", recepients.Select(u => u.EmailAddress)),
                Parameters = @params.ToObject<Dictionary<string, object>>()
            };

            await Extensions.SendEmail(request, new CancellationToken()).ConfigureAwait(false);
        }

        public async Task SendTestOrderApprovedEmail(SupplyOrderInfo testOrder, UserInfo user)
        {
            // Up to three independent sends follow: to the creator, to custom Approved
            // notifications for this model, and to the lab facility.
            var logingPageInfo = LoginPageRepo.Get();
            if (!logingPageInfo.SendEmailOnEpiApproval)
            {
                return;
            }

            if (user == null)
            {
                return;
            }

            var @params = new JObject();
            if (user != null)
            {
                @params = JObject.FromObject(user);
            }
            @params.Add("order", JObject.FromObject(testOrder));

            // The check is on the saving user's status, while the address is the order creator's
            // stored email.
            if (user.Status == UserStatus.Active)
            {
                var request = new EmailSendRequest()
                {
                    Subject = $"{Settings.ClientCode}: Order Approved",
                    Template = $"SupplyOrderApprovedEmail.{Settings.ClientCode}.txt",
                    ToEmail = testOrder.CreatedByEmail,
                    ToFull = testOrder?.CreatedByName,
                    Parameters = @params.ToObject<Dictionary<string, object>>()
                };
                await Extensions.SendEmail(request, new CancellationToken()).ConfigureAwait(false);
            }

            if (logingPageInfo.OrderNotifications != null)
            {
                // Only Approved notifications whose ModelKey matches and whose recipient is Custom
                // get the custom template. Each one is awaited in turn.
                var notifications = logingPageInfo.OrderNotifications.Where(n => n.Action == OrderNotification.Approved);

                foreach (var notification in notifications)
                {
                    if (notification.ModelKey == testOrder.ModelKey && notification.Recepient == OrderNotificationRecepient.Custom)
                    {
                        var request = new EmailSendRequest()
                        {
                            Subject = $"{Settings.ClientCode}: Order Approved",
                            Template = $"SupplyOrderApprovedCustomEmail.{Settings.ClientCode}.txt",
                            ToEmail = notification.Email,
                            ToFull = notification.Email,
                            Parameters = @params.ToObject<Dictionary<string, object>>()
                        };
                        await Extensions.SendEmail(request, new CancellationToken()).ConfigureAwait(false);
                    }
                }
            }

            // The returns from here on skip only the lab email, because the creator and custom
            // emails have already been sent.
            if (!logingPageInfo.SendEmailOnEpiApprovalToTheLab)
            {
                return;
            }

            var facility = Facilities.Find(testOrder.FacilityKey);
            if (facility == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(facility.Email))
            {
                return;
            }

            var requestToLab = new EmailSendRequest()
            {
                Subject = $"{Settings.ClientCode}: Order Approved",
                Template = $"TestOrderApprovedEmailToTheLab.{Settings.ClientCode}.txt",
                ToEmail = facility.Email,
                ToFull = facility?.Name,
                Parameters = @params.ToObject<Dictionary<string, object>>()
            };

            await Extensions.SendEmail(requestToLab, new CancellationToken()).ConfigureAwait(false);
        }

        public async Task SendEmail(SupplyOrderInfo reportableItem, ReportInfo report)
        {
            // Sends only when the SupplyOrder setting enables it and the login page maps this
            // order's ModelKey to a non-empty address.
            var setting = Settings.SupplyOrder;
            if (setting?.SendEmailOnNewRecord ?? false)
            {
                var loginPage = LoginPageRepo.Get();
                if (loginPage.NewOrderEmails != null && loginPage.NewOrderEmails.Any() && loginPage.NewOrderEmails.ContainsKey(reportableItem.ModelKey))
                {
                    var email = loginPage.NewOrderEmails[reportableItem.ModelKey];
                    if (!string.IsNullOrEmpty(email))
                    {
                        // The PDF bytes travel in the parameters under AttachedFiles, keyed by
                        // report name. Json.NET writes byte arrays as base64 strings.
                        var @params = JObject.FromObject(reportableItem);
                        var files = new Dictionary<string, byte[]>();
                        files[report.Name] = report.AttachmentFileBytes;
                        @params["AttachedFiles"] = JObject.FromObject(files);
                        var request = new EmailSendRequest()
                        {
                            Subject = "LabWebPortal " + Settings.ClientCode,
                            Template = $"NewSupplyOrderEmail.{Settings.ClientCode}.txt",
                            ToEmail = email,
                            ToFull = email,
                            Parameters = @params.ToObject<Dictionary<string, object>>()
                        };

                        await Extensions.SendEmail(request, new CancellationToken());
                    }
                }
            }
        }

        private void CheckForEPIReview(SupplyOrderInfo item)
        {
            // Orders that are already flagged or already reviewed are never re-evaluated. This
            // keeps a resolved review from being reopened on later saves.
            if (item.IsFlaggedForEpiReview || item.DateOrderReviewed != null)
            {
                return;
            }

            var programs = EpiPrograms.GetAll();
            foreach (var program in programs)
            {
                //model specific checks only if model is specified
                //if model is not specified - it is for all models
                if (!string.IsNullOrEmpty(program.ModelKey) && item.ModelKey?.ToUpper() != program.ModelKey.ToUpper())
                {
                    continue;
                }

                //check test
                if (program.Tests != null && program.Tests.Any())
                {
                    // The first program with any test set to Check wins, and the loop stops. Only
                    // a program that requires approval flags the order and sets ReadyForReview.
                    // Example: tests {A: Check} with RequireApproval false tags the program but
                    // leaves status unchanged.
                    if (program.Tests.Where(t => t.Value == FlaggedForReview.Check).ToList().Any())
                    {
                        if (program.RequireApproval)
                        {
                            item.IsFlaggedForEpiReview = true;
                            item.Status = TestOrderStatus.ReadyForReview;
                        }
                        item.EpiProgramKey = program.Key;
                        item.EpiProgramName = program.Name;
                        break;
                    }
                }
            }
        }

        private void SetReviewStatus(SupplyOrderInfo item)
        {
            // ReviewKey points at an EPI status record, and that record's status drives the
            // transition. An unknown key changes nothing.
            if (!string.IsNullOrEmpty(item.ReviewKey))
            {
                var reviewStatus = EpiStatuses.Find(item.ReviewKey);
                if (reviewStatus != null)
                {
                    item.ReviewName = reviewStatus.Name;
                    item.EpiReviewStatus = reviewStatus.Status;

                    if (reviewStatus.Status == EpiReviewStatus.Approved)
                    {
                        // Approval returns the order to Draft from ReadyForReview, Rejected,
                        // AwaitingRecollect or NeedInfo. The approval date is set once and kept
                        // thereafter.
                        if (item.Status == TestOrderStatus.ReadyForReview || item.Status == TestOrderStatus.Rejected || item.Status == TestOrderStatus.AwaitingRecollect || item.Status == TestOrderStatus.NeedInfo )
                        {
                            item.Status = TestOrderStatus.Draft;
                            item.IsFlaggedForEpiReview = false;
                            if (!item.DateOrderApproved.HasValue)
                            {
                                item.DateOrderApproved = DateTime.UtcNow;
                            }
                        }
                    }

                    // The three rejection outcomes (Rejected, RejectedRecollect, NeedInfo) apply
                    // only from ReadyForReview. They share DateOrderRejected, which keeps its
                    // first value.
                    if (reviewStatus.Status == EpiReviewStatus.Rejected && item.Status == TestOrderStatus.ReadyForReview)
                    {
                        item.Status = TestOrderStatus.Rejected;
                        item.IsFlaggedForEpiReview = false;
                        if (!item.DateOrderRejected.HasValue)
                        {
                            item.DateOrderRejected = DateTime.UtcNow;
                        }
                    }

                    if (reviewStatus.Status == EpiReviewStatus.RejectedRecollect && item.Status == TestOrderStatus.ReadyForReview)
                    {
                        item.Status = TestOrderStatus.AwaitingRecollect;
                        item.IsFlaggedForEpiReview = false;
                        if (!item.DateOrderRejected.HasValue)
                        {
                            item.DateOrderRejected = DateTime.UtcNow;
                        }
                    }

                    if (reviewStatus.Status == EpiReviewStatus.NeedInfo && item.Status == TestOrderStatus.ReadyForReview)
                    {
                        item.Status = TestOrderStatus.NeedInfo;
                        item.IsFlaggedForEpiReview = false;
                        if (!item.DateOrderRejected.HasValue)
                        {
                            item.DateOrderRejected = DateTime.UtcNow;
                        }
                    }

                    // This date is set whenever a review status is found, even if no transition
                    // happened. From then on CheckForEPIReview skips the order.
                    if (!item.DateOrderReviewed.HasValue)
                    {
                        item.DateOrderReviewed = DateTime.UtcNow;
                    }
                }
            }
        }

        private void SetFormInfo(SupplyOrderInfo supplyOrderInfo)
        {
            // The form name is looked up only when it is missing and a key exists. A form that is
            // not found leaves it empty.
            if (string.IsNullOrEmpty(supplyOrderInfo.FormName) && !string.IsNullOrEmpty(supplyOrderInfo.FormKey))
            {
                var form = FormRepo.Get(supplyOrderInfo.FormKey);
                if (form != null)
                {
                    supplyOrderInfo.FormName = form.Name;
                }
            }
        }

        private void SetOrderItems(SupplyOrderInfo info)
        {
            var formParser = new FormParser();

            // The form supplies the component list, and the model supplies labels.
            var form = FormRepo.Get(info.FormKey);
            var model = FormRepo.GetModel(info.ModelKey);
            var fields = model.FieldsAsDictionary();

            var components = formParser.GetFields(form.FormString);

            var orderItems = new List<SupplyItem>();
            var data = info.ToDictionary();

            // Only components that exist in the model and whose key starts with "orderitem", in
            // any case, become items. Key is the component value, " - ", then the model label.
            // Example: value V with label L gives "V - L".
            foreach (var item in components)
            {
                if (fields.ContainsKey(item.Key))
                {
                    if (item.Key.ToLower().StartsWith("orderitem"))
                    {
                        var orderKind = item.Value + " - " + fields[item.Key].Options.Label;
                        // The order's value is found by a case-insensitive key match. First throws
                        // if the order data has no such key. Convert.ToString turns null into an
                        // empty string.
                        var orderItemValue = Convert.ToString(data.First(k => string.Equals(k.Key, item.Key, StringComparison.CurrentCultureIgnoreCase)).Value);
                        orderItems.Add(new SupplyItem() { Key = orderKind, Value = orderItemValue });
                    }
                }
            }
            // Items is replaced, not merged.
            info.Items = orderItems;
        }

        public void FillOrderCreatedByInfo(SupplyOrderInfo supplyOrderInfo, UserInfo currentUser)
        {
            // Creator fields are filled only from the saving user, and only when that user is the
            // creator. Otherwise they keep their values.
            if (currentUser == null) return;
            if (supplyOrderInfo.CreatedByKey == currentUser?.Key)
            {
                supplyOrderInfo.CreatedByEmail = currentUser.EmailAddress;
                supplyOrderInfo.CreatedByName = currentUser.AddressingName;
                supplyOrderInfo.CreatedByTitle = currentUser.UserTitle;
                supplyOrderInfo.CreatedByPhoneMain = currentUser.PhoneMain;

                return;
            }
        }

        public void FillFacilityInfo(SupplyOrderInfo supplyOrderInfo, FacilityInfo facility)
        {
            // Every facility field is copied. With a null facility the ?. yields null for each
            // one, clearing the order's copy.
            supplyOrderInfo.FacilityCity = facility?.City;
            supplyOrderInfo.FacilityContact = facility?.DefaultContact;
            supplyOrderInfo.FacilityContactLastName = facility?.DefaultContactLastName;
            supplyOrderInfo.FacilityContactFirstName = facility?.DefaultContactFirstName;
            supplyOrderInfo.FacilityCountry = facility?.Country;
            supplyOrderInfo.FacilityCounty = facility?.County;
            supplyOrderInfo.FacilityEmail = facility?.Email;
            supplyOrderInfo.FacilityPhoneFax = facility?.PhoneFax;
            supplyOrderInfo.FacilityLimsKey = facility?.LimsKey;
            supplyOrderInfo.FacilityLimsId = facility?.LimsId;
            supplyOrderInfo.FacilityName = facility?.Name;
            supplyOrderInfo.FacilityPhoneMain = facility?.PhoneMain;
            supplyOrderInfo.FacilityState = facility?.State;
            supplyOrderInfo.FacilityAddress = facility?.Address;
            supplyOrderInfo.FacilityAddressLine2 = facility?.Address2;
            supplyOrderInfo.FacilityLabType = facility?.LabType;
            supplyOrderInfo.FacilityLabTypeOther = facility?.LabTypeOther;
            supplyOrderInfo.FacilityLabTypeNumber = facility?.LabTypeNumber;
            supplyOrderInfo.FacilityType = facility?.FacilityType;
            supplyOrderInfo.FacilityTypeOther = facility?.FacilityTypeOther;
            supplyOrderInfo.FacilityCliaNumber = facility?.CliaNumber;
            supplyOrderInfo.FacilityZipCode = facility?.ZipCode;
            supplyOrderInfo.FacilityNpi = facility?.Npi;
            supplyOrderInfo.FacilityAgencyNumber = facility?.AgencyNumber;
            supplyOrderInfo.FacilityDepartment = facility?.Department;
        }

        private void FillOrderFacilityInfo(SupplyOrderInfo supplyOrderInfo)
        {
            // An unknown facility key leaves the order's facility fields unchanged.
            if (string.IsNullOrEmpty(supplyOrderInfo.FacilityKey)) return;
            var facility = Facilities.Find(supplyOrderInfo.FacilityKey);
            if (facility != null)
            {
                FillFacilityInfo(supplyOrderInfo, facility);
            }
        }
    }
}
