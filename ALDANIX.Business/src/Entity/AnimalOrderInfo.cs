using System;
using System.Collections.Generic;
using ALDANIX.Business.Enums;

namespace ALDANIX.Business.Entity
{
    /// <summary>An order of tests on an animal, with copies of its facility, physician, contact and lab location.</summary>
    public class AnimalOrderInfo : EntityRecord
    {
        public TestOrderStatus Status { get; set; }
        public bool IsPending { get; set; }
        public string FormKey { get; set; }
        public string FormName { get; set; }
        public string UserLocalTime { get; set; }
        public string UserLocalTimezoneId { get; set; }
        public Dictionary<string, byte[]> AttachedFiles { get; set; }
        public DateTime? DateSubmitted { get; set; }
        public DateTime? DateInProcess { get; set; }
        public bool HasAccessioningReport { get; set; }

        public string CreatedByEmail { get; set; }
        public string CreatedByPhoneMain { get; set; }
        public string CreatedByTitle { get; set; }

        public string FacilityKey { get; set; }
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

        /// <summary>Copies a contact acting as the physician onto the physician fields; a null contact clears them.</summary>
        public void FillContactPhysicianDetails(ContactInfo item)
        {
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
            LabLocationName = item?.Name;
            LabLocationAddress = item?.Address;
            LabLocationCity = item?.City;
            LabLocationState = item?.State;
            LabLocationZipCode = item?.ZipCode;
            LabLocationPhoneMain = item?.PhoneMain;
        }
    }
}
