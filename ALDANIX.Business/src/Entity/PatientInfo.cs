using System;
using System.Collections.Generic;
using ALDANIX.Business.Enums;

namespace ALDANIX.Business.Entity
{
    /// <summary>A patient of a facility.</summary>
    public class PatientInfo : EntityRecord
    {
        /// <summary>
        /// Null or empty counts as unset, so assigning "" to FullName brings back the computed
        /// name.
        /// </summary>
        private string _fullName;

        public PortalStatus InternalStatus { get; set; }
        public string FacilityKey { get; set; }
        public string FacilityName { get; set; }
        public string LimsPID { get; set; }
        public string ExternalPid { get; set; }
        public string Mrn { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }

        /// <summary>The stored full name, or "FirstName LastName" when none was stored.</summary>
        public string FullName
        {
            // MiddleName is left out. Join turns a null part into an empty one and Trim drops the
            // extra space: "Ann" with a null LastName gives "Ann", and both null give "".
            get => !string.IsNullOrEmpty(_fullName) ? _fullName : string.Join(" ", new[] { FirstName, LastName }).Trim();
            set => _fullName = value;
        }

        /// <summary>MM/dd/yyyy.</summary>
        public string DateOfBirth { get; set; }
        public string DateOfDeath { get; set; }
        public bool? IsDeceased { get; set; }
        public string Gender { get; set; }
        public string GenderOther { get; set; }
        public string Race { get; set; }
        /// <summary>
        /// Races sits beside the single Race value; nothing here derives one from the other.
        /// </summary>
        public List<string> Races { get; set; }
        public string RaceOther { get; set; }
        public string RaceOther2 { get; set; }
        public string RaceOther3 { get; set; }
        public string Ethnicity { get; set; }
        public string Religion { get; set; }
        public string MaritalStatus { get; set; }
        public string MaritalStatusOther { get; set; }
        public string Occupation { get; set; }
        public string Pregnant { get; set; }
        public DateTime? EstimatedDueDate { get; set; }
        /// <summary>
        /// TestOrderInfo has no patient field matching this one, so it is not carried onto orders.
        /// </summary>
        public DateTime? DateOfImplant { get; set; }
        public string Weight { get; set; }
        public string Height { get; set; }
        public string RecentTravelHistory { get; set; }
        public string SuspectedDisease { get; set; }
        public string SocialSecurityNumber { get; set; }
        public string MedicaidNumber { get; set; }
        public string Address { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string County { get; set; }
        public string CountyCode { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string Country { get; set; }
        public string PhoneMain { get; set; }
        public string PhoneFax { get; set; }
        public string Email { get; set; }
        /// <summary>Names of the tests of the patient's latest Vermont order.</summary>
        public List<string> Tests { get; set; } = new List<string>();
        /// <summary>Drug keys, copied from the patient's latest order.</summary>
        public List<string> Drugs { get; set; } = new List<string>();
        /// <summary>ICD codes, copied from the patient's latest order.</summary>
        public List<string> DiagnosesCodes { get; set; } = new List<string>();
    }
}
