/*
 * Before a pending order is added or updated, copies the details of each record it references into
 * the order, then normalises its dates. Referenced records include facilities, the public health
 * official, patient, insurers, physician and, on update, the lab contact. Setup stores the
 * settings and the provider. Start must follow, resolving the EntityManager used for every lookup
 * and the typed repository, then subscribing four handlers. Lookups pass a type name and key to
 * Entities.Get and cast the result. None of these handlers has a try block, so a failed lookup,
 * cast or date parse propagates out of the handler.
 */
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.EventArgs;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Settings;
using ALDANIX.Repository.quaroMex;
using ALDANIX.Repository.quaroMex.Extensions;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Globalization;

namespace ALDANIX.CoreExtensions.quaroMex
{
    public class PendingOrders : IGenericExtensionService
    {
        /// <summary>
        /// Shared by the birth and death conversions so both fields end up in the same month-first
        /// form.
        /// </summary>
        const string DateOnlyFormateString = "MM/dd/yyyy";

        GenericRepository<PendingOrderInfo> PendingOrderRepo;

        IServiceProvider Services { get; set; }
        EntityManager Entities { get; set; }
        CoreSettings Settings { get; set; }

        public void Setup(CoreSettings settings, IServiceProvider services)
        {
            Settings = settings;
            Services = services;
        }

        public void Start()
        {
            // The fill methods read Entities, so handlers only work once Start has run.
            Entities = Services.GetRequiredService<EntityManager>();
            PendingOrderRepo = Services.GetRequiredService<GenericRepository<PendingOrderInfo>>();

            PendingOrderRepo.BeforeAdd += PendingOrder_BeforeAdd;
            PendingOrderRepo.AfterAdd += PendingOrder_AfterAdd;
            PendingOrderRepo.BeforeUpdate += PendingOrder_BeforeUpdate;
            PendingOrderRepo.AfterUpdate += PendingOrder_AfterUpdate;
        }

        /// <summary>
        /// A DateSubmitted still at DateTime.MinValue counts as unset and gets the current UTC
        /// time; any other value is kept. Birth and death strings keep their day. An unparsable
        /// string throws FormatException.
        /// </summary>
        private void CorrectDates(PendingOrderInfo order)
        {
            if (order.DateSubmitted== System.DateTime.MinValue)
                order.DateSubmitted = System.DateTime.UtcNow;

            // For example, "1975-12-01T08:30:00" becomes "12/01/1975"; the time of day is dropped.
            if (!string.IsNullOrEmpty(order.PatientDateOfBirth))
                order.PatientDateOfBirth = System.Convert.ToDateTime(order.PatientDateOfBirth, CultureInfo.InvariantCulture).ToString(DateOnlyFormateString, CultureInfo.InvariantCulture);

            if (!string.IsNullOrEmpty(order.PatientDateOfDeath))
                order.PatientDateOfDeath = System.Convert.ToDateTime(order.PatientDateOfDeath, CultureInfo.InvariantCulture).ToString(DateOnlyFormateString, CultureInfo.InvariantCulture);

        }
        private void PendingOrder_AfterUpdate(object sender, EntityEventArg e)
        {
            PendingOrderInfo order = e.Item as PendingOrderInfo;

        }

        private void PendingOrder_BeforeUpdate(object sender, EntityEventArg e)
        {
            // If the item is not a PendingOrderInfo, order is null and the first key read below
            // throws NullReferenceException.
            PendingOrderInfo order = e.Item as PendingOrderInfo;

            // Each key is checked here and again inside its fill method; an empty key leaves that
            // part of the order as it already is.
            if (!string.IsNullOrEmpty(order.FacilityKey))
                FillOrderFacilityInfo(order);

            if (!string.IsNullOrEmpty(order.CollectionFacilityKey))
                FillOrderCollectionFacilityInfo(order);

            if (!string.IsNullOrEmpty(order.OfficialKey))
                FillOrderPublicHealthOfficialInfo(order);

            if (!string.IsNullOrEmpty(order.PatientKey))
                FillOrderPatientInfo(order);

            if (!string.IsNullOrEmpty(order.PrimaryInsuranceKey))
                FillOrderPrimaryInsuranceInfo(order);

            if (!string.IsNullOrEmpty(order.SecondaryInsuranceKey))
                FillOrderSecondaryInsuranceInfo(order);

            if (!string.IsNullOrEmpty(order.PhysicianKey))
                FillOrderPhysicianInfo(order);

            // Update fills from LabContactKey, while add checks ContactKey instead.
            if (!string.IsNullOrEmpty(order.LabContactKey))
                FillOrderLabContactInfo(order);

            if (!string.IsNullOrEmpty(order.FormKey))
                FillOrderFormInfo(order);

            // CorrectDates runs last, so it acts on whatever the fill steps left in the date
            // fields.
            CorrectDates(order);
        }

        private void PendingOrder_AfterAdd(object sender, EntityEventArg e)
        {
            PendingOrderInfo order = e.Item as PendingOrderInfo;
        }

        private void PendingOrder_BeforeAdd(object sender, EntityEventArg e)
        {
            PendingOrderInfo order = e.Item as PendingOrderInfo;

            // The creator is stamped only on add; updates keep the stored creator.
            order.FillOrderCreatedByInfo(SessionManager.CurrentUser);

            if (!string.IsNullOrEmpty(order.FacilityKey))
                FillOrderFacilityInfo(order);

            if (!string.IsNullOrEmpty(order.CollectionFacilityKey))
                FillOrderCollectionFacilityInfo(order);

            if (!string.IsNullOrEmpty(order.OfficialKey))
                FillOrderPublicHealthOfficialInfo(order);

            if (!string.IsNullOrEmpty(order.PatientKey))
                FillOrderPatientInfo(order);

            if (!string.IsNullOrEmpty(order.PrimaryInsuranceKey))
                FillOrderPrimaryInsuranceInfo(order);

            if (!string.IsNullOrEmpty(order.SecondaryInsuranceKey))
                FillOrderSecondaryInsuranceInfo(order);

            if (!string.IsNullOrEmpty(order.PhysicianKey))
                FillOrderPhysicianInfo(order);

            // Add checks ContactKey where update checks LabContactKey.
            if (!string.IsNullOrEmpty(order.ContactKey))
                FillOrderContactInfo(order);

            if (!string.IsNullOrEmpty(order.FormKey))
                FillOrderFormInfo(order);

            CorrectDates(order);
        }

        private void FillOrderFormInfo(PendingOrderInfo order)
        {

        }


        private void FillOrderContactInfo(PendingOrderInfo order)
        {

        }

        private void FillOrderLabContactInfo(PendingOrderInfo order)
        {
            // The guard repeats the caller's check so the method is also correct when called on
            // its own.
            if (string.IsNullOrEmpty(order.LabContactKey)) return;
            // A record of another type makes the cast throw InvalidCastException; a null from Get
            // passes the cast and reaches FillLabContactInfo.
            LabContactInfo value = (LabContactInfo)Entities.Get("LabContact", order.LabContactKey);
            order.FillLabContactInfo(value);
        }

        private void FillOrderPhysicianInfo(PendingOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.PhysicianKey)) return;
            PhysicianInfo value = (PhysicianInfo)Entities.Get("Physician", order.PhysicianKey);
            order.FillPhysicianInfo(value);
        }

        private void FillOrderSecondaryInsuranceInfo(PendingOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.SecondaryInsuranceKey)) return;
            // Both insurers come from the same "InsuranceProvider" set, so equal primary and
            // secondary keys copy the same provider twice.
            InsuranceProviderInfo value = (InsuranceProviderInfo)Entities.Get("InsuranceProvider", order.SecondaryInsuranceKey);
            order.FillSecondaryInsuranceInfo(value);
        }

        private void FillOrderPrimaryInsuranceInfo(PendingOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.PrimaryInsuranceKey)) return;
            InsuranceProviderInfo value = (InsuranceProviderInfo)Entities.Get("InsuranceProvider", order.PrimaryInsuranceKey);
            order.FillPrimaryInsuranceInfo(value);
        }

        private void FillOrderPatientInfo(PendingOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.PatientKey)) return;
            // The patient's details are copied before CorrectDates runs, so dates taken from the
            // patient are normalised along with the order's own.
            PatientInfo value = (PatientInfo)Entities.Get("Patient", order.PatientKey);
            order.FillPatientInfo(value);
        }

        private void FillOrderPublicHealthOfficialInfo(PendingOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.OfficialKey)) return;
            // The public health official is looked up among "LabContact" records, using
            // OfficialKey as the key.
            LabContactInfo value = (LabContactInfo)Entities.Get("LabContact", order.OfficialKey);
            order.FillPublicHealthOfficialInfo(value);
        }

        private void FillOrderCollectionFacilityInfo(PendingOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.CollectionFacilityKey)) return;
            // The collection facility and the main facility come from the same "Facility" set and
            // may share a key.
            FacilityInfo value = (FacilityInfo)Entities.Get("Facility", order.CollectionFacilityKey);
            order.FillCollectionFacilityInfo(value);
        }

        private void FillOrderFacilityInfo(PendingOrderInfo order)
        {
            if (string.IsNullOrEmpty(order.FacilityKey)) return;
            // Facility details are filled first in both handlers, ahead of every other lookup.
            FacilityInfo value = (FacilityInfo)Entities.Get("Facility", order.FacilityKey);
            order.FillFacilityInfo(value);
        }
    }
}
