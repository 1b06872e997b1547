using ALDANIX.Business.Enums;

namespace ALDANIX.Business.Entity
{
    /// <summary>A facility (a submitter, lab or public health office) that orders are made for.</summary>
    public class FacilityInfo : EntityRecord
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public PortalStatus InternalStatus { get; set; }
        /// <summary>
        /// InternalType is the enum; FacilityType further down is a separate free-text field, and
        /// nothing here keeps the two in step.
        /// </summary>
        public FacilityType InternalType { get; set; }
        public string Category { get; set; }
        public bool DataSynchronized { get; set; }
        public string LimsId { get; set; }
        public string HL7Id { get; set; }
        public string FacilityType { get; set; }
        public string FacilityTypeOther { get; set; }
        public string LabType { get; set; }
        public string LabTypeOther { get; set; }
        public string LabTypeNumber { get; set; }
        public string CliaNumber { get; set; }
        public string Npi { get; set; }
        public string NpiRaw { get; set; }
        public string NpiFull { get; set; }
        public bool HasCNPJ { get; set; }
        public string AgencyNumber { get; set; }
        public string Department { get; set; }
        /// <summary>
        /// Among the test order's copies only the collection facility keeps these two fields and
        /// Title; the order's own facility fields have no place for them.
        /// </summary>
        public string ZALRIRIXName { get; set; }
        public string ZALRIRIXOther { get; set; }
        public string DefaultContact { get; set; }
        public string DefaultContactFirstName { get; set; }
        public string DefaultContactLastName { get; set; }
        public string Address { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string County { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string Country { get; set; }
        public string PhoneMain { get; set; }
        public string PhoneFax { get; set; }
        public string Email { get; set; }
    }
}
