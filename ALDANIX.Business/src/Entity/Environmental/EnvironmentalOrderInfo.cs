using System;
using System.Collections.Generic;
using ALDANIX.Business.Enums;

namespace ALDANIX.Business.Entity.Environmental
{
    /// <summary>An environmental testing order, with copies of its facility, collection facility and contact.</summary>
    public class EnvironmentalOrderInfo : EntityRecord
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
        /// <summary>Test names.</summary>
        public List<string> Tests { get; set; }
        /// <summary>Contact keys.</summary>
        public List<string> Contacts { get; set; }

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

        public string CollectionFacilityKey { get; set; }
        public string CollectionFacilityLimsKey { get; set; }
        public string CollectionFacilityLimsId { get; set; }
        public string CollectionFacilityName { get; set; }
        public string CollectionFacilityType { get; set; }
        public string CollectionFacilityTypeOther { get; set; }
        public string CollectionFacilityLabType { get; set; }
        public string CollectionFacilityLabTypeOther { get; set; }
        public string CollectionFacilityLabTypeNumber { get; set; }
        public string CollectionFacilityCliaNumber { get; set; }
        public string CollectionFacilityNpi { get; set; }
        public string CollectionFacilityNpiRaw { get; set; }
        public string CollectionFacilityNpiFull { get; set; }
        public string CollectionFacilityAgencyNumber { get; set; }
        public string CollectionFacilityDepartment { get; set; }
        public string CollectionFacilityContact { get; set; }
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
    }
}
