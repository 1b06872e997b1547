using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.EventArgs;
using ALDANIX.Business.Helpers;
using ALDANIX.Business.Encryption;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Request;
using ALDANIX.Business.Settings;
using ALDANIX.CoreExtensions.quaroMex;
using ALDANIX.Repository.quaroMex;
using ALDANIX.Repository.quaroMex.Extensions;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace ALDANIX.CoreExtensions.quaroMex
{
    //set of functions to perform for order 
    public class TestOrders : IGenericExtensionService
    {
        IServiceProvider Services { get; set; }
        CoreSettings Settings { get; set; }
        EntityManager Entities { get; set; }
        GenericRepository<TestOrderInfo> TestOrderRepo;
        private const string DateOnlyFormateString = "MM/dd/yyyy";
        
        /// <summary>
        /// Setup must run before Start, because Start resolves the entity manager and repository
        /// from the services stored here.
        /// </summary>
        public void Setup(CoreSettings settings, IServiceProvider services)
        {
            Settings = settings;
            Services = services;
        }
        public void Start()
        {
            Entities = Services.GetRequiredService<EntityManager>();

            //connect events of repository objects after retrieving them from service provider
            
            TestOrderRepo = Services.GetRequiredService<GenericRepository<TestOrderInfo>>();
            // The handlers hook into every TestOrderInfo save made through this repository, so
            // each add also runs the update handlers through the Update call in
            // TestOrder_AfterAdd.
            TestOrderRepo.BeforeAdd += TestOrder_BeforeAdd;
            TestOrderRepo.AfterAdd += TestOrder_AfterAdd;
            TestOrderRepo.BeforeUpdate += TestOrder_BeforeUpdate;
            TestOrderRepo.AfterUpdate += TestOrder_AfterUpdate;
        }

        /// <summary>
        /// to do any time correction and other operations 
        /// on test order
        /// </summary>
        /// <param name="order"></param>
        private void CorrectDates(TestOrderInfo order)
        {
            // MinValue marks a submit date that was never set, and it is replaced by the current
            // UTC time.
            if (order.DateSubmitted == DateTime.MinValue)
                order.DateSubmitted = DateTime.UtcNow;
            if (order.TimeCollected.HasValue && order.DateCollected.HasValue)
            {
                //user time zone
                if (order.DateCollected.Value.TimeOfDay == TimeSpan.Zero)
                {
                    DateTime withTime = order.DateCollected.Value.Add(order.TimeCollected.Value.TimeOfDay);
                    order.DateCollected = withTime.AdjustUserTimeZone(SessionManager.CurrentSession.UserLocalTime);
                }
            }
            if (!string.IsNullOrEmpty(order.PatientDateOfBirth))
            {
                // Convert.ToDateTime throws FormatException on text it cannot parse. The day is
                // kept as given; only the MM/dd/yyyy date part is stored.
                order.PatientDateOfBirth = Convert.ToDateTime(order.PatientDateOfBirth, CultureInfo.InvariantCulture).ToString(DateOnlyFormateString, CultureInfo.InvariantCulture);
            }
            if (!string.IsNullOrEmpty(order.PatientDateOfDeath))
            {
                // The death date follows the same parsing and date-only format as the birth date.
                order.PatientDateOfDeath = Convert.ToDateTime(order.PatientDateOfDeath, CultureInfo.InvariantCulture).ToString(DateOnlyFormateString, CultureInfo.InvariantCulture);
            }
            // The session's local time is stored wrapped in single quotes.
            order.UserLocalTime = $"'{SessionManager.CurrentSession.UserLocalTime}'";
        }

        /// <summary>
        /// After update event for test order
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TestOrder_AfterUpdate(object sender, EntityEventArg e)
        {
            //perform any operation after update
            var order = e.Item as TestOrderInfo;
        }

        /// <summary>
        /// Before Update event for test order
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TestOrder_BeforeUpdate(object sender, EntityEventArg e)
        {
            //perform any operation before the test order is updated
            var order = e.Item as TestOrderInfo;
            // A locked order keeps its copied facility, patient, insurance, physician and contact
            // details, its dates and its encoded key. Only the form step below still runs.
            if (!order.IsLocked)// order is not locked then we can update all changes
            {
                if (!string.IsNullOrEmpty(order.FacilityKey))
                    FillOrderFacilityInfo(order);
                if (!string.IsNullOrEmpty(order.CollectionFacilityKey))
                    FillOrderCollectionFacilityInfo(order);
                if (!string.IsNullOrEmpty(order.OfficialKey))
                    FillOrderPublicHealthOfficialInfo(order);
                //-------------Patient-------------
                if (!string.IsNullOrEmpty(order.PatientKey))
                    FillOrderPatientInfo(order);
                //---------- Insurance -----------------
                if (!string.IsNullOrEmpty(order.PrimaryInsuranceKey))
                    FillOrderPrimaryInsuranceInfo(order);
                if (!string.IsNullOrEmpty(order.SecondaryInsuranceKey))
                    FillOrderSecondaryInsuranceInfo(order);
                //---------- Physician -----------------
                if (!string.IsNullOrEmpty(order.PhysicianKey))
                    FillOrderPhysicianInfo(order);
                //---------- Lab Contact -----------------
                if (!string.IsNullOrEmpty(order.ContactKey))
                    FillOrderLabContactInfo(order);
                // Dates are corrected after the lookups so that copied values such as patient
                // birth dates are normalized too.
                CorrectDates(order);
                // The flag is set again on every unlocked save, so the accessioning report is not
                // dropped by an edit.
                order.HasAccessioningReport = true; //turn on this flag to have reports populated for an order
                //encode the key for security reasons
                order.KeyEncoded = TK5Cryptography.EncodeString(order.Key);
            }
            //helps in storing any changes to a test order form information on the server. This does not require
            //locking of an order
            if (!string.IsNullOrEmpty(order.FormKey))
                FillOrderFormInfo(order);
        }

        /// <summary>
        /// after a test order is added
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TestOrder_AfterAdd(object sender, EntityEventArg e)
        {
            //perform operation after a test order has been added
            var order = e.Item as TestOrderInfo;
            //we will request a server side process to generate pdf type of accession report for this order
            var task = SendToReporting(order,order.Key);
            task.ContinueWith(t => Services.GetRequiredService<ILogger>().LogError(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            // SendToReporting is started above and keeps running while the draft is removed and
            // the order locked; its file name result is not read here, and a failure is logged.
            var po = this.Entities.Get("PendingOrder", order.Key);
            if (po != null)
            {
                // The pending draft shares its key with the order, and deleting it only when Get
                // finds it avoids deleting a missing entity.
                this.Entities.Delete("PendingOrder", order.Key);
            }
            // Setting IsLocked before Update means BeforeUpdate skips the lookups, date handling
            // and key encoding on this save and on later saves, so the details filled in at add
            // time stay fixed.
            order.IsLocked = true;//lock after correcting and saving all changes.
            TestOrderRepo.Update(order);
        }

        /// <summary>
        /// Before a test order is added
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TestOrder_BeforeAdd(object sender, EntityEventArg e)
        {
            //perform operations before a test order is stored in the database
            var order = e.Item as TestOrderInfo;
            // The creator is recorded only when the order is added, and updates leave it
            // unchanged.
            order.FillOrderCreatedByInfo(SessionManager.CurrentUser);
            if (!string.IsNullOrEmpty(order.FacilityKey))
                FillOrderFacilityInfo(order);
            if (!string.IsNullOrEmpty(order.CollectionFacilityKey))
                FillOrderCollectionFacilityInfo(order);
            if (!string.IsNullOrEmpty(order.OfficialKey))
                FillOrderPublicHealthOfficialInfo(order);
            //-------------Patient-------------
            if (!string.IsNullOrEmpty(order.PatientKey))
                FillOrderPatientInfo(order);
            //---------- Insurance -----------------
            if (!string.IsNullOrEmpty(order.PrimaryInsuranceKey))
                FillOrderPrimaryInsuranceInfo(order);
            if (!string.IsNullOrEmpty(order.SecondaryInsuranceKey))
                FillOrderSecondaryInsuranceInfo(order);
            //---------- Physician -----------------
            if (!string.IsNullOrEmpty(order.PhysicianKey))
                FillOrderPhysicianInfo(order);
            //---------- Lab Contact -----------------
            if (!string.IsNullOrEmpty(order.LabContactKey))
                FillOrderLabContactInfo(order);
            //---------- Order Form --------------------
            if (!string.IsNullOrEmpty(order.FormKey))
                FillOrderFormInfo(order);
            // Like the update path, this runs after all lookups so copied dates are normalized as
            // well.
            CorrectDates(order);
            order.HasAccessioningReport = true;//turn on this flag to have reports populated for an order
            //encode the key for security reasons
            order.KeyEncoded = TK5Cryptography.EncodeString(order.Key);
        }
        private void FillOrderFormInfo(TestOrderInfo order)
        {

        }
        #region orderinfo and entity
        private void FillOrderLabContactInfo(TestOrderInfo order)
        {
            // Each fill method repeats its caller's key check so it can be called on its own. If
            // no entity is found, the order's fields stay as they were. The cast throws if the
            // stored entity has another type.
            if (string.IsNullOrEmpty(order.LabContactKey)) return;
            LabContactInfo contactPerson = (LabContactInfo)Entities.Get("LabContact", order.LabContactKey);
            if (contactPerson != null)
                order.FillLabContactInfo(contactPerson);
        }


        private void FillOrderPhysicianInfo(TestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.PhysicianKey)) return;
            PhysicianInfo physician = (PhysicianInfo)Entities.Get("Physician", order.PhysicianKey);
            if (physician != null)
                order.FillPhysicianInfo(physician);
        }

        private void FillOrderSecondaryInsuranceInfo(TestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.SecondaryInsuranceKey)) return;
            // Both insurance slots read from the same "InsuranceProvider" entity set and differ
            // only in the key and the fields they fill.
            InsuranceProviderInfo secondaryInsurance = (InsuranceProviderInfo)Entities.Get("InsuranceProvider", order.SecondaryInsuranceKey);
            if (secondaryInsurance != null)
                order.FillSecondaryInsuranceInfo(secondaryInsurance);
        }

        private void FillOrderPrimaryInsuranceInfo(TestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.PrimaryInsuranceKey)) return;
            InsuranceProviderInfo primaryInsurance = (InsuranceProviderInfo)Entities.Get("InsuranceProvider", order.PrimaryInsuranceKey);
            if (primaryInsurance != null)
                order.FillPrimaryInsuranceInfo(primaryInsurance);
        }

        private void FillOrderPatientInfo(TestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.PatientKey)) return;
            PatientInfo patient = (PatientInfo)Entities.Get("Patient", order.PatientKey);
            if (patient != null)
                order.FillPatientInfo(patient);
        }

        private void FillOrderPublicHealthOfficialInfo(TestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.OfficialKey)) return;
            // The public health official is kept with the lab contacts, so it is looked up under
            // "LabContact" with OfficialKey.
            LabContactInfo publicHealthOfficial = (LabContactInfo)Entities.Get("LabContact", order.OfficialKey);
            if (publicHealthOfficial != null)
                order.FillPublicHealthOfficialInfo(publicHealthOfficial);
        }

        private void FillOrderCollectionFacilityInfo(TestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.CollectionFacilityKey)) return;
            // The collection facility and the ordering facility both come from "Facility" but fill
            // different fields on the order.
            FacilityInfo collectionFacility = (FacilityInfo)Entities.Get("Facility", order.CollectionFacilityKey);
            if (collectionFacility != null)
                order.FillCollectionFacilityInfo(collectionFacility);
        }

        private void FillOrderFacilityInfo(TestOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.FacilityKey)) return;
            FacilityInfo facility = (FacilityInfo)Entities.Get("Facility", order.FacilityKey);
            if (facility != null)
                order.FillFacilityInfo(facility);
        }

        #endregion
        #region entity events

        private async Task<string> SendToReporting(TestOrderInfo reportableItem, string unique)
        {
            // The template name is the upper-cased state code, so StateCode must not be null. The
            // data object is the order's extended property set.
            ReportCreationRequest reportRequest = new ReportCreationRequest() { DataObject = reportableItem.ExtendObjectProperties(), Template=this.Settings.StateCode.ToUpper() };

            using (var client = new HttpClient())
            {
                var json = FileCache.SerializeJson(reportRequest);

                var stringContent = new StringContent(json, Encoding.UTF8, "application/json");
                // The request goes to the "/pdf" path of the extension service endpoint, and the
                // response body is saved as the PDF.
                var response = await client.PostAsync(new Uri($"{this.Settings.ExtensionServiceEndpoint.TrimEnd('/')}/pdf"), stringContent);
                // Each order gets its own folder under the reporting location, named by the key
                // passed in, which is the order key.
                var location = Path.Combine(this.Settings.ReportingServiceLocation, unique);

                if (!Directory.Exists(location))
                    Directory.CreateDirectory(location);
                // For example, the key "A1" gives the file A1/A1-Accessioning.pdf under the
                // reporting location.
                var fileName = $"{unique}-Accessioning.pdf";
                // `contents` is a data stream that contains file content.
                using (var contents = await response.Content.ReadAsStreamAsync())
                using (var fileStream = File.OpenWrite(Path.Combine(location, fileName)))
                {
                    contents.CopyTo(fileStream);
                    fileStream.Flush();
                }
                return fileName;
            }
        }


        #endregion
    }
}
