using System;
using System.Collections.Generic;
using ALDANIX.Business.Enums;

namespace ALDANIX.Business.Entity
{
    /// <summary>
    /// A test order. Besides its own fields it carries copies of the linked records (facility,
    /// collection facility, patient, insurances, physician, lab contact, official, contact, lab
    /// location, creator), refreshed from them on every save.
    /// </summary>
    public class TestOrderInfo : EntityRecord
    {
        public TestOrderStatus Status { get; set; }
        /// <summary>The status as text, kept as a field for the index.</summary>
        public string StatusString { get => Status.ToString(); set { } }
        public bool IsPending { get; set; }
        public bool IsLocked { get; set; }
        public bool IsSynced { get; set; }
        public string FormKey { get; set; }
        public string FormName { get; set; }
        public string BatchKey { get; set; }
        /// <summary>The user's local time when the order was first saved, wrapped in single quotes.</summary>
        public string UserLocalTime { get; set; }
        public string UserLocalTimezoneId { get; set; }
        /// <summary>
        /// Null until set; whole file contents travel with the order in memory.
        /// </summary>
        public Dictionary<string, byte[]> AttachedFiles { get; set; }

        /// <summary>
        /// Not nullable, so an order never given a creation date carries DateTime.MinValue.
        /// </summary>
        public DateTime DateCreated { get; set; }
        public DateTime? DateSubmitted { get; set; }
        public DateTime? DateCollected { get; set; }
        public DateTime? TimeCollected { get; set; }
        /// <summary>DateCollected as it arrived, before the collection time was merged into it.</summary>
        public DateTime? CollectionDate { get; set; }
        public DateTime? DateReceived { get; set; }
        public DateTime? DateInProcess { get; set; }
        public DateTime? DateCanceled { get; set; }
        public string CanceledBy { get; set; }
        public DateTime? DateOrderReviewed { get; set; }
        public DateTime? DateOrderApproved { get; set; }
        public DateTime? DateOrderRejected { get; set; }
        public DateTime? DateFinalReportViewed { get; set; }
        public DateTime? DateOtherReportViewed { get; set; }

        public bool HasAccessioningReport { get; set; }
        public bool HasFinalReport { get; set; }
        public bool HasPrelimReport { get; set; }
        public bool HasOtherReports { get; set; }
        /// <summary>
        /// Nothing in this class derives HasAnyReport from the four flags above; whoever sets those
        /// must set it too.
        /// </summary>
        public bool HasAnyReport { get; set; }

        /// <summary>Test names (strings).</summary>
        public List<object> Tests { get; set; }
        /// <summary>The tests chosen, with their analytes; copied into the order's results.</summary>
        public List<ResultTestInfo> TestsSelected { get; set; }
        /// <summary>
        /// Typed as object like Tests; TestOrderExt.ValidityTestsNames holds their names.
        /// </summary>
        public List<object> ValidityTests { get; set; }
        public List<AnalyteInfo> Analytes { get; set; }
        /// <summary>
        /// Drug keys; TestOrderExt.DrugsNames holds the names looked up for them.
        /// </summary>
        public List<string> Drugs { get; set; }
        /// <summary>
        /// TestOrderExt.IcdCodesNames holds the names for these codes.
        /// </summary>
        public List<string> IcdCodes { get; set; }
        /// <summary>Contact keys.</summary>
        public List<string> Contacts { get; set; }
        /// <summary>
        /// Each result's DateReceived is separate from the order's own DateReceived.
        /// </summary>
        public List<TestOrderResultInfo> OrderResults { get; set; }

        public string EpiProgramKey { get; set; }
        public string EpiProgramName { get; set; }
        public List<EpiQuestionInfo> EpiQuestions { get; set; }
        public bool IsFlaggedForEpiReview { get; set; }
        public EpiReviewStatus EpiReviewStatus { get; set; }
        public string ReviewKey { get; set; }
        public string ReviewName { get; set; }

        public string CreatedByFirstName { get; set; }
        public string CreatedByLastName { get; set; }
        public string CreatedByEmail { get; set; }
        public string CreatedByPhoneMain { get; set; }
        public string CreatedByTitle { get; set; }

        /// <summary>
        /// The facility copy has no Title or ZALRIRIX fields; those exist only for the collection
        /// facility.
        /// </summary>
        public string FacilityKey { get; set; }
        /// <summary>
        /// The order keeps both a LIMS key and the facility's LimsId; they are separate values.
        /// </summary>
        public string FacilityLimsKey { get; set; }
        public string FacilityLimsId { get; set; }
        public string FacilityHL7Id { get; set; }
        public string FacilityName { get; set; }
        public string FacilityType { get; set; }
        public string FacilityTypeOther { get; set; }
        public string FacilityLabType { get; set; }
        public string FacilityLabTypeOther { get; set; }
        public string FacilityLabTypeNumber { get; set; }
        public string FacilityCliaNumber { get; set; }
        /// <summary>
        /// FacilityInfo keeps Npi, NpiRaw and NpiFull; the order has room for only one.
        /// </summary>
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

        public string CollectionFacilityKey { get; set; }
        public string CollectionFacilityLimsKey { get; set; }
        public string CollectionFacilityLimsId { get; set; }
        public string CollectionFacilityName { get; set; }
        public string CollectionFacilityTitle { get; set; }
        public string CollectionFacilityType { get; set; }
        public string CollectionFacilityTypeOther { get; set; }
        public string CollectionFacilityLabType { get; set; }
        public string CollectionFacilityLabTypeOther { get; set; }
        public string CollectionFacilityLabTypeNumber { get; set; }
        public string CollectionFacilityCliaNumber { get; set; }
        public string CollectionFacilityNpi { get; set; }
        public string CollectionFacilityAgencyNumber { get; set; }
        public string CollectionFacilityDepartment { get; set; }
        public string CollectionFacilityZALRIRIXName { get; set; }
        public string CollectionFacilityZALRIRIXOther { get; set; }
        public string CollectionFacilityContactFirstName { get; set; }
        public string CollectionFacilityContactLastName { get; set; }
        public string CollectionFacilityAddress { get; set; }
        public string CollectionFacilityAddressLine2 { get; set; }
        public string CollectionFacilityCity { get; set; }
        public string CollectionFacilityCounty { get; set; }
        public string CollectionFacilityState { get; set; }
        public string CollectionFacilityZipCode { get; set; }
        public string CollectionFacilityCountry { get; set; }
        public string CollectionFacilityPhoneMain { get; set; }
        public string CollectionFacilityPhoneFax { get; set; }
        public string CollectionFacilityEmail { get; set; }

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
        /// <summary>
        /// Kept apart from PatientDateOfDeath; nothing here derives one from the other.
        /// </summary>
        public bool? PatientIsDeceased { get; set; }
        public string PatientGender { get; set; }
        public string PatientGenderOther { get; set; }
        public string PatientRace { get; set; }
        /// <summary>
        /// List form of the races, kept beside the single PatientRace.
        /// </summary>
        public List<string> PatientRaces { get; set; }
        public string PatientRaceOther { get; set; }
        public string PatientRaceOther2 { get; set; }
        public string PatientRaceOther3 { get; set; }
        public string PatientEthnicity { get; set; }
        public string PatientReligion { get; set; }
        public string PatientMaritalStatus { get; set; }
        public string PatientMaritalStatusOther { get; set; }
        public string PatientOccupation { get; set; }
        public string PatientPregnant { get; set; }
        public DateTime? PatientEstimatedDueDate { get; set; }
        public string PatientWeight { get; set; }
        public string PatientHeight { get; set; }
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
        /// <summary>
        /// Only the key is on the order; the secondary patient's details live on TestOrderExt,
        /// filled by FillSecondaryPatientDetails.
        /// </summary>
        public string SecondaryPatientKey { get; set; }

        /// <summary>
        /// FillPrimaryInsuranceInfo sets only the provider part of this block; the policy fields
        /// are not set by it.
        /// </summary>
        public string PrimaryInsuranceKey { get; set; }
        public string PrimaryInsuranceLimsKey { get; set; }
        public string PrimaryInsuranceName { get; set; }
        public string PrimaryInsuranceCompName { get; set; }
        public string PrimaryInsuranceType { get; set; }
        public string PrimaryInsuranceStatus { get; set; }
        public string PrimaryInsuranceCode { get; set; }
        public string PrimaryInsuranceCategory { get; set; }
        public string PrimaryInsurancePolicyId { get; set; }
        public string PrimaryInsuranceGroupNumber { get; set; }
        public string PrimaryInsuranceSubscriberNumber { get; set; }
        public string PrimaryInsuranceInsuredName { get; set; }
        public string PrimaryInsuranceRelationshipToInsured { get; set; }
        public string PrimaryInsurancePolicyHolderFirstName { get; set; }
        public string PrimaryInsurancePolicyHolderMiddleName { get; set; }
        public string PrimaryInsurancePolicyHolderLastName { get; set; }
        public string PrimaryInsurancePolicyHolderDateOfBirth { get; set; }
        public string PrimaryInsurancePolicyHolderSSN { get; set; }
        public string PrimaryInsurancePolicyHolderDriverLicense { get; set; }
        public string PrimaryInsurancePolicyHolderEmployer { get; set; }
        public string PrimaryInsurancePolicyHolderEmail { get; set; }
        public DateTime? PrimaryInsuranceInjuryDate { get; set; }
        public DateTime? PrimaryInsuranceDateStarted { get; set; }
        public DateTime? PrimaryInsuranceDateExpired { get; set; }
        public string PrimaryInsuranceAddress { get; set; }
        public string PrimaryInsuranceCity { get; set; }
        public string PrimaryInsuranceState { get; set; }
        public string PrimaryInsuranceZipCode { get; set; }
        /// <summary>Filled from the insurance's County (see FillPrimaryInsuranceInfo).</summary>
        public string PrimaryInsuranceCountry { get; set; }

        public string SecondaryInsuranceKey { get; set; }
        public string SecondaryInsuranceLimsKey { get; set; }
        public string SecondaryInsuranceName { get; set; }
        public string SecondaryInsuranceCompName { get; set; }
        public string SecondaryInsuranceType { get; set; }
        public string SecondaryInsuranceStatus { get; set; }
        public string SecondaryInsuranceCode { get; set; }
        public string SecondaryInsuranceCategory { get; set; }
        public string SecondaryInsurancePolicyId { get; set; }
        public string SecondaryInsuranceGroupNumber { get; set; }
        public string SecondaryInsuranceSubscriberNumber { get; set; }
        public string SecondaryInsuranceInsuredName { get; set; }
        public string SecondaryInsuranceRelationshipToInsured { get; set; }
        public string SecondaryInsurancePolicyHolderFirstName { get; set; }
        public string SecondaryInsurancePolicyHolderMiddleName { get; set; }
        public string SecondaryInsurancePolicyHolderLastName { get; set; }
        public string SecondaryInsurancePolicyHolderDateOfBirth { get; set; }
        public string SecondaryInsurancePolicyHolderSSN { get; set; }
        public string SecondaryInsurancePolicyHolderDriverLicense { get; set; }
        public string SecondaryInsurancePolicyHolderEmployer { get; set; }
        public string SecondaryInsurancePolicyHolderEmail { get; set; }
        public DateTime? SecondaryInsuranceInjuryDate { get; set; }
        public DateTime? SecondaryInsuranceDateStarted { get; set; }
        public DateTime? SecondaryInsuranceDateExpired { get; set; }
        public string SecondaryInsuranceAddress { get; set; }
        public string SecondaryInsuranceCity { get; set; }
        public string SecondaryInsuranceState { get; set; }
        public string SecondaryInsuranceZipCode { get; set; }
        /// <summary>Filled from the insurance's County (see FillSecondaryInsuranceInfo).</summary>
        public string SecondaryInsuranceCountry { get; set; }

        /// <summary>
        /// Filled either from a physician record or, through FillContactPhysicianDetails, from a
        /// contact.
        /// </summary>
        public string PhysicianKey { get; set; }
        public string PhysicianLimsKey { get; set; }
        public string PhysicianFirstName { get; set; }
        public string PhysicianLastName { get; set; }
        public string PhysicianFullName { get; set; }
        public string PhysicianNpi { get; set; }
        public string PhysicianAddress { get; set; }
        public string PhysicianCity { get; set; }
        public string PhysicianState { get; set; }
        public string PhysicianZipCode { get; set; }
        public string PhysicianCountry { get; set; }
        public string PhysicianPhoneMain { get; set; }
        public string PhysicianPhoneFax { get; set; }
        public string PhysicianEmail { get; set; }

        public string LabContactKey { get; set; }
        public string LabContactFirstName { get; set; }
        public string LabContactMiddleName { get; set; }
        public string LabContactLastName { get; set; }
        public string LabContactFullName { get; set; }
        public string LabContactDepartment { get; set; }
        public string LabContactAddress { get; set; }
        public string LabContactCity { get; set; }
        public string LabContactCounty { get; set; }
        public string LabContactState { get; set; }
        public string LabContactZipCode { get; set; }
        public string LabContactPhoneMain { get; set; }
        public string LabContactFax { get; set; }
        public string LabContactEmail { get; set; }
        public string LabHAICoordinatorID { get; set; }

        public string OfficialKey { get; set; }
        public string OfficialName { get; set; }
        public string OfficialFirstName { get; set; }
        public string OfficialLastName { get; set; }
        public string OfficialTitle { get; set; }
        public string OfficialFacilityType { get; set; }
        public string OfficialProgram { get; set; }
        public string OfficialDepartment { get; set; }
        public string OfficialAgencyNumber { get; set; }
        public string OfficialCliaNumber { get; set; }
        public string OfficialHAICoordinatorID { get; set; }
        public string OfficialAddress { get; set; }
        public string OfficialAddressLine2 { get; set; }
        public string OfficialCity { get; set; }
        public string OfficialCounty { get; set; }
        public string OfficialState { get; set; }
        public string OfficialZipCode { get; set; }
        public string OfficialCountry { get; set; }
        public string OfficialPhone { get; set; }
        public string OfficialPhoneFax { get; set; }
        public string OfficialEmail { get; set; }

        /// <summary>
        /// A single key, separate from the Contacts list. FillContactDetails never sets it, so the
        /// caller keeps it in step with the copied details.
        /// </summary>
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

        public string LabLocationKey { get; set; }
        public string LabLocationName { get; set; }
        public string LabLocationAddress { get; set; }
        public string LabLocationCity { get; set; }
        public string LabLocationState { get; set; }
        public string LabLocationZipCode { get; set; }
        public string LabLocationPhoneMain { get; set; }

        /// <summary>Copies the order contact's details; a null contact clears them.</summary>
        public void FillContactDetails(ContactInfo item)
        {
            // ContactKey is not written here; a null item clears the details but leaves the key in
            // place.
            ContactType = item?.ContactType;
            ContactTitle = item?.Title;
            ContactFirstName = item?.FirstName;
            ContactLastName = item?.LastName;
            ContactFullName = item?.FullName;
            ContactNpi = item?.Npi;
            ContactAddress = item?.Address;
            ContactAddress2 = item?.Address2;
            ContactCity = item?.City;
            ContactState = item?.State;
            ContactZipCode = item?.ZipCode;
            ContactCountry = item?.Country;
            ContactPhoneMain = item?.PhoneMain;
            ContactPhoneFax = item?.PhoneFax;
            ContactEmail = item?.Email;
        }

        /// <summary>
        /// Copies a contact acting as the physician onto the physician fields, as FillPhysicianInfo
        /// does for a physician record; a null contact clears them.
        /// </summary>
        public void FillContactPhysicianDetails(ContactInfo item)
        {
            // The contact's LimsKey goes into PhysicianLimsKey, but PhysicianKey is not written,
            // so it keeps whatever the caller set, even when a null item clears the rest.
            PhysicianCity = item?.City;
            PhysicianCountry = item?.Country;
            PhysicianEmail = item?.Email;
            PhysicianPhoneFax = item?.PhoneFax;
            PhysicianLimsKey = item?.LimsKey;
            PhysicianLastName = item?.LastName;
            PhysicianFirstName = item?.FirstName;
            PhysicianFullName = item?.FullName;
            PhysicianPhoneMain = item?.PhoneMain;
            PhysicianState = item?.State;
            PhysicianAddress = item?.Address;
            PhysicianZipCode = item?.ZipCode;
            PhysicianNpi = item?.Npi;
        }

        /// <summary>Copies the lab location's details; a null location clears them.</summary>
        public void FillLabLocationDetails(LabLocatioInfo item)
        {
            // LabLocationKey is not written; the caller sets it.
            LabLocationName = item?.Name;
            LabLocationAddress = item?.Address;
            LabLocationCity = item?.City;
            LabLocationState = item?.State;
            LabLocationZipCode = item?.ZipCode;
            LabLocationPhoneMain = item?.PhoneMain;
        }

        /// <summary>
        /// Fills the primary insurance fields from an insurance provider record (the plug-ins look
        /// the key up among providers); a null provider clears them.
        /// </summary>
        public void FillPrimaryInsuranceInfo(InsuranceProviderInfo item)
        {
            // Unlike the contact and lab location methods, this one sets the key too, so a null
            // provider clears PrimaryInsuranceKey as well. CompName, Status, Code, PolicyId,
            // GroupNumber, SubscriberNumber, the insured, policy holder and date fields keep their
            // prior values.
            PrimaryInsuranceKey = item?.Key;
            PrimaryInsuranceLimsKey = item?.LimsKey;
            PrimaryInsuranceName = item?.Name;
            PrimaryInsuranceType = item?.InsuranceType;
            PrimaryInsuranceCategory = item?.Category;
            PrimaryInsuranceAddress = item?.Address;
            PrimaryInsuranceCity = item?.City;
            PrimaryInsuranceState = item?.State;
            PrimaryInsuranceCountry = item?.County;
            PrimaryInsuranceZipCode = item?.ZipCode;
        }

        /// <summary>As FillPrimaryInsuranceInfo(InsuranceProviderInfo), for the secondary insurance.</summary>
        public void FillSecondaryInsuranceInfo(InsuranceProviderInfo item)
        {
            // Same split as the primary: key and provider fields are replaced, policy fields keep
            // their values.
            SecondaryInsuranceKey = item?.Key;
            SecondaryInsuranceLimsKey = item?.LimsKey;
            SecondaryInsuranceName = item?.Name;
            SecondaryInsuranceType = item?.InsuranceType;
            SecondaryInsuranceCategory = item?.Category;
            SecondaryInsuranceAddress = item?.Address;
            SecondaryInsuranceCity = item?.City;
            SecondaryInsuranceState = item?.State;
            SecondaryInsuranceCountry = item?.County;
            SecondaryInsuranceZipCode = item?.ZipCode;
        }
    }

    /// <summary>A discrete result carried on a test order.</summary>
    public class TestOrderResultInfo
    {
        public DateTime? DateReceived { get; set; }
    }
}
