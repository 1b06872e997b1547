/*
 * Stores environmental sample records and enriches them around each save. Before a save,
 * Repo_BeforeAddOrUpdate blocks certain re-submissions, stamps the submission time, and copies
 * form, test code, status translation, creator, facility, patient and physician data onto the
 * record. After a non-pending save, an accessioning PDF is built from an extended JSON copy of the
 * sample (FillTestsInfo), and the sample is saved again with its report flag set. Public helpers
 * build per-patient result trends and send single-sample and daily-summary emails. All
 * collaborating repositories and services are resolved from Services on every access rather than
 * held in fields.
 */
using ALDANIX.Business;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Entity.Environmental;
using ALDANIX.Business.Enums;
using ALDANIX.Business.EventArgs;
using ALDANIX.Business.Notifications;
using ALDANIX.Business.Request;
using ALDANIX.Business.Translation;
using ALDANIX.Repository.quaroMex.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALDANIX.Repository.quaroMex.Environmental
{
    /// <summary>
    /// Repository of SampleInfo records whose base-class hooks (AfterStartup, BeforeAddOrUpdate,
    /// AfterAddOrUpdate) are overridden to run the enrichment and reporting steps below.
    /// </summary>
    public class SampleRepository : Repository<SampleInfo>
    {

        /// <summary>
        /// Report-only shape of a sample, created by FillTestsInfo from a JSON round trip so the
        /// stored SampleInfo is not changed; it adds the flattened per-test rows and the list of
        /// top-level test names.
        /// </summary>
        class SampleInfoExt : SampleInfo
        {
            public List<SampleTestInfoExt> SampleTests { get; set; }

            public List<string> SampleTestsNames { get; set; }
        }

        /// <summary>
        /// One row of the accessioning report's test table; it carries the catalogue fields copied
        /// from TestRepo and whether the row is a panel's main entry.
        /// </summary>
        class SampleTestInfoExt : SampleTestInfo
        {
            public bool MainPanel { get; set; }
            public string PanelName { get; set; }
            public string TestCode { get; set; }
            public string Name { get; set; }
            public string Authoriser { get; set; }
            public string Method { get; set; }
            public string Description { get; set; }
            public SampleTestPoint Point { get; set; }
            /// <summary>
            /// Derived text for the template, e.g. Containers ["A","B"] gives "A, B" and a null
            /// list gives an empty string; the setter discards any value, so deserialization cannot
            /// override the derived text.
            /// </summary>
            public string ContainersString
            {
                get
                {
                    if (Containers == null) return string.Empty;
                    return string.Join(", ", Containers);
                }
                set { }
            }
        }

        protected override int PriorityOfSync
        {
            get
            {
                return 200;
            }
        }

        /// <summary>
        /// Each property calls the provider on every use; GetService yields null when a service is
        /// not registered, while Reports uses GetRequiredService and throws instead.
        /// </summary>
        private ExtensionService Extensions => Services.GetService<ExtensionService>();
        private ReportRepository Reports => Services.GetRequiredService<ReportRepository>();
        private PatientRepository Patients => Services.GetService<PatientRepository>();
        private FacilityRepository Facilities => Services.GetService<FacilityRepository>();
        private ContactRepository Contacts => Services.GetService<ContactRepository>();
        private FormRepository FormRepo => Services.GetService<FormRepository>();
        private TestRepository TestRepo => Services.GetService<TestRepository>();
        private NotificationPreferenceRepository NotificationPreferences => Services.GetService<NotificationPreferenceRepository>();
        private ITranslationManager TranslationManager => Services.GetService<ITranslationManager>();

        /// <summary>
        /// Registers indexes on four fields with the base repository; DateSubmitted is the field
        /// SendSummaryNotification filters on.
        /// </summary>
        protected override void AfterStartup()
        {
            AddIndex("FacilityKey");
            AddIndex("CreationDate");
            AddIndex("Stamp");
            AddIndex("DateSubmitted");
        }

        protected override void BeforeAddOrUpdate(SampleInfo info, UserInfo user, out bool cancel)
        {
            Repo_BeforeAddOrUpdate(info, user, out cancel);
        }

        protected override void AfterAddOrUpdate(SampleInfo info, UserInfo user, out bool canJournalize)
        {
            Repo_AfterAddOrUpdate(info, user, out canJournalize);
        }

        /// <summary>
        /// Runs before every save. The EntityDuplicationException guard applies only when a stored
        /// record with the same key exists and is no longer Pending: an incoming pending item, or
        /// one that lacks DateSubmitted while the stored one has it, is rejected. A submitted
        /// sample therefore cannot go back to pending or lose its submission date.
        /// </summary>
        private void Repo_BeforeAddOrUpdate(SampleInfo item, UserInfo user, out bool cancel)
        {
            var existingOrder = Find(item.Key);
            if (existingOrder != null && existingOrder.Status != TestOrderStatus.Pending)
            {
                if (item.IsPending)
                {
                    throw new EntityDuplicationException();
                }

                if (!item.DateSubmitted.HasValue && existingOrder.DateSubmitted.HasValue)
                {
                    throw new EntityDuplicationException();
                }
            }
            // Errors and HasErrors are reset on each save, so they only ever reflect the current
            // pass; a null Errors list is created first so Clear cannot fail.
            cancel = false;
            item.HasErrors = false;
            if (item.Errors == null) item.Errors = new List<string>();
            item.Errors.Clear();

            // Only filled when empty, so later saves keep the first captured value; the session
            // time is stored wrapped in single quotes, e.g. 10:30 becomes '10:30'.
            if (SessionManager.CurrentSession != null && String.IsNullOrEmpty(item.UserLocalTime))
            {
                item.UserLocalTime = "'" + SessionManager.CurrentSession.UserLocalTime + "'";
                item.UserLocalTimezoneId = SessionManager.CurrentSession.UserLocalTimeZoneId;
            }

            // Non-pending items with no date, or with DateTime.MinValue, get the current UTC time;
            // pending items are left without one until they are submitted.
            if (!item.IsPending && (!item.DateSubmitted.HasValue || item.DateSubmitted == DateTime.MinValue))
            {
                item.DateSubmitted = DateTime.UtcNow;
            }

            // Enrichment runs on every save, so the copied form, test, status and party fields are
            // refreshed from their sources each time the sample is written.
            SetFormInfo(item);

            SetTestCodes(item);

            SetStatusTranslation(item);

            // Each lookup is skipped when its key is empty, leaving whatever values the item
            // already carries.
            if (!string.IsNullOrEmpty(item.CreatedByKey))
            {
                FillOrderCreatedByInfo(item, user);
            }

            if (!string.IsNullOrEmpty(item.FacilityKey))
            {
                FillOrderFacilityInfo(item);
            }

            if (!string.IsNullOrEmpty(item.PatientKey))
            {
                FillOrderPatientInfo(item);
            }

            if (!string.IsNullOrEmpty(item.PhysicianKey))
            {
                FillOrderPhysicianInfo(item);
            }
        }

        /// <summary>
        /// Builds one string holding the status name translated into every configured language,
        /// looked up in the "default" group by the enum name. With two languages whose values are X
        /// and Y, Tag becomes "X,Y,", with a trailing comma. Missing translations are skipped, and
        /// with no languages Tag becomes an empty string. Any earlier Tag is overwritten.
        /// </summary>
        private void SetStatusTranslation(SampleInfo item)
        {
            var languagues = TranslationManager.GetLanguageList();
            var result = "";
            foreach (var language in languagues)
            {
                var translation = TranslationManager.GetTranslationByKey(language.Key, item.Status.ToString(), "default");
                if (translation != null)
                {
                    result += translation.TranslationValue + ",";
                }

            }
            item.Tag = result;
        }

        /// <summary>
        /// Pending items are neither journalized nor reported. The first non-pending save without a
        /// report generates one. On success, the flag is set and AddOrUpdate runs again, which
        /// re-enters both hooks; the second pass sees HasAccessioningReport and stops. When
        /// generation fails, SendToReporting returns null, so the flag stays false and the next
        /// save tries again.
        /// </summary>
        private void Repo_AfterAddOrUpdate(SampleInfo item, UserInfo user, out bool canJournalize)
        {
            canJournalize = true;
            if (item.IsPending)
            {
                canJournalize = false;
                return;
            }

            if (!item.HasAccessioningReport)
            {
                var report = SendToReporting(item, item.Key);
                if (report != null)
                {
                    item.HasAccessioningReport = true;
                    AddOrUpdate(item);
                }
            }
        }
        
        /// <summary>
        /// When enqueued as a Hangfire job this runs on the "pdfqueue" queue; Repo_AfterAddOrUpdate
        /// also calls it directly and synchronously.
        /// </summary>
        [Hangfire.Queue("pdfqueue")]
        public ReportInfo SendToReporting(SampleInfo reportableItem, string unique)
        {
            // Report metadata ties the PDF to the sample's key and LIMS key; the name is built
            // from the unique argument, e.g. "S1" gives "S1-Accessioning.pdf".
            ReportInfo item = new ReportInfo();
            try
            {
                item.AttachedToEntity = "Sample";
                item.AttachedToKey = reportableItem.Key;
                item.AttachedToLimsKey = reportableItem.LimsKey;
                item.DateReceived = DateTime.UtcNow;
                item.FileType = "application/pdf";
                item.Name = unique + "-Accessioning.pdf";
                item.Stamp = DateTime.UtcNow;
                item.TypeOfReport = "Accessioning";

                SampleInfoExt serialized = FillTestsInfo(reportableItem);

                // Template choice: with no ModelKey the upper-cased client code is used, e.g. "ab"
                // gives "AB"; with ModelKey "M" it becomes "M.ab", not upper-cased; for client
                // code "19" with a ModelKey it is just "M".
                var createRequest = new ReportCreationRequest()
                {
                    DataObject = serialized.ExtendObjectProperties(),
                    Template = Settings.ClientCode.ToUpper()
                };

                if (!string.IsNullOrEmpty(reportableItem.ModelKey))
                {
                    createRequest.Template = reportableItem.ModelKey + "." + Settings.ClientCode;
                }

                if (Settings.ClientCode == "19" && !string.IsNullOrEmpty(reportableItem.ModelKey))
                {
                    createRequest.Template = reportableItem.ModelKey ?? "";
                }

                // Blocks on the asynchronous PDF call; any exception in this block is logged and
                // null is returned, so no partial report is stored after a failed render.
                item.AttachmentFileBytes = Extensions.CreatePdf(createRequest).GetAwaiter().GetResult();
                Reports.AddReport(item);

            }
            catch (Exception ex)
            {
                Logger.LogError("ERROR: Accessioning Report was not generated.  Please contact support to re generate this report.\n Error: " + ex.Message + "\n Order: " + reportableItem.Key + "\n Stack:TestOrderRepository.SendToReporting:\n" + ex.StackTrace);
                return null;
            }

            return item;
        }

        /// <summary>
        /// Fills FormName only when it is missing and a FormKey exists; a name already on the order
        /// is never refreshed from the form.
        /// </summary>
        private void SetFormInfo(SampleInfo order)
        {
            if (String.IsNullOrEmpty(order.FormName) && !String.IsNullOrEmpty(order.FormKey))
            {
                var form = FormRepo.Get(order.FormKey);
                if (form != null)
                {
                    order.FormName = form.Name;
                }
            }
        }

        /// <summary>
        /// Returns an extended copy for the report. Each test with a non-empty Value adds its name
        /// and one main row. A test with Details also adds a non-main row per detail: a detail with
        /// its own Details becomes a row for the detail's code, and one without repeats the
        /// parent's code. Example: P1 with details A (with data) and B (without) gives rows P1
        /// main, A, and P1. Without tests, SampleTests and SampleTestsNames are not assigned here.
        /// </summary>
        private SampleInfoExt FillTestsInfo(SampleInfo order)
        {
            // The JSON round trip produces a separate SampleInfoExt instance, so filling the
            // report lists never touches the order being saved.
            SampleInfoExt serialized = JsonConvert.DeserializeObject<SampleInfoExt>(JObject.FromObject(order).ToString());
            if (serialized.Tests != null && serialized.Tests.Any())
            {
                serialized.SampleTests = new List<SampleTestInfoExt>();
                serialized.SampleTestsNames = new List<string>();
                foreach (var test in order.Tests)
                {
                    if (!string.IsNullOrEmpty(test.Value))
                    {
                        serialized.SampleTestsNames.Add(test.Value);

                        if (test.Details != null && test.Details.Any())
                        {
                            serialized.SampleTests.Add(FillTest(test.Value, null, test.Value, true));
                            foreach (var detailTest in test.Details)
                            {
                                if (detailTest.Details != null)
                                {
                                    var singleTest = FillTest(detailTest.Value, detailTest.Details, test.Value, false);
                                    serialized.SampleTests.Add(singleTest);
                                }
                                else
                                {
                                    var singleTest = FillTest(test.Value, null, test.Value, false);
                                    serialized.SampleTests.Add(singleTest);
                                }
                            }
                        }
                        else
                        {
                            var mainTest = FillTest(test.Value, null, test.Value, true);
                            serialized.SampleTests.Add(mainTest);
                        }
                    }
                }
            }

            // Builds one row. When details are given, t is replaced by a copy of them, so the
            // initial TestCode and PanelName survive only if a catalogue test matches value. In
            // that case the catalogue fields, panel name and MainPanel are set. Otherwise
            // MainPanel keeps whatever the copy or the default gave it.
            SampleTestInfoExt FillTest(string value, SampleTestInfo details, string parent, bool isMain)
            {
                SampleTestInfoExt t = new SampleTestInfoExt() { TestCode = value, PanelName = parent };
                if (details != null)
                {
                    t = JsonConvert.DeserializeObject<SampleTestInfoExt>(JObject.FromObject(details).ToString());
                }

                if (!string.IsNullOrEmpty(value))
                {
                    var test = TestRepo.FetchFirst(t => t.TestCode == value);
                    if (test != null)
                    {
                        t.PanelName = parent;
                        t.TestCode = test.TestCode;
                        t.Name = test.Name;
                        t.Authoriser = test.Authoriser;
                        t.Method = test.Method;
                        t.Description = test.Description;
                        t.MainPanel = isMain;
                    }
                }

                return t;
            }

            return serialized;
        }

        /// <summary>
        /// Rebuilds TestCodes from Tests on every save as distinct non-empty values in first-seen
        /// order, e.g. ["A","B","A",""] gives ["A","B"]; null or empty Tests give an empty list.
        /// </summary>
        private void SetTestCodes(SampleInfo item)
        {

            item.TestCodes = new List<string>();

            if (item.Tests != null && item.Tests.Any())
            {
                foreach (var t in item.Tests)
                {
                    if (!string.IsNullOrEmpty(t.Value) && !item.TestCodes.Contains(t.Value))
                    {
                        item.TestCodes.Add(t.Value);
                    }
                }
            }
        }

        /// <summary>
        /// For each request item, finds the sample by OrderKey to get its patient. The trends
        /// dictionary caches, per patient, all Reported samples' results with each sample's
        /// DateCollected copied onto them, sorted newest first. Several items for the same patient
        /// therefore share one fetch. Items whose sample or patient key is missing are skipped.
        /// </summary>
        public void SetTrends(RepoCommandRequest request)
        {
            var trends = new Dictionary<string, IOrderedEnumerable<OrderResultInfo>>();
            foreach (var order in request.Data)
            {
                Type orderType = order.GetType();

                string key = Entities.Get(EntityNames.Sample, order.OrderKey)?.PatientKey;
                if (!string.IsNullOrEmpty(key))
                {
                    if (!trends.ContainsKey(key))
                    {
                        var orders = Fetch((SampleInfo s) => s.PatientKey == key && s.Status == TestOrderStatus.Reported);
                        var results = new List<OrderResultInfo>();
                        foreach (var od in orders)
                        {
                            var rs = od.Results;
                            foreach (var r in rs)
                            {
                                r.DateCollected = od.DateCollected;
                            }
                            results.AddRange(rs);
                        }
                        var trend = results.OrderByDescending(v => v.DateCollected);
                        trends.Add(key, trend);
                    }

                    // Only items whose runtime type has a Trends property receive one; a property
                    // check by name is used because the items' types vary.
                    if (orderType.GetProperties().Any(p => p.Name.Equals("Trends")))
                    {
                        var list = new List<dynamic>();
                        var count = 0;
                        // Takes the newest five results whose AnalyteName equals the item's
                        // OrderKey. A value is parsed with the current culture;
                        // "positive"/"positivo" maps to 1.0 and "negative"/"negativo" to 0.0,
                        // case-insensitively. Other unparsable text leaves 0. With seven matches,
                        // the five newest are kept.
                        foreach (var res in trends[key])
                        {
                            if (res.AnalyteName == order.OrderKey)
                            {
                                count++;
                                double.TryParse(res.ResultCode, out double value);
                                if (res.ResultCode?.ToLower() == "positivo" || res.ResultCode?.ToLower() == "positive")
                                {
                                    value = 1.0;
                                }

                                if (res.ResultCode?.ToLower() == "negativo" || res.ResultCode?.ToLower() == "negative")
                                {
                                    value = 0.0;
                                }

                                list.Add(new { Date = res.DateCollected, Value = value, Display = $"{res.ResultText}" });
                                if (count == 5)
                                {
                                    break;
                                }
                            }
                        }
                        // Reversal puts the kept points oldest first, e.g. dates D5..D1 become
                        // D1..D5.
                        list.Reverse();
                        order.Trends = list;
                    }
                }
            }
        }
        /// <summary>
        /// Copies creator details only when the creator is the current user; for anyone else, or a
        /// null user, the existing creator fields stay as they are.
        /// </summary>
        public void FillOrderCreatedByInfo(SampleInfo order, UserInfo currentUser)
        {
            if (currentUser == null)
            {
                return;
            }

            if (order.CreatedByKey == currentUser?.Key)
            {
                order.CreatedByEmail = currentUser.EmailAddress;
                order.CreatedByName = currentUser.AddressingName;
                order.CreatedByTitle = currentUser.UserTitle;
            }

        }

        /// <summary>
        /// The key may be an internal patient key or a LIMS patient id. When Find misses, a LimsPID
        /// lookup is tried, and on a hit PatientKey is rewritten to the internal key, so later
        /// saves resolve directly. If neither lookup matches, the patient fields are left
        /// untouched.
        /// </summary>
        private void FillOrderPatientInfo(SampleInfo order)
        {
            if (String.IsNullOrEmpty(order.PatientKey))
            {
                return;
            }
            

            var patient = Patients.Find(order.PatientKey);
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
                FillPatientInfo(order, patient);
            }
        }

        /// <summary>
        /// Copies every patient field onto the order; with a null patient, every one of these
        /// fields is set to null.
        /// </summary>
        public void FillPatientInfo(SampleInfo order, PatientInfo item)
        {
            order.PatientAddress = item?.Address;
            order.PatientAddressLine2 = item?.Address2;
            order.PatientCity = item?.City;
            order.PatientCounty = item?.County;
            order.PatientCountry = item?.Country;
            order.PatientDateOfBirth = item?.DateOfBirth;
            order.PatientDateOfDeath = item?.DateOfDeath;
            order.PatientEthnicity = item?.Ethnicity;
            order.PatientFirstName = item?.FirstName;
            order.PatientGender = item?.Gender;
            order.PatientGenderOther = item?.GenderOther;
            order.PatientLastName = item?.LastName;
            order.PatientLimsKey = item?.LimsKey;
            order.PatientMiddleName = item?.MiddleName;
            order.PatientMrn = item?.Mrn;
            order.PatientMedicaidNumber = item?.MedicaidNumber;
            order.PatientMaritalStatus = item?.MaritalStatus;
            order.PatientMaritalStatusOther = item?.MaritalStatusOther;
            order.PatientOccupation = item?.Occupation;
            order.PatientPregnant = item?.Pregnant;
            order.PatientPhoneMain = item?.PhoneMain;
            order.PatientPhoneFax = item?.PhoneFax;
            order.PatientEmail = item?.Email;
            order.PatientRace = item?.Race;
            order.PatientReligion = item?.Religion;
            order.PatientRaces = item?.Races;
            order.PatientRaceOther = item?.RaceOther;
            order.PatientSocialSecurityNumber = item?.SocialSecurityNumber;
            order.PatientState = item?.State;
            order.PatientZipCode = item?.ZipCode;
            order.PatientExternalPid = item?.ExternalPid;
            order.PatientIsDeceased = item?.IsDeceased;
            order.PatientRecentTravelHistory = item?.RecentTravelHistory;
            order.PatientSuspectedDisease = item?.SuspectedDisease;
            order.PatientEstimatedDueDate = item?.EstimatedDueDate;
            order.PatientCountyCode = item?.CountyCode;
            order.PatientLimsPid = item?.LimsPID;
            order.PatientDateOfImplant = item?.DateOfImplant;
        }

        /// <summary>
        /// Unknown facility keys leave the facility fields untouched; only a found facility
        /// overwrites them.
        /// </summary>
        private void FillOrderFacilityInfo(SampleInfo order)
        {
            if (String.IsNullOrEmpty(order.FacilityKey))
            {
                return;
            }

            var facility = Facilities.Find(order.FacilityKey);
            if (facility != null)
            {
                FillFacilityInfo(order, facility);
            }
            
        }

        /// <summary>
        /// As with patients, a null facility clears all these fields through the null-conditional
        /// reads.
        /// </summary>
        public void FillFacilityInfo(SampleInfo order, FacilityInfo facility)
        {
            order.FacilityCity = facility?.City;
            order.FacilityContact = facility?.DefaultContact;
            order.FacilityContactLastName = facility?.DefaultContactLastName;
            order.FacilityContactFirstName = facility?.DefaultContactFirstName;
            order.FacilityCountry = facility?.Country;
            order.FacilityCounty = facility?.County;
            order.FacilityEmail = facility?.Email;
            order.FacilityPhoneFax = facility?.PhoneFax;
            order.FacilityLimsKey = facility?.LimsKey;
            order.FacilityLimsId = facility?.LimsId;
            order.FacilityName = facility?.Name;
            order.FacilityPhoneMain = facility?.PhoneMain;
            order.FacilityState = facility?.State;
            order.FacilityAddress = facility?.Address;
            order.FacilityAddressLine2 = facility?.Address2;
            order.FacilityLabType = facility?.LabType;
            order.FacilityLabTypeOther = facility?.LabTypeOther;
            order.FacilityLabTypeNumber = facility?.LabTypeNumber;
            order.FacilityType = facility?.FacilityType;
            order.FacilityTypeOther = facility?.FacilityTypeOther;
            order.FacilityCliaNumber = facility?.CliaNumber;
            order.FacilityZipCode = facility?.ZipCode;
            order.FacilityNpi = facility?.Npi;
            order.FacilityAgencyNumber = facility?.AgencyNumber;
            order.FacilityDepartment = facility?.Department;
        }
        /// <summary>
        /// Unknown physician keys leave the physician fields untouched.
        /// </summary>
        private void FillOrderPhysicianInfo(SampleInfo order)
        {
            if (String.IsNullOrEmpty(order.PhysicianKey))
            {
                return;
            }


            var contact = Contacts.Find(order.PhysicianKey);
            if (contact != null)
            {
                FillContactPhysicianDetails(order, contact);
            }
        }

        /// <summary>
        /// Reads contact without null checks, so callers must pass a found contact; PhysicianKey is
        /// overwritten with the contact's own key.
        /// </summary>
        public void FillContactPhysicianDetails(SampleInfo order, ContactInfo contact)
        {
            order.PhysicianKey = contact.Key;
            order.PhysicianAddress = contact.Address;
            order.PhysicianAddress2 = contact.Address2;
            order.PhysicianCity = contact.City;
            order.PhysicianState = contact.State;
            order.PhysicianZipCode = contact.ZipCode;
            order.PhysicianCountry = contact.Country;
            order.PhysicianLimsKey = contact.LimsKey;
            order.PhysicianLastName = contact.LastName;
            order.PhysicianFirstName = contact.FirstName;
            order.PhysicianFullName = contact.FullName;
            order.PhysicianPhoneMain = contact.PhoneMain;
            order.PhysicianPhoneFax = contact.PhoneFax;
            order.PhysicianEmail = contact.Email;
            order.PhysicianNpi = contact.Npi;
            order.PhysicianTitle = contact.Title;
        }

        /// <summary>
        /// Handles only email notifications; other types return with their status unchanged. Each
        /// missing link marks the notification Deleted and returns without sending: the preference,
        /// a named but absent or inactive user, the "sample" entry or its sample, and the
        /// "reporting" entry or its report. Without a preference user, the parameters start empty
        /// and SendTo keeps its given value.
        /// </summary>
        public void SendNotification(NotificationInfo notification)
        {
            if (notification.Type != NotificationType.Email)
            {
                return;
            }

            var jtoken = new JObject();

            var np = NotificationPreferences.Find(notification.NotificationPreferenceKey);
            if (np == null)
            {
                notification.Status = NotificationStatus.Deleted;
                return;
            }


            if (!string.IsNullOrEmpty(np.UserKey))
            {
                var user = Users.Find(np.UserKey);
                if (user == null)
                {
                    notification.Status = NotificationStatus.Deleted;
                    return;
                }

                if (user.Status != UserStatus.Active)
                {
                    notification.Status = NotificationStatus.Deleted;
                    return;
                }

                // The user's own properties become the top-level template parameters, and the
                // recipient is replaced by the user's address.
                jtoken = JObject.FromObject(user);
                notification.SendTo = user.EmailAddress;
            }



            if (!notification.AttachedToEntities.ContainsKey("sample"))
            {
                notification.Status = NotificationStatus.Deleted;
                return;
            }

            var order = Find(notification.AttachedToEntities["sample"]);

            if (order == null)
            {
                notification.Status = NotificationStatus.Deleted;
                return;
            }

            // The sample and the report are added under "TestOrder" and "Reporting"; the email
            // parameters are the top-level properties of this object.
            jtoken.Add("TestOrder", JObject.FromObject(order));


            if (!notification.AttachedToEntities.ContainsKey("reporting"))
            {
                notification.Status = NotificationStatus.Deleted;
                return;
            }

            var reporting = Reports.Find(notification.AttachedToEntities["reporting"]);

            if (reporting == null)
            {
                notification.Status = NotificationStatus.Deleted;
                return;
            }

            jtoken.Add("Reporting", JObject.FromObject(reporting));


            //Email Client
            var emailRequst = new EmailSendRequest()
            {
                Template = notification.Template ?? "NotificationEmailSample." + Settings.ClientCode + ".txt",
                ToEmail = notification.SendTo,
                ToFull = notification.SendTo,
                Parameters = jtoken.ToObject<Dictionary<string, object>>()
            };

            // Status is set to Sent before sending; a failed send throws to the caller, which marks
            // the notification Failed.
            notification.Status = NotificationStatus.Sent;

            Extensions.SendEmail(emailRequst).GetAwaiter().GetResult();

        }

        /// <summary>
        /// Uses the same email-type, preference and active-user gates as SendNotification, but
        /// needs no attached entities and always uses the fixed summary template, ignoring
        /// notification.Template.
        /// </summary>
        public void SendSummaryNotification(NotificationInfo notification)
        {
            if (notification.Type != NotificationType.Email)
            {
                return;
            }

            var jtoken = new JObject();

            var np = NotificationPreferences.Find(notification.NotificationPreferenceKey);
            if (np == null)
            {
                notification.Status = NotificationStatus.Deleted;
                return;
            }


            if (!string.IsNullOrEmpty(np.UserKey))
            {
                var user = Users.Find(np.UserKey);
                if (user == null)
                {
                    notification.Status = NotificationStatus.Deleted;
                    return;
                }

                if (user.Status != UserStatus.Active)
                {
                    notification.Status = NotificationStatus.Deleted;
                    return;
                }

                jtoken = JObject.FromObject(user);
                notification.SendTo = user.EmailAddress;
            }

            // Both lookups compare with the OnDateTime operator against the instant one day before
            // now. Orders are listed by sample key, and reports of type "Final" by the key of the
            // entity they are attached to.
            var orders = Lookup(new List<FieldFilterInfo>() {
                    new FieldFilterInfo() { FieldName = "DateSubmitted", Operator = LimsOperator.OnDateTime, Values = new List<object> { DateTime.UtcNow.AddDays(-1) } }
                });

            IEnumerable<string> recentOrders = orders.Select(o => o.Key);

            var reports = Reports.Lookup(new List<FieldFilterInfo>() {
                new FieldFilterInfo() { FieldName = "DateReceived", Operator = LimsOperator.OnDateTime, Values = new List<object> { DateTime.UtcNow.AddDays(-1) } },
                new FieldFilterInfo() { FieldName = "TypeOfReport", Operator = LimsOperator.EqualTo, Values = new List<object> { "Final" } },
            });

            IEnumerable<string> recentReports = reports.Select(r => r.AttachedToKey);


            // Keys are joined with ", ", so no matches gives an empty string; one sample with
            // several final reports appears more than once.
            jtoken.Add("Orders", string.Join(", ", recentOrders)); ;
            jtoken.Add("Reports", string.Join(", ", recentReports)); ;


            //Email Client
            var emailRequst = new EmailSendRequest()
            {
                Template = "NotificationSummaryEmail." + Settings.ClientCode + ".txt",
                ToEmail = notification.SendTo,
                ToFull = notification.SendTo,
                Parameters = jtoken.ToObject<Dictionary<string, object>>()
            };

            // As in SendNotification, Status becomes Sent before the blocking send.
            notification.Status = NotificationStatus.Sent;

            Extensions.SendEmail(emailRequst).GetAwaiter().GetResult();
        }
    }
}
