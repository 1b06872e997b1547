/*
 * Stored records for the people and places orders involve: facility contacts, physicians, lab
 * contacts or public health officials, and lab locations. Each is an EntityRecord, so all share
 * its keys, stamps, client-key list and error list. Contacts and physicians build a full name from
 * their first and last names when none was stored, and contacts add a CNT key prefix and a portal
 * status; the other members are plain data.
 */
using ALDANIX.Business.Enums;

namespace ALDANIX.Business.Entity
{
    /// <summary>A person at a facility who orders tests or receives results.</summary>
    public class ContactInfo : EntityRecord
    {
        /// <summary>
        /// Holds only a name that was set explicitly; the FullName getter falls back whenever it is
        /// null or empty.
        /// </summary>
        private string _fullName;

        /// <summary>Contact keys start with CNT: the orders tell a contact from a physician by it.</summary>
        public override string Prefix { get; set; } = "CNT";

        public PortalStatus InternalStatus { get; set; }
        public string FacilityKey { get; set; }
        public string ContactType { get; set; }
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }

        /// <summary>The stored full name, or "FirstName LastName" when none was stored.</summary>
        public string FullName
        {
            // string.Join treats null parts as empty, so FirstName "Ann" with LastName null gives
            // "Ann " and then "Ann", and both null give "". Setting FullName to "" brings the
            // fallback back, so an empty full name cannot be stored.
            get => !string.IsNullOrEmpty(_fullName) ? _fullName : string.Join(" ", new[] { FirstName, LastName }).Trim();
            set => _fullName = value;
        }

        public string Npi { get; set; }
        public string Address { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string Country { get; set; }
        public string PhoneMain { get; set; }
        public string PhoneFax { get; set; }
        public string Email { get; set; }
    }

    /// <summary>A physician who orders tests.</summary>
    public class PhysicianInfo : EntityRecord
    {
        /// <summary>
        /// Physicians do not override Prefix, so their keys get the base Prefix rather than CNT,
        /// which is how the two are told apart.
        /// </summary>
        private string _fullName;

        public string FacilityKey { get; set; }
        public string ContactType { get; set; }
        public string Name { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }

        /// <summary>The stored full name, or "FirstName LastName" when none was stored.</summary>
        public string FullName
        {
            // Same fallback rule as ContactInfo.FullName. The two copies are separate, so a change
            // to one does not reach the other.
            get => !string.IsNullOrEmpty(_fullName) ? _fullName : string.Join(" ", new[] { FirstName, LastName }).Trim();
            set => _fullName = value;
        }

        public string Npi { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string Country { get; set; }
        public string PhoneMain { get; set; }
        public string PhoneFax { get; set; }
        public string Email { get; set; }
    }

    /// <summary>A lab contact or public health official.</summary>
    public class LabContactInfo : EntityRecord
    {
        /// <summary>
        /// Type tells a lab contact from a public health official.
        /// </summary>
        public string Type { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string Department { get; set; }
        public string Program { get; set; }
        public string AgencyNumber { get; set; }
        public string CliaNumber { get; set; }
        public string HAICoordinatorID { get; set; }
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

    /// <summary>A location of the lab that orders can be sent to.</summary>
    public class LabLocatioInfo : EntityRecord
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string PhoneMain { get; set; }
    }
}
