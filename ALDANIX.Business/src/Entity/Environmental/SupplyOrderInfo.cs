/*
 * A supply order record that holds its status, submission and review dates, the creator's contact
 * details and its own copy of the ordering facility's details, on top of the keys and stamps of
 * EntityRecord. Form fields with no matching property are caught by the JsonExtensionData
 * dictionary when the order is read from JSON, and written back as top-level properties when it is
 * serialised. ToDictionary relies on that, so it returns declared and extra fields in one flat
 * map.
 */
using System;
using System.Collections.Generic;
using ALDANIX.Business.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALDANIX.Business.Entity.Environmental
{
    /// <summary>An order of supplies, with a copy of its facility.</summary>
    public class SupplyOrderInfo : EntityRecord
    {
        /// <summary>
        /// StatusString has an empty setter, so any status text read back from storage is dropped
        /// and recomputed; Status is the only source of the text form.
        /// </summary>
        public TestOrderStatus Status { get; set; }
        /// <summary>The status as text, kept as a field for the index.</summary>
        public string StatusString { get => Status.ToString(); set { } }
        public bool IsPending { get; set; }
        public string FormKey { get; set; }
        public string FormName { get; set; }
        public string UserLocalTime { get; set; }
        public string UserLocalTimezoneId { get; set; }
        /// <summary>
        /// Nullable, so an unset value stays null instead of DateTime.MinValue; the same holds for
        /// the three review dates below.
        /// </summary>
        public DateTime? DateSubmitted { get; set; }
        public bool HasAccessioningReport { get; set; }
        /// <summary>The supplies asked for, built from the form's "orderitem" fields.</summary>
        public List<SupplyItem> Items { get; set; }

        /// <summary>Form fields that have no property here, such as the "orderitem" fields.</summary>
        [JsonExtensionData]
        public Dictionary<string, object> FormFields { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// The epidemiology review of the order: which program reviews it, who reviewed it, the
        /// outcome and when it was reviewed, approved or rejected.
        /// </summary>
        public string EpiProgramKey { get; set; }
        public string EpiProgramName { get; set; }
        public bool IsFlaggedForEpiReview { get; set; }
        public EpiReviewStatus EpiReviewStatus { get; set; }
        public string ReviewKey { get; set; }
        public string ReviewName { get; set; }
        public DateTime? DateOrderReviewed { get; set; }
        public DateTime? DateOrderApproved { get; set; }
        public DateTime? DateOrderRejected { get; set; }

        /// <summary>
        /// Contact details of the creator, kept beside CreatedByKey and CreatedByName from the base
        /// record.
        /// </summary>
        public string CreatedByEmail { get; set; }
        public string CreatedByPhoneMain { get; set; }
        public string CreatedByTitle { get; set; }

        /// <summary>
        /// A flat copy of the facility's details. Being separate values, they do not follow later
        /// edits to the facility record unless copied again.
        /// </summary>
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

        /// <summary>The order as its JSON field names (camel case) and values, form fields included.</summary>
        public Dictionary<string, object> ToDictionary()
        {
            // Serialising through JObject writes FormFields entries as ordinary top-level keys and
            // leaves out KeysAsDictionary, which is JsonIgnore. Nested values such as Items come
            // back as JArray or JObject, and whole numbers as long, not as their original types.
            return JObject.FromObject(this).ToObject<Dictionary<string, object>>();
        }
    }

    /// <summary>One supply asked for: "component - label" and the quantity entered.</summary>
    public class SupplyItem
    {
        /// <summary>
        /// Value is kept as the entered text, so a quantity is neither parsed nor checked here.
        /// </summary>
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
