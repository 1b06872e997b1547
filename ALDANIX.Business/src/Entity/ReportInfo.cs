using System;
using System.Collections.Generic;

namespace ALDANIX.Business.Entity
{
    /// <summary>
    /// A report file (PDF) attached to a record, where its bytes are stored, and who has seen it.
    /// </summary>
    public class ReportInfo : EntityRecord
    {
        public string Name { get; set; }
        public string FileType { get; set; }
        /// <summary>e.g. "Final", "Accessioning".</summary>
        public string TypeOfReport { get; set; }
        public string AttachedToEntity { get; set; }
        public string AttachedToKey { get; set; }
        public string AttachedToLimsKey { get; set; }
        public string FacilityKey { get; set; }
        public DateTime DateReceived { get; set; }
        /// <summary>The file's bytes while it is being stored; not kept in the record.</summary>
        public byte[] AttachmentFileBytes { get; set; }
        /// <summary>Where the stored file is, relative to the storage root.</summary>
        public string StorageLocation { get; set; }
        public bool IsLatest { get; set; }
        public bool IsOld { get; set; }
        public bool IsPortalReport { get; set; }
        public List<string> ViewByUsers { get; set; } = new List<string>();
        public List<string> ViewByFacilities { get; set; } = new List<string>();
        public List<ReportAction> Actions { get; set; } = new List<ReportAction>();
    }

    /// <summary>Something a user did with a report, e.g. "Viewed".</summary>
    public class ReportAction
    {
        public string Action { get; set; }
        public string UserName { get; set; }
        public DateTime Stamp { get; set; }
    }

    /// <summary>Reports shared by e-mail, opened with a password until Expired (UTC).</summary>
    public class SharedReportsInfo
    {
        public string Key { get; set; }
        public List<string> ReportKeys { get; set; } = new List<string>();
        public string SharedByUserKey { get; set; }
        public string SharedByUserName { get; set; }
        public string SharedToUser { get; set; }
        public List<string> SharedToEmails { get; set; }
        public string Comment { get; set; }
        public string Password { get; set; }
        public DateTime Expired { get; set; }
    }

    /// <summary>A short-lived link to a shared report.</summary>
    public class TempLink
    {
        public string Key { get; set; }
        public string ShareReportKey { get; set; }
        public DateTime DateExpired { get; set; }
    }
}
