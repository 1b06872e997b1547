using System;
using ALDANIX.Business.Enums;

namespace ALDANIX.Business.Entity
{
    /// <summary>An insurance policy of a patient.</summary>
    public class PatientInsuranceInfo : EntityRecord
    {
        public PortalStatus InternalStatus { get; set; }
        public string PatientKey { get; set; }
        public string InsuranceProviderKey { get; set; }
        public string Name { get; set; }
        public string CompName { get; set; }
        /// <summary>
        /// The test order's insurance type and category come from InsuranceProviderInfo through
        /// FillPrimaryInsuranceInfo, not from these policy fields.
        /// </summary>
        public string InsuranceType { get; set; }
        public string Status { get; set; }
        public string Code { get; set; }
        public string Category { get; set; }
        public string PolicyId { get; set; }
        public string GroupNumber { get; set; }
        public string SubscriberNumber { get; set; }
        public string InsuredFullName { get; set; }
        public string RelationshipToInsured { get; set; }
        public string PolicyHolderFirstName { get; set; }
        public string PolicyHolderMiddleName { get; set; }
        public string PolicyHolderLastName { get; set; }
        /// <summary>
        /// Kept as a string, while the policy's other dates are nullable DateTime values.
        /// </summary>
        public string PolicyHolderDateOfBirth { get; set; }
        public string PolicyHolderSSN { get; set; }
        public string PolicyHolderDriverLicense { get; set; }
        public string PolicyHolderEmployer { get; set; }
        public string PolicyHolderEmail { get; set; }
        public DateTime? InjuryDate { get; set; }
        public DateTime? DateStarted { get; set; }
        public DateTime? DateExpired { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string County { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public DateTime? DateRetired { get; set; }
        public string RetiredBy { get; set; }
    }

    /// <summary>An insurance company.</summary>
    public class InsuranceProviderInfo : EntityRecord
    {
        public string Name { get; set; }
        public string InsuranceType { get; set; }
        public string Category { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        /// <summary>
        /// FillPrimaryInsuranceInfo and FillSecondaryInsuranceInfo copy this into the order's
        /// insurance Country field; the provider has no Country of its own.
        /// </summary>
        public string County { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
    }

    /// <summary>An insurance of a patient, as the Vermont orders record it.</summary>
    public class VTPatientInsuranceInfo : EntityRecord
    {
        public PortalStatus InternalStatus { get; set; }
        public string PatientKey { get; set; }
        /// <summary>Whether this is the patient's primary insurance; a new one retires the active one of the same rank.</summary>
        public bool IsPrimary { get; set; }
        /// <summary>
        /// Held as a name only; this record carries no provider key.
        /// </summary>
        public string InsuranceProviderName { get; set; }
        public string GroupNumber { get; set; }
        public string IDNumber { get; set; }
        public string InsuredFullName { get; set; }
        public string RelationshipToInsured { get; set; }
        public DateTime? DateRetired { get; set; }
        public string RetiredBy { get; set; }
    }
}
