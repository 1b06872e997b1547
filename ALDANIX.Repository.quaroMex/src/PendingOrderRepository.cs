/*
 * Holds orders that are still being edited before they become test orders. AddOrUpdate first
 * reshapes the incoming JSON, folding answers from the flat question1 to question35 fields into an
 * epiQuestions list, and then passes the request to the base save. The BeforeAddOrUpdate hook
 * rejects keys already used by a test order, copies details from linked facility, patient,
 * insurance, physician and contact records, and normalizes dates. A stored order that is no longer
 * pending is moved into the test order store and its pending copy is removed. Errored-order
 * notices go out by email in the background, and pending order changes are not journalized.
 */
using Hangfire.Common;
using ALDANIX.Business;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Enums;
using ALDANIX.Business.EventArgs;
using ALDANIX.Business.Request;
using ALDANIX.Repository.quaroMex.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace ALDANIX.Repository.quaroMex
{
    public class PendingOrderRepository : Repository<PendingOrderInfo>
    {
        protected override int PriorityOfSync => 950;
        /// <summary>
        /// Month/day/year with two-digit month and day, so the fourth day of March becomes "03/04/"
        /// followed by the four-digit year.
        /// </summary>
        const string DateOnlyFormateString = "MM/dd/yyyy";
        /// <summary>
        /// These repositories are resolved from the service provider on every access. LoginPageRepo
        /// uses GetRequiredService, which throws when none is registered, while the other two give
        /// null.
        /// </summary>
        private FormRepository FormRepo => Services.GetService<FormRepository>();

        private ExtensionService Extensions => Services.GetService<ExtensionService>();

        private LoginPageRepository LoginPageRepo => Services.GetRequiredService<LoginPageRepository>();

        protected override void AfterStartup()
        {
            AddIndex("DateCreated");
            AddIndex("CreatedByKey");
            AddIndex("HasErrors");
            AddIndex("IsFlaggedForEpiReview");
        }

        public override PendingOrderInfo AddOrUpdate(UpsertRequest request)
        {
            JObject updateItem = request.Item;
            // Attached files are dropped from the payload on every save, so they are never passed
            // on to the base save.
            updateItem["attachedFiles"] = null;
            // Orders tied to an epi program keep their question fields as sent. Only orders with
            // no program key have their answers folded into epiQuestions.
            if (!updateItem.ContainsKey("epiProgramKey") || string.IsNullOrEmpty((string)updateItem["epiProgramKey"]))
            {
                List<EpiQuestionInfo> epiQuestions = new List<EpiQuestionInfo>();
                bool changed = false;

                // Only question1 through question35 are read. A field with a higher number is left
                // as it is.
                for (int i = 1; i <= 35; i++)
                {
                    if (updateItem.ContainsKey($"question{i}"))
                    {
                        string answer = Convert.ToString(updateItem[$"question{i}"]);
                        // Empty or missing answers are skipped and keep their field value.
                        if (!String.IsNullOrEmpty(answer))
                        {
                            var question = new EpiQuestionInfo
                            {
                                Type = QuestionType.Text,
                                Index = i
                            };
                            // A multi-select answer arrives as a JSON array and is joined with
                            // commas, so ["A","B"] becomes "A,B".
                            if (updateItem[$"question{i}"].Type == JTokenType.Array)
                            {
                                var answers = from j in updateItem[$"question{i}"].CastToList<JValue>() select Convert.ToString(j);
                                answer = String.Join(",", answers);
                                question.Type = QuestionType.MultiSelect;
                            }
                            var modelKey = Convert.ToString(updateItem["modelKey"]);
                            // The form's model field for this question decides the date handling
                            // and supplies the label. When no model field is found, the type stays
                            // Text or MultiSelect and QuestionText is null.
                            ModelFieldInfo modelField = FormRepo.GetModelField(modelKey, $"question{i}");
                            if (modelField?.Type.ToLower() == "datepicker")
                            {
                                question.Type = QuestionType.Text;

                                // A date answer that parses under the current culture is cut down
                                // to MM/dd/yyyy, dropping any time of day. An answer that does not
                                // parse is kept as typed.
                                if (DateTime.TryParse(answer, out DateTime dt))
                                {
                                    answer = dt.ToString(DateOnlyFormateString);
                                }
                            }
                            if (modelField?.Type.ToLower() == "datetimepicker")
                            {
                                question.Type = QuestionType.DateTime;

                                if (DateTime.TryParse(answer, out DateTime dt))
                                {
                                    // A date-time answer is rewritten in the default DateTime
                                    // format of the current culture.
                                    answer = dt.ToString();
                                }
                            }
                            question.QuestionText = modelField?.Options.Label;
                            // This step needs a current session, whose user local time is passed
                            // along with the answer.
                            question.SetAnswer(answer, SessionManager.CurrentSession.UserLocalTime);
                            epiQuestions.Add(question);

                            // The flat field is blanked once its answer is copied, so the answer
                            // is carried only by epiQuestions.
                            updateItem[$"question{i}"] = "";

                            changed = true;
                        }
                    }
                }

                // An epiQuestions value already in the request is replaced only when at least one
                // answer was found.
                if (changed)
                {
                    updateItem["epiQuestions"] = JArray.FromObject(epiQuestions);
                }
            }

            return base.AddOrUpdate(request);
        }

        protected override void BeforeAddOrUpdate(PendingOrderInfo item, UserInfo user, out bool cancel)
        {
            // A key already used by a test order is rejected with an exception before any other
            // step runs.
            CheckForDuplication(item);

            if (!string.IsNullOrEmpty(item.CreatedByKey))
            {
                // Created-by details come from the session's current user, not the user argument.
                // Clearing the key means they are filled again only when a key is sent again.
                item.FillOrderCreatedByInfo(SessionManager.CurrentUser);
                item.CreatedByKey = null;
            }

            // Each lookup step copies details from a stored record into the order. All of them
            // except the patient step are skipped when their key is empty.
            SetFormInfo(item);
            FillOrderFacilityInfo(item);
            FillOrderCollectionFacilityInfo(item);
            FillOrderPublicHealthOfficialInfo(item);
            FillOrderPatientInfo(item);
            FillOrderPrimaryInsuranceInfo(item);
            FillOrderSecondaryInsuranceInfo(item);
            FillOrderPhysicianInfo(item);
            FillOrderLabContactInfo(item);
            FillOrderFormInfo(item);
            CorrectDates(item);

            var storedOrder = Find(item.Key);
            // A stored order that is no longer pending is promoted by saving it as a test order.
            // When that save returns a result, the pending copy is removed and this save is
            // cancelled, so no email is sent. A new order is never promoted here, and a promotion
            // that returns null falls through to a normal pending save.
            if (storedOrder != null && !item.IsPending)
            {
                if (Entities.AddOrUpdate("TestOrder", item) != null)
                {
                    Remove(item.Key);
                    cancel = true;
                    return;
                }
            }

            //send email about unsaved errored orders or an errored order going to incomplete
            var pendingOrder = Find(item.Key);

            // A missing stored order means this is a first save, and only an Errored status sends
            // the errored-order email.
            if (pendingOrder == null)
            {
                //new order saved as errored
                if (item.Status == TestOrderStatus.Errored)
                {
                    // The email runs on a thread-pool task that is not awaited, so the save
                    // neither waits for it nor sees its exceptions.
                    Task.Run(() => SendErroredOrderEmail(item, user));
                }
            }
            //updating errored order to incomplete
            else if (pendingOrder.Status == TestOrderStatus.Errored && item.Status == TestOrderStatus.Incomplete)
            {
                // An email is sent only on the move from a stored Errored status to Incomplete,
                // not on other status changes.
                Task.Run(() => SendErroredOrderToIncompleteEmail(item, user));
            }


            cancel = false;
        }

        protected override void AfterAddOrUpdate(PendingOrderInfo item, UserInfo user, out bool canJournalize)
        {
            // Setting the flag to false tells the base class not to journalize pending order
            // saves. Deletes do the same below.
            canJournalize = false;
        }
        protected override void AfterDelete(PendingOrderInfo item, out bool canJournalize)
        {
            canJournalize = false;
        }

        private async Task SendErroredOrderEmail(PendingOrderInfo testOrder, UserInfo user)
        {
            // No email is sent when the login page has no errored-order address or when there is
            // no user.
            var login = LoginPageRepo.Get();

            if (string.IsNullOrEmpty(login.ErroredOrderEmailAddress))
            {
                return;
            }
            if (user == null)
            {
                return;
            }

            JObject parms = new JObject();
            // The template parameters are the user's properties plus a testOrder entry that holds
            // the whole order.
            if (user != null) parms = JObject.FromObject(user);
            parms.Add("testOrder", JObject.FromObject(testOrder));

            // The subject and the template name both carry the client code, and the one configured
            // address fills both recipient fields.
            await Extensions.SendEmail(new EmailSendRequest
            {
                Subject = $"{Settings.ClientCode}: Errored Order",
                Template = $"ErroredOrderEmail.{Settings.ClientCode}.txt",
                ToEmail = login.ErroredOrderEmailAddress,
                ToFull = login.ErroredOrderEmailAddress,
                Parameters = parms.ToObject<Dictionary<string, object>>()
            }).ConfigureAwait(false);
        }

        private async Task SendErroredOrderToIncompleteEmail(PendingOrderInfo testOrder, UserInfo user)
        {
            var login = LoginPageRepo.Get();

            if (string.IsNullOrEmpty(login.ErroredOrderEmailAddress))
            {
                return;
            }
            if (user == null)
            {
                return;
            }

            JObject parms = new JObject();
            if (user != null) parms = JObject.FromObject(user);
            parms.Add("testOrder", JObject.FromObject(testOrder));

            // This works like the errored-order email, with its own subject and template.
            await Extensions.SendEmail(new EmailSendRequest
            {
                Subject = $"{Settings.ClientCode}: Errored Order Saved",
                Template = $"ErroredToIncompleteEmail.{Settings.ClientCode}.txt",
                ToEmail = login.ErroredOrderEmailAddress,
                ToFull = login.ErroredOrderEmailAddress,
                Parameters = parms.ToObject<Dictionary<string, object>>()
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// DateSubmitted is always cleared on a pending order, and dates are stored as MM/dd/yyyy
        /// strings of the same day.
        /// </summary>
        private void CorrectDates(PendingOrderInfo order)
        {
            order.DateSubmitted = null;
            // A date that cannot be parsed throws here, and that exception aborts the save from
            // BeforeAddOrUpdate.
            if (!string.IsNullOrEmpty(order.PatientDateOfBirth))
                order.PatientDateOfBirth = Convert.ToDateTime(order.PatientDateOfBirth, CultureInfo.InvariantCulture).ToString(DateOnlyFormateString, CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(order.PatientDateOfDeath))
                order.PatientDateOfDeath = Convert.ToDateTime(order.PatientDateOfDeath, CultureInfo.InvariantCulture).ToString(DateOnlyFormateString, CultureInfo.InvariantCulture);
            // The user's local time is recorded only once, wrapped in single quotes so that a
            // value T is stored as 'T', together with its time zone id. Without a session, neither
            // is set.
            if (SessionManager.CurrentSession != null && string.IsNullOrEmpty(order.UserLocalTime))
            {
                order.UserLocalTime = "'" + SessionManager.CurrentSession.UserLocalTime + "'";
                order.UserLocalTimezoneId = SessionManager.CurrentSession.UserLocalTimeZoneId;
            }
        }

        private void FillOrderFormInfo(PendingOrderInfo order)
        {
        }

        private void FillOrderContactInfo(PendingOrderInfo order)
        {
        }

        private void FillOrderLabContactInfo(PendingOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.LabContactKey)) return;

            // The contact is looked up by key in the LabContact entity set and handed to the
            // order's fill method.
            var labContact = (LabContactInfo)Entities.Get("LabContact", order.LabContactKey);

            order.FillLabContactInfo(labContact);
        }

        private void FillOrderPhysicianInfo(PendingOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.PhysicianKey)) return;

            var physician = (PhysicianInfo)Entities.Get("Physician", order.PhysicianKey);

            order.FillPhysicianInfo(physician);
        }

        private void FillOrderSecondaryInsuranceInfo(TestOrderInfo order)
        {
            // Primary and secondary insurance are both read from PatientInsurance records. The
            // order is left unchanged when the key matches none.
            if (string.IsNullOrEmpty(order.SecondaryInsuranceKey)) return;

            var insurance = (PatientInsuranceInfo)Entities.Get("PatientInsurance", order.SecondaryInsuranceKey);
            if (insurance != null)
            {
                order.FillSecondaryInsuranceInfo(insurance);
            }
        }

        private void FillOrderPrimaryInsuranceInfo(TestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.PrimaryInsuranceKey)) return;

            var insurance = (PatientInsuranceInfo)Entities.Get("PatientInsurance", order.PrimaryInsuranceKey);
            if (insurance != null)
            {
                order.FillPrimaryInsuranceInfo(insurance);
            }
        }

        private void FillOrderPatientInfo(PendingOrderInfo order)
        {
            // Unlike the other fill steps, this one has no key check, and patient details are
            // copied only when a patient is found.
            var patient = (PatientInfo)Entities.Get("Patient", order.PatientKey);
            if (patient != null)
            {
                order.FillPatientInfo(patient);
            }
        }

        private void FillOrderPublicHealthOfficialInfo(PendingOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.OfficialKey)) return;

            // The public health official is stored as a lab contact, so it is looked up in the
            // LabContact set.
            var official = (LabContactInfo)Entities.Get("LabContact", order.OfficialKey);

            order.FillPublicHealthOfficialInfo(official);
        }

        private void FillOrderCollectionFacilityInfo(PendingOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.CollectionFacilityKey)) return;

            // The collection facility and the ordering facility are both read from Facility
            // records, each by its own key.
            var facility = (FacilityInfo)Entities.Get("Facility", order.CollectionFacilityKey);

            order.FillCollectionFacilityInfo(facility);
        }
        private void FillOrderFacilityInfo(PendingOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.FacilityKey)) return;

            var facility = (FacilityInfo)Entities.Get("Facility", order.FacilityKey);

            order.FillFacilityInfo(facility);
        }
        private void SetFormInfo(PendingOrderInfo order)
        {
            // A form name that is already set is never overwritten, and the name is looked up only
            // when a form key is present.
            if (string.IsNullOrEmpty(order.FormName) && !string.IsNullOrEmpty(order.FormKey))
            {
                var form = this.FormRepo.Get(order.FormKey);
                if (form != null)
                {
                    order.FormName = form.Name;
                }
            }
        }

        private void CheckForDuplication(PendingOrderInfo item)
        {
            // A pending order may not reuse the key of an existing test order. Such a save fails
            // with EntityDuplicationException.
            if (Entities.Get("TestOrder", item.Key) != null) throw new EntityDuplicationException();
        }
    }
}
