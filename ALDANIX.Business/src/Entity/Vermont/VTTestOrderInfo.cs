using System;
using System.Collections.Generic;
using ALDANIX.Business.Enums;

namespace ALDANIX.Business.Entity.Vermont
{
    /// <summary>A Vermont test order, with copies of its facility, patient, contact and insurances.</summary>
    public class VTTestOrderInfo : EntityRecord
    {
        /// <summary>
        /// A new order's status is Draft, the first member of TestOrderStatus, until set.
        /// </summary>
        public TestOrderStatus Status { get; set; }
        /// <summary>The status as text, kept as a field for the index.</summary>
        public string StatusString { get => Status.ToString(); set { } }
        public bool IsPending { get; set; }
        public bool IsLocked { get; set; }
        public string FormKey { get; set; }
        public string FormName { get; set; }
        /// <summary>The user's local time when the order was first saved, wrapped in single quotes.</summary>
        public string UserLocalTime { get; set; }
        /// <summary>"POSITIVE" or another outcome; null until there is one.</summary>
        public string Outcome { get; set; }

        /// <summary>
        /// Not nullable, so it reads as DateTime.MinValue until set. The dates below stay null
        /// until their step is recorded.
        /// </summary>
        public DateTime DateCreated { get; set; }
        public DateTime? DateSubmitted { get; set; }
        public DateTime? DateReceived { get; set; }
        public DateTime? DateInProcess { get; set; }
        public DateTime? DateCanceled { get; set; }
        public DateTime? DateFirstAmend { get; set; }
        public DateTime? DateAmended { get; set; }

        public bool HasAccessioningReport { get; set; }
        public bool HasAmendedReport { get; set; }
        public bool HasFinalReport { get; set; }
        public bool HasPrelimReport { get; set; }
        public bool HasOtherReports { get; set; }
        /// <summary>
        /// A plain flag of its own. Nothing in this class derives it from the five flags above, so
        /// it changes only when set directly.
        /// </summary>
        public bool HasAnyReport { get; set; }

        /// <summary>Values of the tests chosen; Tests is rebuilt from them on every save.</summary>
        public List<string> TestsSelected { get; set; }
        /// <summary>
        /// None of these lists has an initializer, so on a new order they are null, not empty.
        /// Check before adding or looping.
        /// </summary>
        public List<TestInfo> Tests { get; set; }
        public List<string> ConfirmationTestsSelected { get; set; }
        public List<TestInfo> ConfirmationTests { get; set; }
        public List<string> Drugs { get; set; }
        public List<string> IcdCodes { get; set; }

        public string CreatedByFirstName { get; set; }
        public string CreatedByLastName { get; set; }
        public string CreatedByEmail { get; set; }
        public string CreatedByPhoneMain { get; set; }
        public string CreatedByTitle { get; set; }

        public string FacilityKey { get; set; }
        public string FacilityName { get; set; }
        public string FacilityAddress { get; set; }
        public string FacilityCity { get; set; }
        public string FacilityCounty { get; set; }
        public string FacilityState { get; set; }
        public string FacilityZipCode { get; set; }
        public string FacilityCountry { get; set; }
        public string FacilityPhoneMain { get; set; }
        public string FacilityPhoneFax { get; set; }
        public string FacilityEmail { get; set; }

        public string PatientKey { get; set; }
        public string PatientLimsKey { get; set; }
        public string PatientMrn { get; set; }
        public string PatientFirstName { get; set; }
        public string PatientMiddleName { get; set; }
        public string PatientLastName { get; set; }
        /// <summary>MM/dd/yyyy.</summary>
        public string PatientDateOfBirth { get; set; }
        public string PatientGender { get; set; }
        public string PatientRace { get; set; }
        public string PatientEthnicity { get; set; }
        public string PatientSocialSecurityNumber { get; set; }
        public string PatientAddress { get; set; }
        public string PatientAddressLine2 { get; set; }
        public string PatientCity { get; set; }
        public string PatientCounty { get; set; }
        public string PatientState { get; set; }
        public string PatientZipCode { get; set; }
        public string PatientCountry { get; set; }
        public string PatientPhoneMain { get; set; }
        public string PatientEmail { get; set; }

        public string PatientPrimaryInsuranceKey { get; set; }
        public string PatientPrimaryInsuranceName { get; set; }
        public string PatientPrimaryInsuranceGroupNumber { get; set; }
        public string PatientPrimaryInsuranceIDNumber { get; set; }
        public string PatientPrimaryInsuranceSubscriberName { get; set; }
        public string PatientPrimaryInsuranceRelationshipToSubscriber { get; set; }

        public string PatientSecondaryInsuranceKey { get; set; }
        public string PatientSecondaryInsuranceName { get; set; }
        public string PatientSecondaryInsuranceGroupNumber { get; set; }
        public string PatientSecondaryInsuranceIDNumber { get; set; }
        public string PatientSecondaryInsuranceSubscriberName { get; set; }
        public string PatientSecondaryInsuranceRelationshipToSubscriber { get; set; }

        public string ContactKey { get; set; }
        public string ContactType { get; set; }
        public string ContactTitle { get; set; }
        public string ContactFirstName { get; set; }
        public string ContactLastName { get; set; }
        public string ContactFullName { get; set; }
        public string ContactNpi { get; set; }
        public string ContactAddress { get; set; }
        public string ContactAddress2 { get; set; }
        public string ContactCity { get; set; }
        public string ContactState { get; set; }
        public string ContactZipCode { get; set; }
        public string ContactCountry { get; set; }
        public string ContactPhoneMain { get; set; }
        public string ContactPhoneFax { get; set; }
        public string ContactEmail { get; set; }
    }

    /// <summary>A copy of a Vermont order made for the report templates, with the names of its tests.</summary>
    public class VTTestOrderExt : VTTestOrderInfo
    {
        /// <summary>
        /// Null until filled, like the lists of the base class.
        /// </summary>
        public List<string> TestsNames { get; set; }
        public List<string> ConfirmationTestsNames { get; set; }
    }
}
