/*
 * Stores lab test orders and runs the work around each save: incoming answers are reshaped into
 * epi questions, linked records are copied onto the order, review and pending rules are applied,
 * and emails and notifications are queued when a status changes. AddOrUpdate reshapes the raw JSON
 * and then hands it to the base repository. The BeforeAddOrUpdate and AfterAddOrUpdate overrides
 * hook into that save. The before hook enriches and validates the order and compares it with the
 * stored copy to choose emails. The after hook builds the accessioning PDF once and queues the
 * new-order email. Dump does periodic housekeeping (auto-cancel and a daily reminder), and
 * SendNotification and SendSummaryNotification send emails for the notifications this class queues
 * under those method names.
 */
using ALDANIX.Business;
using static ALDANIX.Business.Common;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Enums;
using ALDANIX.Business.EventArgs;
using ALDANIX.Business.Notifications;
using ALDANIX.Business.Request;
using ALDANIX.Business.Settings;
using ALDANIX.Business.SupportClasses;
using ALDANIX.Repository.quaroMex.Extensions;
using ALDANIX.Repository.quaroMex.Managers;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace ALDANIX.Repository.quaroMex
{
    public class TestOrderRepository : Repository<TestOrderInfo>
    {
        /// <summary>
        /// Date-only pattern shared by the epi date-picker answers and the patient birth and death
        /// dates, e.g. 7 March 2021 becomes "03/07/2021".
        /// </summary>
        private const string DateOnlyFormateString = "MM/dd/yyyy";
        protected override int PriorityOfSync => 990;

        /// <summary>
        /// Each dependency property asks the service provider again on every access and caches
        /// nothing. GetRequiredService throws when the service is not registered, while the
        /// GetService properties below yield null in that case.
        /// </summary>
        private QueueProcessor Queue => Services.GetRequiredService<QueueProcessor>();

        private RolesRepository Roles => Services.GetRequiredService<RolesRepository>();

        private ReportRepository Reports => Services.GetRequiredService<ReportRepository>();

        /// <summary>
        /// Used only to queue the received-in-lab and summary notifications in
        /// Repo_BeforeAddOrUpdate.
        /// </summary>
        private NotificationsManager Notifications => Services.GetService<NotificationsManager>();

        private FormRepository FormRepo => Services.GetService<FormRepository>();
        private TestRepository Tests => Services.GetService<TestRepository>();
        private DrugRepository Drugs => Services.GetService<DrugRepository>();
        private PatientRepository Patients => Services.GetService<PatientRepository>();
        private LabContactRepository LabContacts => Services.GetService<LabContactRepository>();
        private IcdCodeRepository IcdCodes => Services.GetService<IcdCodeRepository>();
        /// <summary>
        /// Supplies the portal settings record that drives auto-cancel, the daily reminder, the
        /// email addresses, the share expiry and the allowed notification recipients.
        /// </summary>
        private LoginPageRepository LoginPageRepo => Services.GetRequiredService<LoginPageRepository>();
        private PatientInsuranceRepository PatientInsurances => Services.GetService<PatientInsuranceRepository>();
        private FacilityRepository Facilities => Services.GetService<FacilityRepository>();
        private ContactRepository Contacts => Services.GetService<ContactRepository>();
        private OrderResultRepository OrderResults => Services.GetService<OrderResultRepository>();
        private LabLocationRepository LabLocations => Services.GetService<LabLocationRepository>();
        private PhysicianRepository Physicians => Services.GetService<PhysicianRepository>();
        private NotificationPreferenceRepository NotificationPreferences => Services.GetService<NotificationPreferenceRepository>();
        private PendingOrderRepository PendingOrders => Services.GetService<PendingOrderRepository>();
        private NotificationRepository NotificationRepo => Services.GetService<NotificationRepository>();
        private EpiProgramRepository EpiPrograms => Services.GetService<EpiProgramRepository>();
        private EpiQuestionRepository EpiQuestions => Services.GetService<EpiQuestionRepository>();
        private EpiStatusRepository EpiStatuses => Services.GetService<EpiStatusRepository>();
        private ExtensionService Extensions => Services.GetService<ExtensionService>();
        /// <summary>
        /// Drops the CreatedByKey index, adds indexes on the order fields that the Fetch and Lookup
        /// filters in this class and elsewhere query by, and then records a TestOrderLoaded global
        /// flag.
        /// </summary>
        protected override void AfterStartup()
        {
            DropIndex("CreatedByKey");
            AddIndex("PatientKey", false, false);
            AddIndex("FacilityKey", false, false);
            AddIndex("PhysicianKey", false, false);
            AddIndex("StatusString", false, false);
            AddIndex("DateSubmitted", false, false);
            AddIndex("HasAnyReport", false, false);
            AddIndex("CreationDate", false, false);
            AddIndex("HasPrelimReport", false, false);
            AddIndex("HasOtherReports", false, false);
            AddIndex("DateCreated", false, false);
            AddIndex("BatchKey", false, false);

            GlobalVaribles.TryAdd("TestOrderLoaded", true);
        }

        /// <summary>
        /// Folds flat "questionN" answers from the incoming JSON into an epiQuestions array before
        /// the base save. A request that already carries epiQuestions passes through untouched, so
        /// answers sent in that shape are never rebuilt from question fields.
        /// </summary>
        public override TestOrderInfo AddOrUpdate(UpsertRequest request)
        {
            JObject o = request.Item;
            if (!o.ContainsKey("epiQuestions"))
            {
                List<EpiQuestionInfo> epiQuestions = new List<EpiQuestionInfo>();
                bool hasEpi = false;
                // Only slots question1 through question35 are scanned. A question36 property, if
                // sent, stays as a plain field and never becomes an epi question.
                for (int qCounter = 1; qCounter <= 35; ++qCounter)
                {
                    if (o.ContainsKey($"question{qCounter}"))
                    {
                        // Convert.ToString gives a value's text, or the JSON text for an array. An
                        // empty array therefore still passes the emptiness check below and later
                        // joins to an empty answer.
                        string answer = Convert.ToString(o[$"question{qCounter}"]);
                        if (!string.IsNullOrEmpty(answer))
                        {
                            EpiQuestionInfo epiQuestion = new EpiQuestionInfo();
                            // Text is the default type. The array and picker branches below may
                            // replace it, and a date picker resets a multi-select back to Text.
                            epiQuestion.Type = QuestionType.Text;
                            epiQuestion.Index = qCounter;
                            // Multi-select answers arrive as arrays and are flattened to a comma
                            // list, e.g. ["A","B"] becomes "A,B" with type SelectMany. If the
                            // items cannot be cast, the answer stays as the raw JSON text and the
                            // type stays Text.
                            if (o[$"question{qCounter}"].Type == JTokenType.Array)
                            {
                                try
                                {
                                    IEnumerable<string> selectedValues = o[$"question{qCounter}"].CastToList<JValue>().Select(j => Convert.ToString(j));

                                    answer = string.Join(",", selectedValues);
                                    epiQuestion.Type = QuestionType.SelectMany;
                                }
                                catch (Exception)
                                {
                                    // ignore we could not deserialize the json, so this is not a list
                                }
                            }
                            // The form's model key locates both the field definition (for its
                            // picker type) and the label shown as the question text.
                            string modelKey = Convert.ToString(o["modelKey"]);
                            ModelFieldInfo field = FormRepo.GetModelField(modelKey, $"question{qCounter}");
                            string questionText = FormRepo.GetLabel(modelKey, $"question{qCounter}", o);
                            // A null field (no definition found) fails both picker comparisons, so
                            // the answer is kept as given. A parsable date-picker answer such as
                            // "2021-03-07" becomes "03/07/2021" under the current culture, because
                            // no culture is passed here, unlike in CorrectDates.
                            if (field?.Type.ToLower() == "datepicker")
                            {
                                epiQuestion.Type = QuestionType.Text;
                                DateTime nswerDate;
                                if (DateTime.TryParse(answer, out nswerDate))
                                {
                                    answer = nswerDate.ToString(DateOnlyFormateString);
                                }
                            }
                            // Date-time picker answers get the DateTime type and are re-rendered
                            // with the default DateTime.ToString of the current culture. An
                            // unparsable answer is kept verbatim.
                            if (field?.Type.ToLower() == "datetimepicker")
                            {
                                epiQuestion.Type = QuestionType.DateTime;
                                DateTime answerDate;
                                if (DateTime.TryParse(answer, out answerDate))
                                {
                                    answer = answerDate.ToString();
                                }
                            }

                            epiQuestion.QuestionText = questionText;
                            // Single quotes are stripped from the user's local time before it is
                            // handed to SetAnswer. CorrectDates stores UserLocalTime wrapped in
                            // single quotes.
                            epiQuestion.SetAnswer(answer, Convert.ToString(o["userLocalTime"]).Replace("'", ""));

                            epiQuestions.Add(epiQuestion);

                            // The source property is blanked rather than removed, so the answer is
                            // carried only by epiQuestions while the questionN key stays in the
                            // JSON with "".
                            o[$"question{qCounter}"] = "";
                            hasEpi = true;
                        }
                    }
                }
                // The array is written only when at least one answer was found. An order with no
                // answers therefore gets no epiQuestions key and is rescanned on its next save.
                if (hasEpi)
                {
                    o["epiQuestions"] = JArray.FromObject(epiQuestions);
                }
            }
            return base.AddOrUpdate(request);
        }

        /// <summary>
        /// cancel comes back true when CheckIsPending diverts the order to the pending store
        /// instead of saving it here.
        /// </summary>
        protected override void BeforeAddOrUpdate(TestOrderInfo info, UserInfo user, out bool cancel)
        {
            Repo_BeforeAddOrUpdate(info, user, out cancel);
        }

        /// <summary>
        /// Repo_AfterAddOrUpdate may set canJournalize to false for epi-flagged orders. The
        /// assignment after the call means this override always reports true.
        /// </summary>
        protected override void AfterAddOrUpdate(TestOrderInfo info, UserInfo user, out bool canJournalize)
        {
            Repo_AfterAddOrUpdate(info, user, out canJournalize);
            canJournalize = true;
        }

        /// <summary>
        /// Declares the two notification events this entity raises. OrderErrored is marked
        /// admin-only, and it is the event whose preferences drive the summary notification queued
        /// for new orders.
        /// </summary>
        public override IEnumerable<NotificationEventInfo> GetEvents()
        {
            yield return new NotificationEventInfo()
            {
                Event = NotificationEvent.OrderReceived,
            };

            yield return new NotificationEventInfo()
            {
                Event = NotificationEvent.OrderErrored,
                AdminOnly = true
            };
        }

        /// <summary>
        /// Periodic housekeeping, run in three phases. First it auto-cancels stale in-transit
        /// orders, then it runs the base Dump, then it sends the once-a-day reminder about old
        /// in-transit orders.
        /// </summary>
        public override void Dump()
        {
            var portalInformation = LoginPageRepo.Get();
            // Auto-cancel is skipped when there is no portal settings record, when the feature is
            // off, or when the day count is 0.
            if (portalInformation != null && portalInformation.AutoCancelOrders && portalInformation.AutoCancelOrdersAfterDays != 0)
            {
                // With AutoCancelOrdersAfterDays = 30 and a run at 31 Mar 10:00 UTC, orders still
                // InTransit and submitted before 1 Mar 10:00 UTC are selected.
                var ordersToCancel = Fetch(o => o.Status == TestOrderStatus.InTransit && o.DateSubmitted < DateTime.UtcNow.AddDays(-portalInformation.AutoCancelOrdersAfterDays));

                if (ordersToCancel.Any())
                {
                    // At most 100 orders are cancelled per run. Because cancelled orders leave
                    // InTransit, the next run moves on to the rest.
                    foreach (var order in ordersToCancel.Take(100))
                    {
                        // The order is saved, so a later run or a restart does not cancel it
                        // again.
                        order.Status = TestOrderStatus.Canceled;
                        AddOrUpdate(order);

                        // A fixed admin account, looked up again for each order, stands in as the
                        // acting user. If it is not found, SendTestOrderCanceledEmail returns
                        // early on the null user and no email goes out.
                        UserInfo admin = Users.FindByUserName("aldanix_admin");
                        // Not awaited, so the loop continues at once and a failed send never
                        // reaches Dump.
                        Task.Run(() => this.SendTestOrderCanceledEmail(order, admin));

                        // add auto-cancel comment to order
                        if (!string.IsNullOrEmpty(portalInformation.AutoCancelOrdersComment))
                        {
                            // The comment is stored through the generic entity store, linked to
                            // this entity name and the order key. It is added only when a comment
                            // text is configured.
                            CommentInfo comment = new CommentInfo();
                            comment.AttachedToEntity = EntityName;
                            comment.AttachedToKey = order.Key;
                            comment.Comment = portalInformation.AutoCancelOrdersComment;
                            Entities.AddOrUpdate("Comment", comment);
                        }
                    }
                }
            }

            // Runs after the cancellations, so the base housekeeping already sees the cancelled
            // orders.
            base.Dump();

            // report about order in transit older than 7 days
            if (Settings?.TestOrder?.SendEmailOnOldRecord == true)
            {
                DateTime time = portalInformation.DailyNotificationPreferredTime;
                // All three conditions must hold: a preferred time is configured, the current UTC
                // time of day is past it, and more than a day has passed since the last stamp.
                // Preferred 08:00 with a last stamp of 6 Mar 08:00 fires at 7 Mar 08:05, but not
                // at 7 Mar 07:59.
                if (time != DateTime.MinValue && (DateTime.UtcNow.TimeOfDay > time.TimeOfDay) && DateTime.UtcNow > portalInformation.LastDailyNotificationStamp.AddDays(1))
                {
                    // The stamp is set to today's preferred clock time rather than to now, so the
                    // next run is due at the same time tomorrow. It is saved before any email is
                    // queued, so a failing send is not retried on the next pass.
                    portalInformation.LastDailyNotificationStamp = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, time.TimeOfDay.Hours, time.TimeOfDay.Minutes, time.TimeOfDay.Seconds, DateTimeKind.Utc);
                    LoginPageRepo.Update(portalInformation);
                    // The reminder age is fixed at 7 days and does not use the auto-cancel
                    // setting.
                    var ordersWithMention = Fetch(o => o.Status == TestOrderStatus.InTransit && o.DateSubmitted < DateTime.UtcNow.AddDays(-7));
                    var users = new HashSet<string>();
                    foreach (var order in ordersWithMention)
                    {
                        // Collects each distinct creator key once. Orders with no creator key get
                        // no reminder.
                        if (!string.IsNullOrEmpty(order.CreatedByKey) && !users.Contains(order.CreatedByKey))
                        {
                            users.Add(order.CreatedByKey);
                        }
                    }

                    if (users.Any())
                    {
                        foreach (var user in users)
                        {
                            // Missing or inactive users are skipped, and no audit entry is written
                            // for them.
                            UserInfo userInfo = Users.Find(user);
                            if (userInfo != null && userInfo.Status == UserStatus.Active)
                            {
                                // Keys of the orders this user created, gathered by filtering the
                                // same result set again for each user.
                                List<string> keys = new List<string>();
                                foreach (var item in ordersWithMention.Where(o => o.CreatedByKey == userInfo.Key))
                                {
                                    keys.Add(item.Key);
                                }
                                // A new keys list is built for each user, so each background send
                                // captures its own list. The AuditTrail record with the user key
                                // as Data is written right after queuing, whether or not the email
                                // later succeeds.
                                _ = Task.Run(() => this.SendOldInTransitOrdersEmail(userInfo, keys));

                                // add journal entry that we were send notification
                                Entities.AddOrUpdate("AuditTrail", new AuditTrailInfo()
                                {
                                    UserName = "System", Action = "OldInTransitOrdersNotification",
                                    Data = user
                                });
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills FormName from the form record only when the name is empty and a form key is set.
        /// An existing name is never overwritten, and an unknown form key leaves it empty.
        /// </summary>
        private void SetFormInfo(TestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.FormName) && !string.IsNullOrEmpty(order.FormKey))
            {
                FormInfo form = FormRepo.Get(order.FormKey);
                if (form != null)
                {
                    order.FormName = form.Name;
                }
            }
        }

        private void CorrectDates(TestOrderInfo order)
        {
            // A missing or MinValue submission date becomes the current UTC time, so every saved
            // order has a date that Dump's age filters can compare.
            if (order.DateSubmitted == null || order.DateSubmitted == DateTime.MinValue)
            {
                order.DateSubmitted = DateTime.UtcNow;
            }

            // Merging needs both TimeCollected and DateCollected. If either is missing,
            // DateCollected and CollectionDate are left unchanged.
            if (order.TimeCollected != null)
            {
                if (order.DateCollected != null)
                {
                    // CollectionDate receives the date before the time is merged in, so it keeps
                    // the date-only value.
                    order.CollectionDate = order.DateCollected;
                    DateTime current = order.DateCollected.Value;

                    // Only a DateCollected at exactly midnight gets the time added. A value that
                    // already carries a time of day is left alone, which keeps a resaved order
                    // from having the time added twice.
                    if (current.TimeOfDay == TimeSpan.Zero)
                    {
                        DateTime time = order.TimeCollected.Value;

                        TimeSpan offset = time.Date - order.TimeCollected.Value.Date;

                        // DateCollected 2021-03-07 00:00 with TimeCollected 14:30 gives 2021-03-07
                        // 14:30, which ToUniversalTime then converts, treating an Unspecified kind
                        // as server-local time.
                        DateTime datetime = current.Add(time.TimeOfDay);
                        datetime = datetime.AddDays(offset.TotalDays);

                        order.DateCollected = datetime.ToUniversalTime();
                    }
                }
            }

            if (!string.IsNullOrEmpty(order.PatientDateOfBirth))
            {
                // Dates of birth and death are stored as MM/dd/yyyy strings of the same day. An
                // unparsable string throws here and aborts the save.
                order.PatientDateOfBirth = Convert.ToDateTime(order.PatientDateOfBirth, CultureInfo.InvariantCulture).ToString(DateOnlyFormateString, CultureInfo.InvariantCulture);
            }

            if (!string.IsNullOrEmpty(order.PatientDateOfDeath))
            {
                // Same normalization as the birth date. An unparsable death date also throws and
                // aborts the save.
                order.PatientDateOfDeath = Convert.ToDateTime(order.PatientDateOfDeath, CultureInfo.InvariantCulture).ToString(DateOnlyFormateString, CultureInfo.InvariantCulture);
            }

            // The session's local time and zone are recorded only when a session exists and the
            // order has no local time yet. The time is wrapped in single quotes, which AddOrUpdate
            // strips again before passing it to SetAnswer.
            if (SessionManager.CurrentSession != null && string.IsNullOrEmpty(order.UserLocalTime))
            {
                order.UserLocalTime = $"'{SessionManager.CurrentSession.UserLocalTime}'";
                order.UserLocalTimezoneId = SessionManager.CurrentSession.UserLocalTimeZoneId;
            }
        }

        /// <summary>
        /// Before-save pipeline. It resets errors, then enriches and validates unlocked orders in a
        /// fixed order, stamps status dates, and finally compares the order with the stored copy to
        /// decide which emails and notifications to queue.
        /// </summary>
        private void Repo_BeforeAddOrUpdate(TestOrderInfo item, UserInfo user, out bool cancel)
        {
            cancel = false;
            // Errors are rebuilt on every save, so messages from an earlier save never linger. A
            // null list is created so later steps can append to it.
            item.HasErrors = false;

            if (item.Errors == null)
            {
                item.Errors = new List<string>();
            }
            item.Errors.Clear();

            // Locked orders skip every enrichment, epi, pending and lookup step, but still get
            // status date stamps and status-change emails below.
            if (!item.IsLocked)
            {
                if (!string.IsNullOrEmpty(item.CreatedByKey))
                {
                    item.FillOrderCreatedByInfo(user);
                }

                if (!string.IsNullOrEmpty(item.FacilityKey))
                {
                    FillOrderFacilityInfo(item);
                }

                if (!string.IsNullOrEmpty(item.CollectionFacilityKey))
                {
                    FillOrderCollectionFacilityInfo(item);
                }

                if (!string.IsNullOrEmpty(item.OfficialKey))
                {
                    FillOrderPublicHealthOfficialInfo(item);
                }

                // The patient step can replace a LIMS patient id in PatientKey with the portal
                // key. It runs before SetPatientDrugs and UpdateLookupEntities, which look the
                // patient up by that key.
                if (!string.IsNullOrEmpty(item.PatientKey))
                {
                    FillOrderPatientInfo(item);
                }

                if (!string.IsNullOrEmpty(item.PrimaryInsuranceKey))
                {
                    FillOrderPrimaryInsuranceInfo(item);
                }

                if (!string.IsNullOrEmpty(item.SecondaryInsuranceKey))
                {
                    FillOrderSecondaryInsuranceInfo(item);
                }

                // The physician key is resolved twice. The first call picks the contact or
                // physician store by key prefix, and the second call below also applies matching
                // contact details.
                if (!string.IsNullOrEmpty(item.PhysicianKey))
                {
                    FillOrderPhysicianInfo(item);
                }

                if (!string.IsNullOrEmpty(item.LabContactKey))
                {
                    FillOrderLabContactInfo(item);
                }

                if (!string.IsNullOrEmpty(item.LabLocationKey))
                {
                    FillLabLocationInfo(item);
                }

                if (!string.IsNullOrEmpty(item.ContactKey))
                {
                    FillOrderContactInfo(item);
                }

                if (!string.IsNullOrEmpty(item.PhysicianKey))
                {
                    FillOrderContactPhysicianInfo(item);
                }

                SetFormInfo(item);

                // Dates are normalized before the review and epi checks and before the lookup
                // records are saved.
                CorrectDates(item);

                // Review status runs before the epi check. It can move the order out of review and
                // stamp DateOrderReviewed, which stops CheckTestsForEPI from flagging it again.
                SetReviewStatus(item);

                // Runs while any pending copy still exists, because CheckIsPending below removes
                // it. A thrown duplication exception aborts the save before the patient, lookup or
                // pending writes happen.
                CheckForDuplication(item);
                // Can set IsPending, so it must come before CheckIsPending, which acts on that
                // flag.
                CheckTestsForEPI(item);

                // The patient's drug and diagnosis lists are saved here, before the order itself
                // is stored, and even if a later step cancels the order save.
                SetPatientDrugs(item);

                UpdateLookupEntities(item);

                // Sets cancel when the order was moved to the pending store. The steps after it
                // still run on the in-memory item.
                CheckIsPending(item, user, out cancel);

                ValidateDiscreteResults(item);
            }
            // The in-process date is stamped only on the first save that sees InProcess, so later
            // saves keep the original time.
            if (item.Status == TestOrderStatus.InProcess)
            {
                if (item.DateInProcess == null)
                {
                    item.DateInProcess = DateTime.UtcNow;
                }
            }

            // Cancel details are stamped once. CanceledBy is null when no user is given, and an
            // order later uncanceled keeps its old DateCanceled.
            if (item.Status == TestOrderStatus.Canceled)
            {
                if (item.DateCanceled == null)
                {
                    item.CanceledBy = user?.AddressingName;
                    item.DateCanceled = DateTime.UtcNow;
                }
            }

            // A stored copy means this is an update, so each old-to-new status transition is
            // checked. No stored copy means a new order, handled in the else branch.
            TestOrderInfo order = this.Find(item.Key);
            if (order != null)
            {
                // On the move to Received, one notification is queued for each enabled
                // OrderReceivedInLab preference. It carries the order key and the key of the first
                // accessioning report, which is null when the order has none.
                if (order.Status != TestOrderStatus.Received && item.Status == TestOrderStatus.Received)
                {
                    List<FieldFilterInfo> filters = new List<FieldFilterInfo>()
                    {
                        new FieldFilterInfo
                        {
                            FieldName = "Event",
                            Operator = ConditionOperator.Equal,
                            Values = new List<object>() { NotificationEvent.OrderReceivedInLab }
                        },
                        new FieldFilterInfo
                        {
                            FieldName = "Enabled",
                            Operator = ConditionOperator.Equal,
                            Values = new List<object>() { true }
                        }
                    };

                    var notificationSettings = NotificationPreferences.Lookup(filters);

                    foreach (NotificationPreferenceInfo notificationSetting in notificationSettings)
                    {
                        this.Notifications.AddNotification(new Dictionary<string, string>()
                        {
                            { "testOrder", order.Key },
                            { "reporting", Reports.GetInfos(order.Key, "Accessioning").FirstOrDefault()?.Key }
                        }, notificationSetting, "NotificationReceivedInLabEmail." + Settings.ClientCode + ".txt", "TestOrder", "SendNotification");
                    }
                }

                // A correction generates the corrected report at once, then resets the status to
                // InTransit before the save. The amended email is queued with that report, which
                // is null if generation failed.
                if (item.Status == TestOrderStatus.Corrected && order.Status != TestOrderStatus.Corrected)
                {
                    // generate report
                    ReportInfo report = SendToReportingCorrection(item, item.Key);

                    // From here on the item reads InTransit. An order corrected from Canceled
                    // therefore also queues the uncanceled email below, and one corrected from
                    // Rejected or review also queues the approved email.
                    item.Status = TestOrderStatus.InTransit;

                    Task.Run(() => this.SendTestOrderAmendedEmail(item, user, report));
                }

                // Each email below fires on a specific old-to-new status pair and runs on a
                // background task that is not awaited. Send failures never block or fail the save.
                if (item.Status == TestOrderStatus.Canceled && order.Status != TestOrderStatus.Canceled)
                {
                    Task.Run(() => this.SendTestOrderCanceledEmail(item, user));
                }
                if (item.Status == TestOrderStatus.InTransit && order.Status == TestOrderStatus.Canceled)
                {
                    Task.Run(() => this.SendTestOrderUncanceledEmail(item, user));
                }

                if (item.Status == TestOrderStatus.InTransit)
                {
                    // Approval is signalled by a move to InTransit from either Rejected or
                    // WaitingForProviderReview.
                    if (order.Status == TestOrderStatus.Rejected || order.Status == TestOrderStatus.WaitingForProviderReview)
                    {
                        Task.Run(() => this.SendTestOrderApprovedEmail(item, user));
                    }
                }
                if (item.Status == TestOrderStatus.Rejected && order.Status == TestOrderStatus.WaitingForProviderReview)
                {
                    Task.Run(() => this.SendTestOrderRejectedEmail(item, user));
                }
                if (item.Status == TestOrderStatus.NotApproved && order.Status == TestOrderStatus.WaitingForProviderReview)
                {
                    Task.Run(() => this.SendTestOrderNotApprovedEmail(item, user));
                }
                if (item.Status == TestOrderStatus.OnHold && order.Status == TestOrderStatus.WaitingForProviderReview)
                {
                    Task.Run(() => this.SendTestOrderEpiOnHoldEmail(item, user));
                }
                if (order.Status == TestOrderStatus.Pending && item.Status == TestOrderStatus.WaitingForProviderReview)
                {
                    Task.Run(() => this.SendTestOrderPendingReviewEmail(item, user));
                }
                // Fires on any change of submitting facility, including to or from an empty key.
                // It sends both the stored and the new order.
                if (order.FacilityKey != item.FacilityKey)
                {
                    Task.Run(() => this.SendTestOrderFacilityChangedEmail(user, order, item));
                }
            }
            else
            {
                // A brand-new order that starts in review, for example one flagged by
                // CheckTestsForEPI, alerts the reviewers at once.
                if (item.Status == TestOrderStatus.WaitingForProviderReview)
                {
                    Task.Run(() => this.SendTestOrderPendingReviewEmail(item, user));
                }

                // For every new order, each enabled OrderErrored preference gets a summary
                // notification, but only when it has no Open notification yet. Many new orders
                // therefore share a single pending summary per preference.
                List<FieldFilterInfo> filters = new List<FieldFilterInfo>()
                {
                    new FieldFilterInfo
                    {
                        FieldName = "Event",
                        Operator = ConditionOperator.Equal,
                        Values = new List<object>() { NotificationEvent.OrderErrored }
                    },
                    new FieldFilterInfo
                    {
                        FieldName = "Enabled",
                        Operator = ConditionOperator.Equal,
                        Values = new List<object>() { true }
                    }
                };

                var notificationSettings = NotificationPreferences.Lookup(filters);

                foreach (NotificationPreferenceInfo notificationSetting in notificationSettings)
                {
                    var notifications = NotificationRepo.Lookup(new List<FieldFilterInfo>
                    {
                        new FieldFilterInfo
                        {
                            FieldName = "NotificationPreferenceKey",
                            Operator = ConditionOperator.Equal,
                            Values = new List<object>() { notificationSetting.Key }
                        },
                        new FieldFilterInfo
                        {
                            FieldName = "Status",
                            Operator = ConditionOperator.Equal,
                            Values = new List<object>() { NotificationStatus.Open }
                        },
                    });

                    if (!notifications.Any())
                    {
                        this.Notifications.AddNotification(new Dictionary<string, string>(), notificationSetting, null, "TestOrder", "SendSummaryNotification");
                    }
                }
            }
        }

        /// <summary>
        /// A pending order is stored as a Pending copy in the pending store, with a journal entry,
        /// and cancel asks the caller not to save it here. A non-pending order that still has a
        /// pending copy has that copy removed and is moved to InTransit.
        /// </summary>
        private void CheckIsPending(TestOrderInfo item, UserInfo user, out bool cancel)
        {
            cancel = false;
            if (item.IsPending)
            {
                item.Status = TestOrderStatus.Pending;
                UpsertRequest request = new UpsertRequest() { Item = JObject.FromObject(item), RecordJournal = true };
                PendingOrders.AddOrUpdate(request);
                cancel = true;
            }
            else
            {
                PendingOrderInfo order = PendingOrders.Find(item.Key);
                if (order != null)
                {
                    PendingOrders.Remove(item.Key);
                    item.Status = TestOrderStatus.InTransit;
                    // An order that had errored while pending triggers the errored-order-submitted
                    // email. The check uses the pending copy's status or its error date, not the
                    // incoming item.
                    if (order.Status == TestOrderStatus.Errored || (order.DateErrored != null))
                    {

                        Task.Run(() => this.SendErroredOrderSubmittedEmail(item, user));
                    }
                }
            }
        }

        /// <summary>
        /// Only applies to an order saved with status Pending but IsPending false. Such an order
        /// must still have a pending record, and any stored copy must itself be Pending. Otherwise
        /// EntityDuplicationException is thrown and the save aborts.
        /// </summary>
        private void CheckForDuplication(TestOrderInfo item)
        {
            if (!item.IsPending && item.Status == TestOrderStatus.Pending)
            {
                if (PendingOrders.Find(item.Key) == null)
                {
                    throw new EntityDuplicationException();
                }
            }
            // if is pending -> false && status pending
            if (!item.IsPending && item.Status == TestOrderStatus.Pending)
            {
                TestOrderInfo order = Find(item.Key);
                if (order != null && order.Status != TestOrderStatus.Pending)
                {
                    throw new EntityDuplicationException();
                }
            }
        }

        /// <summary>
        /// After-save work. It builds the accessioning report once, queues the new-order email,
        /// clears any leftover pending copy and applies the epi review status.
        /// </summary>
        private void Repo_AfterAddOrUpdate(TestOrderInfo item, UserInfo user, out bool canJournalize)
        {
            canJournalize = true;

            // The report is built only once per order and never for pending orders.
            // HasAccessioningReport stays false when generation fails, so a later save tries
            // again.
            if (!item.HasAccessioningReport && !item.IsPending)
            {
                ReportInfo report = this.SendToReporting(item, item.Key);
                if (report != null)
                {
                    // The flag is set before the nested save, so if that save reaches this method
                    // again it does not build a second report.
                    item.HasAccessioningReport = true;
                    AddOrUpdate(item, false);
                }
                // The new-order email is queued for InTransit orders even when report generation
                // returned null.
                if (item.Status == TestOrderStatus.InTransit)
                {
                    Task.Run(() => this.SendEmail(item, report));
                }
            }

            // Removes any pending copy still left once the order itself has been saved.
            if (PendingOrders.Find(item.Key) != null)
            {
                PendingOrders.Remove(item.Key);
            }

            // Flagged orders get WaitingForProviderReview on the in-memory item after the save has
            // run, and canJournalize is set to false here, though AfterAddOrUpdate then overrides
            // it.
            if (item.IsFlaggedForEpiReview)
            {
                item.Status = TestOrderStatus.WaitingForProviderReview;
                canJournalize = false;
            }
        }

        /// <summary>
        /// Replaces the patient's drug and diagnosis lists with copies of the order's lists, saved
        /// without a journal entry. An order with no drugs therefore clears the patient's drugs. A
        /// missing patient is skipped.
        /// </summary>
        private void SetPatientDrugs(TestOrderInfo item)
        {
            PatientInfo patientInfo = Patients.Find(item.PatientKey);
            if (patientInfo != null)
            {
                patientInfo.Drugs = new List<string>(item.Drugs ?? new List<string>());
                patientInfo.DiagnosesCodes = new List<string>(item.IcdCodes ?? new List<string>());

                UpsertRequest request = new UpsertRequest() { Item = JObject.FromObject(patientInfo), RecordJournal = false };
                Patients.AddOrUpdate(request);
            }
        }

        /// <summary>
        /// Linked patient, collection facility, insurances and physician contact records still in
        /// SQLOnly status are saved as copies marked Synced. Each gets its missing parent key
        /// filled from the order first. Records in any other status are left alone.
        /// </summary>
        private void UpdateLookupEntities(TestOrderInfo item)
        {
            var patient = Patients.Find(item.PatientKey);
            if (patient != null && patient.InternalStatus == PortalStatus.SQLOnly)
            {
                // A patient without a facility takes the order's facility. This is set on the
                // fetched record before it is copied, so the copy carries it.
                if (string.IsNullOrEmpty(patient.FacilityKey))
                {
                    patient.FacilityKey = item.FacilityKey;
                }
                var patientCopy = patient.Copy<PatientInfo>();
                patientCopy.InternalStatus = PortalStatus.Synced;
                UpsertRequest request = new UpsertRequest() { Item = JObject.FromObject(patientCopy) };
                Patients.AddOrUpdate(request);
            }

            FacilityInfo collectionFacility = Facilities.Find(item.CollectionFacilityKey);
            if (collectionFacility != null && collectionFacility.InternalStatus == PortalStatus.SQLOnly)
            {
                FacilityInfo collectionFacilityCopy = collectionFacility.Copy<FacilityInfo>();
                collectionFacilityCopy.InternalStatus = PortalStatus.Synced;
                UpsertRequest request = new UpsertRequest() { Item = JObject.FromObject(collectionFacilityCopy) };
                Facilities.AddOrUpdate(request);
            }

            PatientInsuranceInfo primaryInsurance = PatientInsurances.Find(item.PrimaryInsuranceKey);
            if (primaryInsurance != null && primaryInsurance.InternalStatus == PortalStatus.SQLOnly)
            {
                if (string.IsNullOrEmpty(primaryInsurance.PatientKey))
                {
                    primaryInsurance.PatientKey = item.PatientKey;
                }
                var primaryInsuranceCopy = primaryInsurance.Copy<PatientInsuranceInfo>();
                primaryInsuranceCopy.InternalStatus = PortalStatus.Synced;
                UpsertRequest request = new UpsertRequest() { Item = JObject.FromObject(primaryInsuranceCopy) };
                PatientInsurances.AddOrUpdate(request);
            }

            PatientInsuranceInfo secondaryInsurance = PatientInsurances.Find(item.SecondaryInsuranceKey);
            if (secondaryInsurance != null && secondaryInsurance.InternalStatus == PortalStatus.SQLOnly)
            {
                if (string.IsNullOrEmpty(secondaryInsurance.PatientKey))
                {
                    secondaryInsurance.PatientKey = item.PatientKey;
                }
                var secondaryInsuranceCopy = secondaryInsurance.Copy<PatientInsuranceInfo>();
                secondaryInsuranceCopy.InternalStatus = PortalStatus.Synced;
                UpsertRequest request = new UpsertRequest() { Item = JObject.FromObject(secondaryInsuranceCopy) };
                PatientInsurances.AddOrUpdate(request);
            }

            ContactInfo physician = Contacts.Find(item.PhysicianKey);
            if (physician != null && physician.InternalStatus == PortalStatus.SQLOnly)
            {
                if (string.IsNullOrEmpty(physician.FacilityKey))
                {
                    physician.FacilityKey = item.FacilityKey;
                }
                var physicianCopy = physician.Copy<ContactInfo>();
                physicianCopy.InternalStatus = PortalStatus.Synced;
                UpsertRequest request = new UpsertRequest() { Item = JObject.FromObject(physicianCopy) };

                Contacts.AddOrUpdate(request);
            }

            // The results are materialized into a list before looping, and each one is re-saved as
            // a copy carrying the order's DateReceived.
            List<OrderResultInfo> results = OrderResults.Fetch(r => r.OrderKey == item.Key).ToList();
            foreach (var result in results)
            {
                var resultCopy = result.Copy<OrderResultInfo>();
                resultCopy.DateReceived = item.DateReceived;
                UpsertRequest request = new UpsertRequest() { Item = JObject.FromObject(resultCopy) };
                OrderResults.AddOrUpdate(request);
            }
        }

        /// <summary>
        /// If any embedded result lacks a received date, every result gets the order's
        /// DateReceived. With two results, one dated and one not, both end up with the order's
        /// date.
        /// </summary>
        private void ValidateDiscreteResults(TestOrderInfo item)
        {
            if (item.OrderResults != null && item.OrderResults.Any())
            {
                if (item.OrderResults.Any(r => !r.DateReceived.HasValue))
                {
                    foreach (TestOrderResultInfo result in item.OrderResults)
                    {
                        result.DateReceived = item.DateReceived;
                    }
                }
            }
        }

        /// <summary>
        /// Decides epi review for unsynced orders. An order with a test that requires approval is
        /// matched against epi programs and returns early. Otherwise an order whose form has
        /// question fields is left alone. Otherwise existing questions decide pending, or the first
        /// matching program flags the order, marks it pending and copies in its questions.
        /// </summary>
        private void CheckTestsForEPI(TestOrderInfo item)
        {
            // ignore if already processed
            if (item.IsSynced)
            {
                return;
            }

            // Only orders not yet flagged or reviewed are considered, which keeps a reviewed order
            // from being re-flagged on later saves.
            if (!item.IsFlaggedForEpiReview && !item.DateOrderReviewed.HasValue && item.Tests != null)
            {
                foreach (var testName in item.Tests)
                {
                    // Finds a test whose Name equals the order entry and which requires approval.
                    // Only the first such entry in the order is processed, because of the return
                    // below.
                    var test = Tests.FetchFirst((t) => t.Name == (string)testName && t.RequireApproval);
                    if (test != null)
                    {
                        foreach (EpiProgramInfo p in EpiPrograms.GetAll())
                        {
                            if (!string.IsNullOrEmpty(p.ModelKey))
                            {
                                // A program with a model key applies only to orders of the same
                                // model, compared case-insensitively. Programs without one apply
                                // to every order.
                                if (item.ModelKey?.ToUpper() != p.ModelKey.ToUpper())
                                {
                                    continue;
                                }
                            }

                            if (p.Tests != null && p.Tests.Any())
                            {
                                if (item.Tests != null)
                                {
                                    List<object> testNames = item.Tests.ToList();
                                    List<KeyValuePair<string, FlaggedForReview>> flaggedTests = p.Tests.Where(t => t.Value == FlaggedForReview.Flagged).ToList();

                                    // Order test "covid" matches a program test "COVID" marked
                                    // Flagged. Every matching program is applied, so the last one
                                    // wins EpiProgramKey and EpiProgramName.
                                    if (testNames.Any(t => flaggedTests.Any(f => ((string)t).ToUpper() == f.Key.ToUpper())))
                                    {
                                        if (p.RequireApproval)
                                        {
                                            item.IsFlaggedForEpiReview = true;
                                            item.Status = TestOrderStatus.WaitingForProviderReview;
                                        }
                                        item.EpiProgramKey = p.Key;
                                        item.EpiProgramName = p.Name;
                                    }
                                }
                            }
                        }
                        // Ends the method after the first approval-requiring test, whether or not
                        // a program matched. Unlike the later loop, this path never sets IsPending
                        // or copies questions.
                        return;
                    }
                }
            }

            // check if order has a form, and if it has question fields 
            if (!string.IsNullOrEmpty(item.FormKey))
            {
                var form = this.FormRepo.Get(item.FormKey);
                // An order whose form has question fields gets no further epi processing.
                if (this.FormRepo.HasQuestionFields(item.FormKey))
                {
                    return;
                }
            }

            if (item.EpiQuestions != null && item.EpiQuestions.Any())
            {
                if (!item.IsPending)
                {
                    // An order holding questions that are all unanswered is marked pending, so it
                    // waits in the pending store until answered.
                    if (item.EpiQuestions.All(q => q.UserAnswer == null))
                    {
                        item.IsPending = true;
                    }
                }
            }
            else
            {
                // Reached only when the order has no epi questions, or an empty list, and has not
                // been flagged or reviewed.
                if (!item.IsFlaggedForEpiReview && !item.DateOrderReviewed.HasValue)
                {
                    foreach (EpiProgramInfo p in EpiPrograms.GetAll())
                    {
                        if (!string.IsNullOrEmpty(p.ModelKey))
                        {
                            if (item.ModelKey?.ToUpper() != p.ModelKey.ToUpper())
                            {
                                continue;
                            }
                        }

                        if (p.Tests != null && p.Tests.Any())
                        {
                            if (item.Tests != null)
                            {
                                List<object> testNames = item.Tests.ToList();
                                List<KeyValuePair<string, FlaggedForReview>> flaggedTests = p.Tests.Where(t => t.Value == FlaggedForReview.Flagged).ToList();

                                if (testNames.Any(t => flaggedTests.Any(f => ((string)t).ToUpper() == f.Key.ToUpper())))
                                {
                                    if (p.RequireApproval)
                                    {
                                        item.IsFlaggedForEpiReview = true;
                                        item.Status = TestOrderStatus.WaitingForProviderReview;
                                    }

                                    // A matched order becomes pending even when the program does
                                    // not require approval. CheckIsPending then diverts it to the
                                    // pending store.
                                    item.IsPending = true;
                                    item.EpiProgramKey = p.Key;
                                    item.EpiProgramName = p.Name;

                                    // Questions are copied only when the order's list is null. An
                                    // empty but non-null list is left empty.
                                    if (p.EpiQuestions != null && p.EpiQuestions.Any() && item.EpiQuestions == null)
                                    {
                                        item.EpiQuestions = new List<EpiQuestionInfo>();
                                        foreach (var q in p.EpiQuestions)
                                        {
                                            if (!q.IsDisabled)
                                            {
                                                // Program question keys are upper-cased for the
                                                // lookup. Disabled entries and keys with no stored
                                                // question are skipped. The text and type come from
                                                // the stored question, while required, hidden and
                                                // position come from the program's entry.
                                                var question = this.EpiQuestions.Find(q.QuestionKey.ToUpper());

                                                if (question != null)
                                                {
                                                    item.EpiQuestions.Add(new EpiQuestionInfo
                                                    {
                                                        Key = question.Key,
                                                        QuestionText = question.QuestionText,
                                                        Type = question.Type,
                                                        SelectDataSource = question.SelectDataSource,
                                                        StateCode = question.StateCode,
                                                        IsRequired = q.IsRequired,
                                                        IsHidden = q.IsHidden,
                                                        Index = q.Index,
                                                        BatchFieldIndex = q.BatchFieldIndex
                                                    });
                                                }
                                            }
                                        }
                                    }
                                    // Only the first matching program is applied on this path.
                                    return;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the review decision referenced by ReviewKey. Approved moves an order from
        /// review, Rejected, NotApproved or OnHold to InTransit. Rejected, NotApproved and OnHold
        /// apply only from WaitingForProviderReview. Each date is stamped only once.
        /// </summary>
        private void SetReviewStatus(TestOrderInfo item)
        {
            if (!string.IsNullOrEmpty(item.ReviewKey))
            {
                EpiStatusInfo epiStatus = EpiStatuses.Find(item.ReviewKey);
                if (epiStatus != null)
                {
                    item.ReviewName = epiStatus.Name;
                    item.EpiReviewStatus = epiStatus.Status;

                    if (epiStatus.Status == EpiReviewStatus.Approved)
                    {
                        if (item.Status == TestOrderStatus.WaitingForProviderReview || item.Status == TestOrderStatus.Rejected || item.Status == TestOrderStatus.NotApproved || item.Status == TestOrderStatus.OnHold)
                        {
                            item.Status = TestOrderStatus.InTransit;
                            item.IsFlaggedForEpiReview = false;
                            if (!item.DateOrderApproved.HasValue)
                            {
                                item.DateOrderApproved = DateTime.UtcNow;
                            }
                        }
                    }
                    if (epiStatus.Status == EpiReviewStatus.Rejected)
                    {
                        if (item.Status == TestOrderStatus.WaitingForProviderReview)
                        {
                            item.Status = TestOrderStatus.Rejected;
                            item.IsFlaggedForEpiReview = false;
                            if (!item.DateOrderRejected.HasValue)
                            {
                                item.DateOrderRejected = DateTime.UtcNow;
                            }
                        }
                    }
                    if (epiStatus.Status == EpiReviewStatus.NotApproved)
                    {
                        if (item.Status == TestOrderStatus.WaitingForProviderReview)
                        {
                            item.Status = TestOrderStatus.NotApproved;
                            item.IsFlaggedForEpiReview = false;
                            // NotApproved and OnHold both record their time in DateOrderRejected,
                            // like Rejected.
                            if (!item.DateOrderRejected.HasValue)
                            {
                                item.DateOrderRejected = DateTime.UtcNow;
                            }
                        }
                    }
                    if (epiStatus.Status == EpiReviewStatus.OnHold)
                    {
                        if (item.Status == TestOrderStatus.WaitingForProviderReview)
                        {
                            item.Status = TestOrderStatus.OnHold;
                            item.IsFlaggedForEpiReview = false;
                            if (!item.DateOrderRejected.HasValue)
                            {
                                item.DateOrderRejected = DateTime.UtcNow;
                            }
                        }
                    }
                    // The review date is stamped whenever the status record exists, even if the
                    // status itself did not change, and it stays set on later saves.
                    if (!item.DateOrderReviewed.HasValue)
                    {
                        item.DateOrderReviewed = DateTime.UtcNow;
                    }
                }
            }
        }

        private void FillOrderLabContactInfo(TestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.LabContactKey))
            {
                return;
            }
            // Each Fill method below looks up its linked record by key and copies its details onto
            // the order. A missing record leaves the order's copied fields as they were.
            LabContactInfo labContact = LabContacts.Find(order.LabContactKey);
            if (labContact != null)
            {
                order.FillLabContactInfo(labContact);
            }
        }

        private void FillOrderPhysicianInfo(TestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.PhysicianKey))
            {
                return;
            }

            // Keys beginning with "CNT" are read as contact keys and filled from the contact
            // store. Any other key is read from the physician store.
            if (order.PhysicianKey.StartsWith("CNT"))
            {
                ContactInfo contact = Contacts.Find(order.PhysicianKey);
                if (contact != null)
                {
                    order.FillContactPhysicianDetails(contact);
                }
            }
            else
            {
                PhysicianInfo physician = Physicians.Find(order.PhysicianKey);
                if (physician != null)
                {
                    order.FillPhysicianInfo(physician);
                }
            }
        }

        private void FillOrderSecondaryInsuranceInfo(TestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.SecondaryInsuranceKey))
            {
                return;
            }
            PatientInsuranceInfo patientInsurance = PatientInsurances.Find(order.SecondaryInsuranceKey);
            if (patientInsurance != null)
            {
                order.FillSecondaryInsuranceInfo(patientInsurance);
            }
        }

        private void FillOrderPrimaryInsuranceInfo(TestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.PrimaryInsuranceKey))
            {
                return;
            }
            PatientInsuranceInfo patientInsurance = PatientInsurances.Find(order.PrimaryInsuranceKey);
            if (patientInsurance != null)
            {
                order.FillPrimaryInsuranceInfo(patientInsurance);
            }
        }

        private void FillOrderPatientInfo(TestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.PatientKey))
            {
                return;
            }
            // Falls back to a lookup by the LimsPID field. On a hit, PatientKey is rewritten to
            // the portal key, so later steps and saves use the portal key.
            PatientInfo patient = Patients.Find(order.PatientKey);
            if (patient == null)
            {
                patient = Patients.FetchFirst("LimsPID", order.PatientKey);
                if (patient != null)
                {
                    order.PatientKey = patient.Key;
                }
            }
            if (patient != null)
            {
                order.FillPatientInfo(patient);
            }
        }

        private void FillOrderPublicHealthOfficialInfo(TestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.OfficialKey))
            {
                return;
            }
            // The public health official is looked up in the lab contacts store.
            LabContactInfo publicHealthOfficial = LabContacts.Find(order.OfficialKey);
            if (publicHealthOfficial != null)
            {
                order.FillPublicHealthOfficialInfo(publicHealthOfficial);
            }
        }

        private void FillOrderCollectionFacilityInfo(TestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.CollectionFacilityKey))
            {
                return;
            }
            FacilityInfo collectionFacility = Facilities.Find(order.CollectionFacilityKey);
            if (collectionFacility != null)
            {
                order.FillCollectionFacilityInfo(collectionFacility);
            }
        }

        private void FillOrderFacilityInfo(TestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.FacilityKey))
            {
                return;
            }
            FacilityInfo facility = Facilities.Find(order.FacilityKey);
            if (facility != null)
            {
                order.FillFacilityInfo(facility);
            }
        }

        private void FillOrderContactInfo(TestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.ContactKey))
            {
                return;
            }
            ContactInfo contact = Contacts.Find(order.ContactKey);
            if (contact != null)
            {
                order.FillContactDetails(contact);
            }
        }

        private void FillOrderContactPhysicianInfo(TestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.PhysicianKey))
            {
                return;
            }
            ContactInfo physician = Contacts.Find(order.PhysicianKey);
            if (physician != null)
            {
                order.FillContactPhysicianDetails(physician);
            }
        }

        private void FillLabLocationInfo(TestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.LabLocationKey))
            {
                return;
            }
            LabLocatioInfo labLocation = LabLocations.Find(order.LabLocationKey);
            if (labLocation != null)
            {
                order.FillLabLocationDetails(labLocation);
            }
        }


        /// <summary>
        /// Builds a report-ready copy by round-tripping the order through JSON, so the display
        /// fields added here never touch the original. It resolves test, validity test, drug and
        /// ICD keys to display names.
        /// </summary>
        public TestOrderExt FillTestsInfo(TestOrderInfo order)
        {
            TestOrderExt result = JsonConvert.DeserializeObject<TestOrderExt>(JObject.FromObject(order).ToString());
            if (result.Tests != null && result.Tests.Any())
            {
                // Names and naming conventions are sorted separately, so their positions need not
                // line up per test. Unknown keys yield null entries, which the default string
                // ordering puts first.
                result.TestsNames = result.Tests
                .Select(t => Tests.Find(Convert.ToString(t))?.Name)
                .OrderBy(t => t).ToList();

                result.TestsResults = result.Tests
                .Select(t => Tests.Find(Convert.ToString(t))?.NamingConvention)
                .OrderBy(t => t).ToList();

                // The category comes from a test whose Name equals the order's first entry and
                // that has a non-blank category. Without one, TestInfoCategory stays unset.
                string firstTest = result.Tests.First().ToString();

                IEnumerable<TestInfo> fetchedTests = Tests.Where(t => !string.IsNullOrWhiteSpace(t.Name) && !string.IsNullOrWhiteSpace(t.Category) && t.Name.Equals(firstTest));

                if (fetchedTests != null && fetchedTests.Any())
                {
                    TestInfo fetchedTest = fetchedTests.First();
                    result.TestInfoCategory = fetchedTest.Category;
                }

            }

            if (result.ValidityTests != null && result.ValidityTests.Any())
            {
                result.ValidityTestsNames = result.ValidityTests
                    .Select(t => Tests.Find((string)t)?.Name)
                    .OrderBy(t => t).ToList();

            }

            if (result.Drugs != null && result.Drugs.Any())
            {
                List<string> names = new List<string>();
                // Unknown drug keys are dropped, unlike unknown test keys, which stay as null
                // entries.
                foreach (string d in result.Drugs)
                {
                    DrugInfo drug = Drugs.Find(d);
                    if (drug != null)
                    {
                        names.Add(drug.Name);
                    }
                }

                result.DrugsNames = names.OrderBy(t => t).AsEnumerable();
            }

            if (result.Analytes != null && result.Analytes.Any())
            {
                // Analyte names and results keep the source order, so index i in both lists
                // belongs to the same analyte.
                result.AnalytesNames = result.Analytes
                    .Select(a => a.Name)
                    .ToList();
                result.AnalytesResults = result.Analytes
                    .Select(a => (object)a.Result)
                    .ToList();
            }

            if (result.IcdCodes != null && result.IcdCodes.Any())
            {
                result.IcdCodesNames = result.IcdCodes
                    .Select(t => IcdCodes.Find(t)?.Display)
                    .OrderBy(t => t).ToList();

            }

            return result;
        }

        /// <summary>
        /// Renders the accessioning PDF from an enriched copy of the order and merges any attached
        /// files after it. Each attachment is also stored as its own report. Any failure is logged
        /// and null is returned instead of an exception.
        /// </summary>
        [Hangfire.Queue("pdfqueue")]
        public ReportInfo SendToReporting(TestOrderInfo reportableItem, string unique)
        {
            ReportInfo report = new ReportInfo();
            try
            {
                report.AttachedToEntity = "TestOrder";
                report.AttachedToKey = reportableItem.Key;
                report.AttachedToLimsKey = reportableItem.LimsKey;
                report.DateReceived = DateTime.UtcNow;
                report.FileType = "application/pdf";
                // For unique "TO123" the file is named "TO123-Accessioning.pdf".
                report.Name = unique + "-Accessioning.pdf";
                report.Stamp = DateTime.UtcNow;
                report.TypeOfReport = "Accessioning";

                TestOrderExt order = FillTestsInfo(reportableItem);
                order = FillSecondaryPatient(order);
                order = FillContactsInfo(order);

                if (order.EpiQuestions != null)
                {
                    // Hidden questions are removed only from the rendered copy. The stored order
                    // keeps them.
                    order.EpiQuestions = new List<EpiQuestionInfo>(order.EpiQuestions.Where(q => !q.IsHidden));
                }
                // The template defaults to the upper-cased client code. An order with a model key
                // uses "ModelKey.ClientCode", e.g. "M1.ab". For client code "19" the model key
                // alone is used.
                ReportCreationRequest reportCreationRequest = new ReportCreationRequest()
                {
                    DataObject = order.ExtendObjectProperties(),
                    Template = Settings.ClientCode.ToUpper()
                };

                if (!string.IsNullOrEmpty(reportableItem.ModelKey))
                {
                    reportCreationRequest.Template = reportableItem.ModelKey + "." + Settings.ClientCode;
                }
                if (Settings.ClientCode == "19")
                {
                    if (!string.IsNullOrEmpty(reportableItem.ModelKey))
                    {
                        reportCreationRequest.Template = reportableItem.ModelKey ?? "";
                    }
                }

                // Blocks on the asynchronous PDF call, so this method stays synchronous for its
                // callers.
                report.AttachmentFileBytes = this.Extensions.CreatePdf(reportCreationRequest).GetAwaiter().GetResult();
                if (reportableItem.AttachedFiles?.Any() == true)
                {
                    DownloadReportsRequest downloadRequest = new DownloadReportsRequest();
                    // The generated report goes first in the merge, followed by each attached file
                    // in dictionary order.
                    downloadRequest.DataObjects.Add(report.AttachmentFileBytes);
                    foreach (var file in reportableItem.AttachedFiles)
                    {
                        ReportInfo attachment = new ReportInfo();
                        attachment.AttachedToEntity = EntityName;
                        attachment.AttachedToKey = reportableItem.Key;
                        attachment.AttachmentFileBytes = file.Value;
                        attachment.Name = file.Key;
                        attachment.TypeOfReport = "Attachment";
                        downloadRequest.DataObjects.Add(file.Value);

                        Reports.AddReport(attachment);
                    }
                    report.AttachmentFileBytes = this.Extensions.DownloadPdf(downloadRequest).GetAwaiter().GetResult();
                    // Attachments are emptied on the caller's object after merging, so a later
                    // save of that item does not store the files inline again.
                    reportableItem.AttachedFiles = new Dictionary<string, byte[]>();
                }

                // The stored report returned by AddReport replaces the local object.
                // Repo_AfterAddOrUpdate relies on a non-null result to mark the order.
                report = Reports.AddReport(report);
            }
            catch (Exception e)
            {
                this.Logger.LogError("ERROR: Accessioning Report was not generated.  Please contact support to re generate this report.\n Error: " + e.Message + "\n Order: " + reportableItem.Key + "\n Stack:TestOrderRepository.SendToReporting:\n" + e.StackTrace);
                return null;
            }
            return report;
        }

        /// <summary>
        /// Returns a JSON round-trip copy with the full names of the contacts found, in list order.
        /// Unknown contact keys are dropped.
        /// </summary>
        public TestOrderExt FillContactsInfo(TestOrderExt order)
        {
            TestOrderExt result = JsonConvert.DeserializeObject<TestOrderExt>(JObject.FromObject(order).ToString());

            if (result.Contacts != null && result.Contacts.Any())
            {
                result.ContactNames = new List<string>();
                foreach (string d in result.Contacts)
                {
                    ContactInfo fetchedContact = Contacts.Find(d);
                    if (fetchedContact != null)
                    {
                        result.ContactNames.Add(fetchedContact.FullName);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Same flow as SendToReporting, but the file is named "-Corrected.pdf" and contact names
        /// are not filled. TypeOfReport stays "Accessioning".
        /// </summary>
        [Hangfire.Queue("pdfqueue")]
        public ReportInfo SendToReportingCorrection(TestOrderInfo reportableItem, string unique)
        {
            ReportInfo report = new ReportInfo();
            try
            {
                report.AttachedToEntity = "TestOrder";
                report.AttachedToKey = reportableItem.Key;
                report.AttachedToLimsKey = reportableItem.LimsKey;
                report.DateReceived = DateTime.UtcNow;
                report.FileType = "application/pdf";
                report.Name = unique + "-Corrected.pdf";
                report.Stamp = DateTime.UtcNow;
                report.TypeOfReport = "Accessioning";

                TestOrderExt order = FillTestsInfo(reportableItem);
                order = FillSecondaryPatient(order);
                if (order.EpiQuestions != null)
                {
                    order.EpiQuestions = new List<EpiQuestionInfo>(order.EpiQuestions.Where(q => !q.IsHidden));
                }


                ReportCreationRequest reportCreationRequest = new ReportCreationRequest()
                {
                    DataObject = order.ExtendObjectProperties(),
                    Template = Settings.ClientCode.ToUpper()
                };
                if (!string.IsNullOrEmpty(reportableItem.ModelKey))
                {
                    reportCreationRequest.Template = reportableItem.ModelKey + "." + Settings.ClientCode;
                }
                if (Settings.ClientCode == "19")
                {
                    if (!string.IsNullOrEmpty(reportableItem.ModelKey))
                    {
                        reportCreationRequest.Template = reportableItem.ModelKey ?? "";
                    }
                }

                report.AttachmentFileBytes = this.Extensions.CreatePdf(reportCreationRequest).GetAwaiter().GetResult();

                if (reportableItem.AttachedFiles?.Any() == true)
                {
                    DownloadReportsRequest downloadRequest = new DownloadReportsRequest();
                    downloadRequest.DataObjects.Add(report.AttachmentFileBytes);
                    foreach (var file in reportableItem.AttachedFiles)
                    {
                        ReportInfo attachment = new ReportInfo();
                        attachment.AttachedToEntity = EntityName;
                        attachment.AttachedToKey = reportableItem.Key;
                        attachment.AttachmentFileBytes = file.Value;
                        attachment.Name = file.Key;
                        attachment.TypeOfReport = "Attachment";
                        downloadRequest.DataObjects.Add(file.Value);

                        Reports.AddReport(attachment);
                    }
                    report.AttachmentFileBytes = this.Extensions.DownloadPdf(downloadRequest).GetAwaiter().GetResult();
                    reportableItem.AttachedFiles = new Dictionary<string, byte[]>();
                }
                // The value returned by AddReport is not used here, so the method returns the
                // locally built report object.
                Reports.AddReport(report);
            }
            catch (Exception e)
            {
                this.Logger.LogError("ERROR: Correction Accessioning Report was not generated.  Please contact support to re generate this report.\n Error: " + e.Message + "\n Order: " + reportableItem.Key + "\n Stack:TestOrderRepository.SendToReportingCorrection:\n" + e.StackTrace);
                return null;
            }
            return report;
        }
        /// <summary>
        /// Changes and returns the same object it is given; no copy is made.
        /// </summary>
        private TestOrderExt FillSecondaryPatient(TestOrderExt order)
        {
            if (!string.IsNullOrEmpty(order.SecondaryPatientKey))
            {
                PatientInfo patient = Patients.Find(order.SecondaryPatientKey);
                if (patient != null)
                {
                    order.FillSecondaryPatientDetails(patient);
                    return order;
                }
            }

            return order;
        }

        /// <summary>
        /// Sends the corrected report to the new-order address configured for the order's model
        /// key. Nothing is sent without a model key, a mapping or a non-empty address.
        /// </summary>
        public async Task SendTestOrderAmendedEmail(TestOrderInfo testOrder, UserInfo user, ReportInfo report)
        {
            if (string.IsNullOrEmpty(testOrder.ModelKey))
            {
                return;
            }

            var portalInformation = LoginPageRepo.Get();

            if (portalInformation.NewOrderEmails != null && portalInformation.NewOrderEmails.Any() && portalInformation.NewOrderEmails.ContainsKey(testOrder.ModelKey))
            {
                var newOrderEmailAddress = portalInformation.NewOrderEmails[testOrder.ModelKey];

                if (!string.IsNullOrEmpty(newOrderEmailAddress))
                {
                    TestOrderExt toe = FillTestsInfo(testOrder);
                    toe = FillSecondaryPatient(toe);

                    JObject parameters = JObject.FromObject(toe.ExtendObjectProperties());

                    var attachments = new Dictionary<string, byte[]>
                    {
                        { report.Name, report.AttachmentFileBytes }
                    };

                    // The corrected PDF travels in the template parameters under AttachedFiles,
                    // keyed by the report's file name.
                    parameters["AttachedFiles"] = JObject.FromObject(attachments);

                    EmailSendRequest request = new EmailSendRequest()
                    {
                        Subject = "LabWebPortal " + Settings.ClientCode,
                        Template = "AmendedTestOrderEmail." + Settings.ClientCode + ".txt",
                        ToEmail = newOrderEmailAddress,
                        ToFull = newOrderEmailAddress,
                        Parameters = parameters.ToObject<Dictionary<string, object>>()
                    };

                    await Extensions.SendEmail(request);
                }
            }
        }

        /// <summary>
        /// Sends the cancellation to the configured cancel address, with the acting user's fields
        /// and the order as parameters. It does nothing if no address is configured or no user is
        /// given.
        /// </summary>
        public async Task SendTestOrderCanceledEmail(TestOrderInfo testOrder, UserInfo user)
        {
            var portalInformation = LoginPageRepo.Get();

            if (string.IsNullOrEmpty(portalInformation.CancelOrderEmailAddress))
            {
                return;
            }

            if (user == null)
            {
                return;
            }

            JObject parameters = new JObject();
            if (user != null)
            {
                parameters = JObject.FromObject(user);
            }

            parameters.Add("testOrder", JObject.FromObject(testOrder));

            EmailSendRequest request = new EmailSendRequest()
            {
                Subject = Settings.ClientCode + ": Order Canceled",
                Template = "TestOrderCanceledEmail." + Settings.ClientCode + ".txt",
                ToEmail = portalInformation.CancelOrderEmailAddress,
                ToFull = user?.AddressingName,
                Parameters = parameters.ToObject<Dictionary<string, object>>()
            };

            await Extensions.SendEmail(request).ConfigureAwait(false);
        }

        /// <summary>
        /// Notifies the errored-order address that an order which had errored while pending has now
        /// been submitted.
        /// </summary>
        public async Task SendErroredOrderSubmittedEmail(TestOrderInfo testOrder, UserInfo user)
        {
            var portalInformation = LoginPageRepo.Get();

            if (string.IsNullOrEmpty(portalInformation.ErroredOrderEmailAddress))
            {
                return;
            }

            if (user == null)
            {
                return;
            }

            JObject parameters = new JObject();
            if (user != null)
            {
                parameters = JObject.FromObject(user);
            }

            parameters.Add("testOrder", JObject.FromObject(testOrder));

            EmailSendRequest request = new EmailSendRequest()
            {
                Subject = Settings.ClientCode + ": Errored Order Submitted",
                Template = "ErroredOrderSubmitedEmail." + Settings.ClientCode + ".txt",
                ToEmail = portalInformation.ErroredOrderEmailAddress,
                ToFull = portalInformation.ErroredOrderEmailAddress,
                Parameters = parameters.ToObject<Dictionary<string, object>>()
            };

            await Extensions.SendEmail(request).ConfigureAwait(false);
        }

        /// <summary>
        /// Approval emails are gated by SendEmailOnEpiApproval and up to three are sent. The
        /// creator is emailed if the acting user is active. Any custom Approved recipients set for
        /// the order's model are emailed. The lab facility is emailed if that setting is on.
        /// </summary>
        public async Task SendTestOrderApprovedEmail(TestOrderInfo testOrder, UserInfo user)
        {
            var portalInformation = LoginPageRepo.Get();

            if (!portalInformation.SendEmailOnEpiApproval)
            {
                return;
            }

            if (user == null)
            {
                return;
            }

            JObject parameters = new JObject();
            if (user != null)
            {
                parameters = JObject.FromObject(user);
            }

            parameters.Add("testOrder", JObject.FromObject(testOrder));

            // The active check is made on the acting user, while the recipient is the order's
            // creator.
            if (user.Status == UserStatus.Active)
            {
                EmailSendRequest request = new EmailSendRequest()
                {
                    Subject = Settings.ClientCode + ": Order Approved",
                    Template = "TestOrderApprovedEmail." + Settings.ClientCode + ".txt",
                    ToEmail = testOrder.CreatedByEmail,
                    ToFull = testOrder?.CreatedByName,
                    Parameters = parameters.ToObject<Dictionary<string, object>>()
                };

                await Extensions.SendEmail(request).ConfigureAwait(false);
            }

            if (portalInformation.OrderNotifications != null)
            {
                var approved = portalInformation.OrderNotifications.Where(n => n.Action == OrderNotification.Approved);
                foreach (var approvedOrder in approved)
                {
                    if (approvedOrder.ModelKey == testOrder.ModelKey)
                    {
                        if (approvedOrder.Recepient == OrderNotificationRecepient.Custom)
                        {
                            EmailSendRequest request = new EmailSendRequest()
                            {
                                Subject = Settings.ClientCode + ": Order Approved",
                                Template = "TestOrderApprovedCustomEmail." + Settings.ClientCode + ".txt",
                                ToEmail = approvedOrder.Email,
                                ToFull = approvedOrder.Email,
                                Parameters = parameters.ToObject<Dictionary<string, object>>()
                            };

                            await Extensions.SendEmail(request).ConfigureAwait(false);
                        }
                    }
                }
            }
            // The facility check is the last step, so returning on a missing facility or address
            // skips nothing else.
            if (portalInformation.SendEmailOnEpiApprovalToTheLab)
            {
                FacilityInfo facility = Facilities.Find(testOrder.FacilityKey);
                if (facility == null)
                {
                    return;
                }

                if (string.IsNullOrEmpty(facility.Email))
                {
                    return;
                }

                EmailSendRequest request = new EmailSendRequest()
                {
                    Subject = Settings.ClientCode + ": Order Approved",
                    Template = "TestOrderApprovedEmailToTheLab." + Settings.ClientCode + ".txt",
                    ToEmail = facility.Email,
                    ToFull = facility?.Name,
                    Parameters = parameters.ToObject<Dictionary<string, object>>()
                };

                await Extensions.SendEmail(request).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Emails the creator about a rejection and, when enabled, the lab facility, using the
        /// facility-side template shared with the not-approved email.
        /// </summary>
        public async Task SendTestOrderRejectedEmail(TestOrderInfo testOrder, UserInfo user)
        {
            var portalInformation = LoginPageRepo.Get();

            if (!portalInformation.SendEmailOnEpiApproval)
            {
                return;
            }

            if (user == null)
            {
                return;
            }

            JObject parameters = new JObject();
            if (user != null)
            {
                parameters = JObject.FromObject(user);
            }

            parameters.Add("testOrder", JObject.FromObject(testOrder));

            if (user.Status == UserStatus.Active)
            {
                EmailSendRequest request = new EmailSendRequest()
                {
                    Subject = Settings.ClientCode + ": Order Rejected",
                    Template = "TestOrderRejectedEmail." + Settings.ClientCode + ".txt",
                    ToEmail = testOrder.CreatedByEmail,
                    ToFull = testOrder?.CreatedByName,
                    Parameters = parameters.ToObject<Dictionary<string, object>>()
                };

                await Extensions.SendEmail(request).ConfigureAwait(false);
            }

            if (portalInformation.SendEmailOnEpiApprovalToTheLab)
            {
                FacilityInfo facility = Facilities.Find(testOrder.FacilityKey);
                if (facility == null)
                {
                    return;
                }

                if (string.IsNullOrEmpty(facility.Email))
                {
                    return;
                }

                EmailSendRequest request = new EmailSendRequest()
                {
                    Subject = Settings.ClientCode + ": Order Not Approved",
                    Template = "TestOrderNotApprovedEmailToTheLab." + Settings.ClientCode + ".txt",
                    ToEmail = facility.Email,
                    ToFull = facility?.Name,
                    Parameters = parameters.ToObject<Dictionary<string, object>>()
                };

                await Extensions.SendEmail(request).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Same shape as the rejected email, with not-approved templates for both the creator and
        /// the lab facility.
        /// </summary>
        public async Task SendTestOrderNotApprovedEmail(TestOrderInfo testOrder, UserInfo user)
        {
            var portalInformation = LoginPageRepo.Get();

            if (!portalInformation.SendEmailOnEpiApproval)
            {
                return;
            }

            if (user == null)
            {
                return;
            }

            JObject parameters = new JObject();
            if (user != null)
            {
                parameters = JObject.FromObject(user);
            }

            parameters.Add("testOrder", JObject.FromObject(testOrder));

            if (user.Status == UserStatus.Active)
            {
                EmailSendRequest request = new EmailSendRequest()
                {
                    Subject = Settings.ClientCode + ": Order Not Approved",
                    Template = "TestOrderNotApprovedEmail." + Settings.ClientCode + ".txt",
                    ToEmail = testOrder.CreatedByEmail,
                    ToFull = testOrder?.CreatedByName,
                    Parameters = parameters.ToObject<Dictionary<string, object>>()
                };

                await Extensions.SendEmail(request).ConfigureAwait(false);
            }

            if (portalInformation.SendEmailOnEpiApprovalToTheLab)
            {
                FacilityInfo facility = Facilities.Find(testOrder.FacilityKey);
                if (facility == null)
                {
                    return;
                }

                if (string.IsNullOrEmpty(facility.Email))
                {
                    return;
                }

                EmailSendRequest request = new EmailSendRequest()
                {
                    Subject = Settings.ClientCode + ": Order Not Approved",
                    Template = "TestOrderNotApprovedEmailToTheLab." + Settings.ClientCode + ".txt",
                    ToEmail = facility.Email,
                    ToFull = facility?.Name,
                    Parameters = parameters.ToObject<Dictionary<string, object>>()
                };

                await Extensions.SendEmail(request).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Emails only the creator, with no lab-facility copy.
        /// </summary>
        public async Task SendTestOrderEpiOnHoldEmail(TestOrderInfo testOrder, UserInfo user)
        {
            var portalInformation = LoginPageRepo.Get();

            if (!portalInformation.SendEmailOnEpiApproval)
            {
                return;
            }

            if (user == null)
            {
                return;
            }

            JObject parameters = new JObject();
            if (user != null)
            {
                parameters = JObject.FromObject(user);
            }

            parameters.Add("testOrder", JObject.FromObject(testOrder));

            if (user.Status == UserStatus.Active)
            {
                EmailSendRequest request = new EmailSendRequest()
                {
                    Subject = Settings.ClientCode + ": Order On Hold",
                    Template = "TestOrderEpiOnHoldEmail." + Settings.ClientCode + ".txt",
                    ToEmail = testOrder.CreatedByEmail,
                    ToFull = testOrder?.CreatedByName,
                    Parameters = parameters.ToObject<Dictionary<string, object>>()
                };

                await Extensions.SendEmail(request).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends one review request to every active user who holds a role covering any of the
        /// order's tests and whose EpiState equals the order's facility state. All addresses are
        /// joined with ";" into a single email, which is still sent with an empty address list when
        /// nobody matches.
        /// </summary>
        public async Task SendTestOrderPendingReviewEmail(TestOrderInfo testOrder, UserInfo user)
        {
            var portalInformation = LoginPageRepo.Get();
            if (!portalInformation.SendEmailOnEpiApproval)
            {
                return;
            }

            if (user == null)
            {
                return;
            }

            JObject parameters = new JObject();
            if (user != null)
            {
                parameters = JObject.FromObject(user);
            }

            parameters.Add("testOrder", JObject.FromObject(testOrder));

            // find all roles who have tests
            IEnumerable<RoleInfo> roles = Roles.GetAll().Where(r => r.EpiTests.Any(t => testOrder.Tests.Contains(t)));

            // find all users who are assigned to the roles
            IEnumerable<UserInfo> users = Users.GetAll().Where(u => u.Roles != null && roles.Any(r => u.Roles.Contains(r.Key)) && u.EpiState == testOrder.FacilityState && u.Status == UserStatus.Active);

            string template = "TestOrderPendingReviewEmail." + Settings.ClientCode + ".txt";

            // The first role with a template name sets the template. If role R2 covers test B and
            // names "X", an order for B uses "X.<client code>.txt".
            if (roles.Any())
            {
                var rewievTemplate = roles.FirstOrDefault(r => !string.IsNullOrEmpty(r.EpiEmailTemplateName))?.EpiEmailTemplateName;

                if (!string.IsNullOrEmpty(rewievTemplate))
                {
                    template = rewievTemplate + "." + Settings.ClientCode + ".txt";
                }
            }

            EmailSendRequest request = new EmailSendRequest()
            {
                Subject = Settings.ClientCode + ": Order for review",
                Template = template,
                ToEmail = string.Join(";", users.Select(u => u.EmailAddress)),
                Parameters = parameters.ToObject<Dictionary<string, object>>()
            };

            await Extensions.SendEmail(request).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends both the stored and the new order to the errored-order address when the submitting
        /// facility changes.
        /// </summary>
        public async Task SendTestOrderFacilityChangedEmail(UserInfo user, TestOrderInfo originalOrder, TestOrderInfo newOrder)
        {
            var portalInformation = LoginPageRepo.Get();

            if (string.IsNullOrEmpty(portalInformation.ErroredOrderEmailAddress))
            {
                return;
            }

            if (user == null)
            {
                return;
            }

            JObject parameters = new JObject();
            if (user != null)
            {
                parameters = JObject.FromObject(user);
            }

            parameters.Add("originalOrder", JObject.FromObject(originalOrder));
            parameters.Add("newOrder", JObject.FromObject(newOrder));
            var template = "TestOrderFacilityChangedEmail." + Settings.ClientCode + ".txt";

            EmailSendRequest request = new EmailSendRequest()
            {
                Subject = Settings.ClientCode + ": Submitter Facility Changed",
                Template = template,
                ToEmail = portalInformation.ErroredOrderEmailAddress,
                Parameters = parameters.ToObject<Dictionary<string, object>>()
            };

            await Extensions.SendEmail(request).ConfigureAwait(false);
        }

        /// <summary>
        /// Mirror of the canceled email, sent when an order goes from Canceled back to InTransit.
        /// </summary>
        public async Task SendTestOrderUncanceledEmail(TestOrderInfo testOrder, UserInfo user)
        {
            var portalInformation = LoginPageRepo.Get();

            if (string.IsNullOrEmpty(portalInformation.CancelOrderEmailAddress))
            {
                return;
            }

            if (user == null)
            {
                return;
            }

            JObject parameters = new JObject();
            if (user != null)
            {
                parameters = JObject.FromObject(user);
            }

            parameters.Add("testOrder", JObject.FromObject(testOrder));

            EmailSendRequest request = new EmailSendRequest()
            {
                Subject = Settings.ClientCode + ": Order Uncanceled",
                Template = "TestOrderUncanceledEmail." + Settings.ClientCode + ".txt",
                ToEmail = portalInformation.CancelOrderEmailAddress,
                ToFull = user?.AddressingName,
                Parameters = parameters.ToObject<Dictionary<string, object>>()
            };

            await Extensions.SendEmail(request).ConfigureAwait(false);
        }

        /// <summary>
        /// Lists the user's old in-transit order keys as one comma-separated parameter, e.g. "A,
        /// B". Inactive users get nothing.
        /// </summary>
        public async Task SendOldInTransitOrdersEmail(UserInfo user, List<string> keys)
        {
            if (user == null)
            {
                return;
            }

            JObject parameters = new JObject();
            if (user != null)
            {
                parameters = JObject.FromObject(user);
            }

            parameters["OrderKeys"] = string.Join(", ", keys);

            if (user.Status == UserStatus.Active)
            {
                EmailSendRequest request = new EmailSendRequest()
                {
                    Subject = Settings.ClientCode + ": Orders In Transit Older Than 7 Days",
                    Template = "OldInTransitOrdersEmail." + Settings.ClientCode + ".txt",
                    ToEmail = user.EmailAddress,
                    ToFull = user?.AddressingName,
                    Parameters = parameters.ToObject<Dictionary<string, object>>()
                };

                await Extensions.SendEmail(request).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends the new-order email to the model's configured address, then to every address set
        /// for one of the order's tests. Both lookups need a model key.
        /// </summary>
        public async Task SendEmail(TestOrderInfo reportableItem, ReportInfo report)
        {
            if (string.IsNullOrEmpty(reportableItem.ModelKey))
            {
                return;
            }

            var portalInformation = LoginPageRepo.Get();

            if (portalInformation.NewOrderEmails != null && portalInformation.NewOrderEmails.Any() && portalInformation.NewOrderEmails.ContainsKey(reportableItem.ModelKey))
            {
                var newOrderEmailAddress = portalInformation.NewOrderEmails[reportableItem.ModelKey];
                await SendNewOrderEmail(reportableItem, report, newOrderEmailAddress);
            }

            if (portalInformation.NewOrderTestsEmails != null && portalInformation.NewOrderTestsEmails.Any())
            {
                // The model key must match exactly, but test names match case-insensitively.
                var testSettings = portalInformation.NewOrderTestsEmails.Where(o => o.ModelKey.Equals(reportableItem.ModelKey));
                if (testSettings.Any())
                {
                    var applicableSettings = testSettings.Where(setting => reportableItem.Tests.Any(test => string.Equals((string)test, setting.Test, StringComparison.InvariantCultureIgnoreCase)));

                    // Addresses are deduplicated as exact strings, so two test settings with the
                    // same address send one email. An address that is also the model address still
                    // gets a second email.
                    List<string> uniqueEmailAddresses = new List<string>();
                    foreach (var item in applicableSettings)
                    {
                        if (!uniqueEmailAddresses.Contains(item.Email))
                        {
                            uniqueEmailAddresses.Add(item.Email);
                        }
                    }

                    foreach (var newOrderEmailAddress in uniqueEmailAddresses)
                    {
                        await SendNewOrderEmail(reportableItem, report, newOrderEmailAddress);
                    }

                }
            }
        }

        /// <summary>
        /// Creates a time-limited share of the report for the address and emails the share key,
        /// password and comment along with the order's display fields. An empty address sends
        /// nothing.
        /// </summary>
        private async Task SendNewOrderEmail(TestOrderInfo reportableItem, ReportInfo report, string newOrderEmailAddress)
        {
            if (!string.IsNullOrEmpty(newOrderEmailAddress))
            {
                TestOrderExt toe = FillTestsInfo(reportableItem);
                toe = FillSecondaryPatient(toe);

                SharedReportsInfo sharedReport = ShareReportToUser(report, newOrderEmailAddress);

                JObject parameters = JObject.FromObject(toe.ExtendObjectProperties());
                parameters.Add("ShareReportPassword", sharedReport.Password);
                parameters.Add("ShareReportComment", sharedReport.Comment);
                parameters.Add("ShareReportKey", sharedReport.Key);

                EmailSendRequest request = new EmailSendRequest()
                {
                    Subject = "LabWebPortal " + Settings.ClientCode,
                    Template = "NewTestOrderEmail." + Settings.ClientCode + ".txt",
                    ToEmail = newOrderEmailAddress,
                    ToFull = newOrderEmailAddress,
                    Parameters = parameters.ToObject<Dictionary<string, object>>()
                };

                await Extensions.SendEmail(request);
            }
        }

        /// <summary>
        /// The share is keyed to the address given as user name. It expires after the portal's
        /// share minutes, measured from the local time and then converted to UTC.
        /// </summary>
        public SharedReportsInfo ShareReportToUser(ReportInfo report, string userName)
        {
            SharedReportsInfo sharedReport = new SharedReportsInfo();
            sharedReport.SharedToUser = userName;
            sharedReport.SharedToEmails = new List<string>() { userName };
            sharedReport.ReportKeys = new List<string> { report.Key };
            sharedReport.Expired = DateTime.Now.AddMinutes(LoginPageRepo.Get().ShareReportToUserExpireMinutes).ToUniversalTime();
            // The password is the first 12 of the 32 hex digits that a new GUID gives in "N"
            // format.
            sharedReport.Password = Guid.NewGuid().ToString("N").Substring(0, 12);

            Reports.AddSharedReport(sharedReport);
            return sharedReport;
        }

        /// <summary>
        /// Only email notifications are handled. Any other type returns without changing the
        /// notification's status.
        /// </summary>
        public void SendNotification(NotificationInfo notification)
        {
            switch (notification.Type)
            {
                case NotificationType.Email:
                    this.SendNotificationEmail(notification);
                    break;
                default:
                    break;
            }
        }

        public void SendSummaryNotification(NotificationInfo notification)
        {
            switch (notification.Type)
            {
                case NotificationType.Email:
                    this.SendSummaryNotificationEmail(notification);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Emails the received-in-lab notification. Each failed lookup (preference, user, order,
        /// report) sets the status to Error and stops. After the main send, the third-party
        /// recipients allowed for this preference also get a shared-report email each.
        /// </summary>
        private void SendNotificationEmail(NotificationInfo notification)
        {
            JObject parameters = new JObject();
            NotificationPreferenceInfo setting = NotificationPreferences.Find(notification.NotificationPreferenceKey);
            if (setting == null)
            {
                notification.Status = NotificationStatus.Error;
                return;
            }

            // A preference tied to a user sends to that user's address, which must belong to an
            // active user. Otherwise the notification's existing SendTo is used.
            if (!string.IsNullOrEmpty(setting.UserKey))
            {
                UserInfo user = Users.Find(setting.UserKey);
                if (user == null)
                {
                    notification.Status = NotificationStatus.Error;
                    return;
                }
                if (user.Status != UserStatus.Active)
                {
                    notification.Status = NotificationStatus.Error;
                    return;
                }
                parameters = JObject.FromObject(user);
                notification.SendTo = user.EmailAddress;
            }

            if (!notification.AttachedToEntities.ContainsKey("testOrder"))
            {
                notification.Status = NotificationStatus.Error;
                return;
            }

            TestOrderInfo testOrder = Find(notification.AttachedToEntities["testOrder"]);
            if (testOrder == null)
            {
                notification.Status = NotificationStatus.Error;
                return;
            }

            parameters.Add("TestOrder", JObject.FromObject(testOrder));

            // A notification needs a "reporting" entry to send. The received-in-lab notifications
            // queued above carry the order's accessioning report.
            if (!notification.AttachedToEntities.ContainsKey("reporting"))
            {
                notification.Status = NotificationStatus.Error;
                return;
            }

            ReportInfo report = Reports.Find(notification.AttachedToEntities["reporting"]);
            if (report == null)
            {
                notification.Status = NotificationStatus.Error;
                return;
            }

            parameters.Add("Reporting", JObject.FromObject(report));

            EmailSendRequest request = new EmailSendRequest()
            {
                Template = notification.Template ?? "NotificationEmail." + Settings.ClientCode + ".txt",
                ToEmail = notification.SendTo,
                ToFull = notification.SendTo,
                Parameters = parameters.ToObject<Dictionary<string, object>>()
            };

            // Status is set to Closed before sending, so only an exception from the send below
            // changes the outcome.
            notification.Status = NotificationStatus.Closed;
            // The send is waited for, so a failed send throws to the caller, which marks the
            // notification Failed.
            this.Extensions.SendEmail(request).GetAwaiter().GetResult();

            // Each third-party send is started without being awaited.
            foreach (var item in GetRecipients(setting, testOrder))
            {
                this.SendNotificationEmailToThirdParty(testOrder, item);
            }
        }

        /// <summary>
        /// Emails a digest of order keys submitted in the last 24 hours and the order keys of Final
        /// reports received in the last 24 hours. The failure and recipient rules match
        /// SendNotificationEmail.
        /// </summary>
        private void SendSummaryNotificationEmail(NotificationInfo notification)
        {
            JObject parameters = new JObject();
            NotificationPreferenceInfo setting = NotificationPreferences.Find(notification.NotificationPreferenceKey);
            if (setting == null)
            {
                notification.Status = NotificationStatus.Error;
                return;
            }

            if (!string.IsNullOrEmpty(setting.UserKey))
            {
                UserInfo user = Users.Find(setting.UserKey);
                if (user == null)
                {
                    notification.Status = NotificationStatus.Error;
                    return;
                }
                if (user.Status != UserStatus.Active)
                {
                    notification.Status = NotificationStatus.Error;
                    return;
                }
                parameters = JObject.FromObject(user);
                notification.SendTo = user.EmailAddress;
            }

            var orders = Lookup(new List<FieldFilterInfo>()
                {
                    new FieldFilterInfo()
                    {
                        FieldName = "DateSubmitted",
                        Operator = ConditionOperator.GreatherThanEqual,
                        Values = new List<object>() { DateTime.UtcNow.AddDays(-1) }
                    }
                });
            var orderKeys = orders.Select(o => o.Key);
            var reports = Reports.Lookup(new List<FieldFilterInfo>()
                {
                    new FieldFilterInfo()
                    {
                        FieldName = "DateReceived",
                        Operator = ConditionOperator.GreatherThanEqual,
                        Values = new List<object>() { DateTime.UtcNow.AddDays(-1) }
                    },
                    new FieldFilterInfo()
                    {
                        FieldName = "TypeOfReport",
                        Operator = ConditionOperator.Equal,
                        Values = new List<object>() { "Final" }
                    }
                });
            // An order with several Final reports in the window appears several times, e.g. "A, A,
            // B".
            var reportsKeys = reports.Select(r => r.AttachedToKey);

            parameters.Add("Orders", string.Join(", ", orderKeys));
            parameters.Add("Reports", string.Join(", ", reportsKeys));

            EmailSendRequest request = new EmailSendRequest()
            {
                Template = "NotificationSummaryEmail." + Settings.ClientCode + ".txt",
                ToEmail = notification.SendTo,
                ToFull = notification.SendTo,
                Parameters = parameters.ToObject<Dictionary<string, object>>()
            };

            // As in SendNotificationEmail, status is set to Closed first and a failed send throws
            // to the caller.
            notification.Status = NotificationStatus.Closed;
            this.Extensions.SendEmail(request).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The caller does not await the returned task, so exceptions here, such as a missing last
        /// report, do not reach the caller.
        /// </summary>
        private async Task SendNotificationEmailToThirdParty(TestOrderInfo testOrder, Tuple<string, string> recipient)
        {
            SharedReportsInfo sharedReport = new SharedReportsInfo();
            // Shares the order's most recent report. The expiry uses
            // Settings.ShareReportExpireMinutes, not the portal value that ShareReportToUser uses.
            var report = Reports.GetLastInfo(testOrder.Key);
            sharedReport.ReportKeys.Add(report.Key);
            sharedReport.SharedToEmails = new List<string>() { recipient.Item1 };
            sharedReport.Comment = "Notification";
            sharedReport.Expired = DateTime.Now.AddMinutes(Settings.ShareReportExpireMinutes).ToUniversalTime();
            sharedReport.Password = Guid.NewGuid().ToString("N").Substring(0, 12);

            Reports.AddSharedReport(sharedReport);

            // The parameters are the order's fields plus the share's key, password, comment and
            // sharer fields, which are read after AddSharedReport.
            JObject parameters = JObject.FromObject(testOrder);
            parameters.Add("ShareReportPassword", sharedReport.Password);
            parameters.Add("ShareReportComment", sharedReport.Comment);
            parameters.Add("ShareReportKey", sharedReport.Key);
            parameters.Add("SharedByUserKey", sharedReport.SharedByUserKey);
            parameters.Add("SharedByUserName", sharedReport.SharedByUserName);

            EmailSendRequest request = new EmailSendRequest()
            {
                Subject = "LabWebPortal " + Settings.ClientCode,
                Template = "NotificationEmailToThirdParty." + Settings.ClientCode + ".txt",
                ToEmail = recipient.Item1,
                ToFull = recipient.Item1,
                Parameters = parameters.ToObject<Dictionary<string, object>>()
            };

            await Extensions.SendEmail(request);
        }

        /// <summary>
        /// A recipient type is included only when the portal allows it, the preference lists it,
        /// and the order has that address. An empty allow-list returns no one. Contact maps to
        /// OfficialEmail and OrderContact to LabContactEmail.
        /// </summary>
        private List<Tuple<string /*email*/, string /*type of recipient*/>> GetRecipients(NotificationPreferenceInfo setting, TestOrderInfo testOrder)
        {
            List<Tuple<string, string>> recipients = new List<Tuple<string, string>>();

            var allowedRecipients = LoginPageRepo.Get().AllowedRecipients ?? new Dictionary<TestOrderRecipient, string>();

            // Only the keys of the allow-list are checked; its values are not read here.
            if (!allowedRecipients.Any())
            {
                return recipients;
            }

            if (setting.Recipients != null)
            {
                // The same address can appear twice when two order fields hold it, and each entry
                // leads to its own email.
                if (setting.Recipients.Contains(TestOrderRecipient.Facility) && allowedRecipients.ContainsKey(TestOrderRecipient.Facility) && !string.IsNullOrEmpty(testOrder.FacilityEmail))
                {
                    recipients.Add(new Tuple<string, string>(testOrder.FacilityEmail, TestOrderRecipient.Facility.EnumToString()));
                }
                if (setting.Recipients.Contains(TestOrderRecipient.CollectionFacility) && allowedRecipients.ContainsKey(TestOrderRecipient.CollectionFacility) && !string.IsNullOrEmpty(testOrder.CollectionFacilityEmail))
                {
                    recipients.Add(new Tuple<string, string>(testOrder.CollectionFacilityEmail, TestOrderRecipient.CollectionFacility.EnumToString()));
                }
                if (setting.Recipients.Contains(TestOrderRecipient.Contact) && allowedRecipients.ContainsKey(TestOrderRecipient.Contact) && !string.IsNullOrEmpty(testOrder.OfficialEmail))
                {
                    recipients.Add(new Tuple<string, string>(testOrder.OfficialEmail, TestOrderRecipient.Contact.EnumToString()));
                }
                if (setting.Recipients.Contains(TestOrderRecipient.OrderContact) && allowedRecipients.ContainsKey(TestOrderRecipient.OrderContact) && !string.IsNullOrEmpty(testOrder.LabContactEmail))
                {
                    recipients.Add(new Tuple<string, string>(testOrder.LabContactEmail, TestOrderRecipient.OrderContact.EnumToString()));
                }
            }

            return recipients;
        }
    }
}
