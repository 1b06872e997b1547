using System.Collections.Generic;

namespace ALDANIX.Business.Entity
{
    /// <summary>
    /// A copy of a test order made for the report templates: adds the names looked up for its
    /// tests, drugs, ICD codes, analytes and contacts, and the secondary patient's details.
    /// </summary>
    public class TestOrderExt : TestOrderInfo
    {
        /// <summary>
        /// None of these lists is initialized, so each stays null until it is set.
        /// </summary>
        public List<string> TestsNames { get; set; }
        public List<string> TestsResults { get; set; }
        public string TestInfoCategory { get; set; }
        public List<string> ValidityTestsNames { get; set; }
        /// <summary>
        /// Names for the keys in Drugs; IcdCodesNames likewise holds names for IcdCodes.
        /// </summary>
        public IEnumerable<string> DrugsNames { get; set; }
        public List<string> AnalytesNames { get; set; }
        public List<object> AnalytesResults { get; set; }
        public List<string> IcdCodesNames { get; set; }
        public List<string> ContactNames { get; set; }

        /// <summary>
        /// FillSecondaryPatientDetails sets these; it does not touch the order's
        /// SecondaryPatientKey.
        /// </summary>
        public string SecondaryPatientLimsKey { get; set; }
        public string SecondaryPatientMrn { get; set; }
        public string SecondaryPatientFirstName { get; set; }
        public string SecondaryPatientMiddleName { get; set; }
        public string SecondaryPatientLastName { get; set; }
        public string SecondaryPatientDateOfBirth { get; set; }
        public string SecondaryPatientGender { get; set; }
        public string SecondaryPatientRace { get; set; }
        public string SecondaryPatientEthnicity { get; set; }
        public string SecondaryPatientSocialSecurityNumber { get; set; }
        public string SecondaryPatientAddress { get; set; }
        public string SecondaryPatientAddressLine2 { get; set; }
        public string SecondaryPatientCity { get; set; }
        public string SecondaryPatientCounty { get; set; }
        public string SecondaryPatientState { get; set; }
        public string SecondaryPatientZipCode { get; set; }
        public string SecondaryPatientCountry { get; set; }
        public string SecondaryPatientPhoneMain { get; set; }
        public string SecondaryPatientEmail { get; set; }

        /// <summary>Copies the secondary patient's details, as FillPatientInfo does for the patient.</summary>
        public void FillSecondaryPatientDetails(PatientInfo item)
        {
            // A null item clears every field below. Only these fields are copied: the patient's
            // fax, county code, full name and other detail fields have no secondary counterpart.
            SecondaryPatientLimsKey = item?.LimsKey;
            SecondaryPatientMrn = item?.Mrn;
            SecondaryPatientFirstName = item?.FirstName;
            SecondaryPatientMiddleName = item?.MiddleName;
            SecondaryPatientLastName = item?.LastName;
            SecondaryPatientDateOfBirth = item?.DateOfBirth;
            SecondaryPatientGender = item?.Gender;
            SecondaryPatientRace = item?.Race;
            SecondaryPatientEthnicity = item?.Ethnicity;
            SecondaryPatientSocialSecurityNumber = item?.SocialSecurityNumber;
            SecondaryPatientAddress = item?.Address;
            SecondaryPatientAddressLine2 = item?.Address2;
            SecondaryPatientCity = item?.City;
            SecondaryPatientCounty = item?.County;
            SecondaryPatientState = item?.State;
            SecondaryPatientZipCode = item?.ZipCode;
            SecondaryPatientCountry = item?.Country;
            SecondaryPatientPhoneMain = item?.PhoneMain;
            SecondaryPatientEmail = item?.Email;
        }
    }
}
