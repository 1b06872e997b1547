using System;
using System.Collections.Generic;
using ALDANIX.Business.Enums;

namespace ALDANIX.Business.Entity.Environmental
{
    /// <summary>A sample sent for testing, with copies of its facility, patient and physician.</summary>
    public class SampleInfo : EntityRecord
    {
        public TestOrderStatus Status { get; set; }
        /// <summary>The status translated into every language, each followed by a comma.</summary>
        public string Tag { get; set; }
        public bool IsPending { get; set; }
        public string FormKey { get; set; }
        public string FormName { get; set; }
        public string UserLocalTime { get; set; }
        public string UserLocalTimezoneId { get; set; }
        public DateTime? DateSubmitted { get; set; }
        public DateTime? DateCollected { get; set; }
        public DateTime? DateReceived { get; set; }
        public DateTime? DateReportViewed { get; set; }
        public bool HasAccessioningReport { get; set; }
        public List<SampleTestRef> Tests { get; set; }
        /// <summary>The distinct codes of Tests, rebuilt on every save.</summary>
        public List<string> TestCodes { get; set; }
        public List<OrderResultInfo> Results { get; set; } = new List<OrderResultInfo>();

        public string CreatedByEmail { get; set; }
        public string CreatedByTitle { get; set; }

        public string FacilityKey { get; set; }
        public string FacilityLimsKey { get; set; }
        public string FacilityLimsId { get; set; }
        public string FacilityName { get; set; }
        public string FacilityType { get; set; }
        public string FacilityTypeOther { get; set; }
        public string FacilityLabType { get; set; }
        public string FacilityLabTypeOther { get; set; }
        public string FacilityLabTypeNumber { get; set; }
        public string FacilityCliaNumber { get; set; }
        public string FacilityNpi { get; set; }
        public string FacilityAgencyNumber { get; set; }
        public string FacilityDepartment { get; set; }
        public string FacilityContact { get; set; }
        public string FacilityContactFirstName { get; set; }
        public string FacilityContactLastName { get; set; }
        public string FacilityAddress { get; set; }
        public string FacilityAddressLine2 { get; set; }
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
        public string PatientLimsPid { get; set; }
        public string PatientExternalPid { get; set; }
        public string PatientMrn { get; set; }
        public string PatientFirstName { get; set; }
        public string PatientMiddleName { get; set; }
        public string PatientLastName { get; set; }
        /// <summary>MM/dd/yyyy.</summary>
        public string PatientDateOfBirth { get; set; }
        /// <summary>MM/dd/yyyy.</summary>
        public string PatientDateOfDeath { get; set; }
        public bool? PatientIsDeceased { get; set; }
        public string PatientGender { get; set; }
        public string PatientGenderOther { get; set; }
        public string PatientRace { get; set; }
        public List<string> PatientRaces { get; set; }
        public string PatientRaceOther { get; set; }
        public string PatientEthnicity { get; set; }
        public string PatientReligion { get; set; }
        public string PatientMaritalStatus { get; set; }
        public string PatientMaritalStatusOther { get; set; }
        public string PatientOccupation { get; set; }
        public string PatientPregnant { get; set; }
        public DateTime? PatientEstimatedDueDate { get; set; }
        public DateTime? PatientDateOfImplant { get; set; }
        public string PatientRecentTravelHistory { get; set; }
        public string PatientSuspectedDisease { get; set; }
        public string PatientSocialSecurityNumber { get; set; }
        public string PatientMedicaidNumber { get; set; }
        public string PatientAddress { get; set; }
        public string PatientAddressLine2 { get; set; }
        public string PatientCity { get; set; }
        public string PatientCounty { get; set; }
        public string PatientCountyCode { get; set; }
        public string PatientState { get; set; }
        public string PatientZipCode { get; set; }
        public string PatientCountry { get; set; }
        public string PatientPhoneMain { get; set; }
        public string PatientPhoneFax { get; set; }
        public string PatientEmail { get; set; }

        public string PhysicianKey { get; set; }
        public string PhysicianLimsKey { get; set; }
        public string PhysicianTitle { get; set; }
        public string PhysicianFirstName { get; set; }
        public string PhysicianLastName { get; set; }
        public string PhysicianFullName { get; set; }
        public string PhysicianNpi { get; set; }
        public string PhysicianAddress { get; set; }
        public string PhysicianAddress2 { get; set; }
        public string PhysicianCity { get; set; }
        public string PhysicianState { get; set; }
        public string PhysicianZipCode { get; set; }
        public string PhysicianCountry { get; set; }
        public string PhysicianPhoneMain { get; set; }
        public string PhysicianPhoneFax { get; set; }
        public string PhysicianEmail { get; set; }
    }

    /// <summary>A test or panel chosen for a sample: its code and, for a panel, its member tests.</summary>
    public class SampleTestRef
    {
        public string Value { get; set; }
        public List<SampleTestDetail> Details { get; set; }
    }

    /// <summary>A member test of a panel, with its description when there is one.</summary>
    public class SampleTestDetail
    {
        public string Value { get; set; }
        public SampleTestInfo Details { get; set; }
    }
}
