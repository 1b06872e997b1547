using System;
using System.Collections.Generic;

namespace ALDANIX.Business.SupportClasses
{
    /// <summary>A role: what its users may see and do.</summary>
    public class RoleInfo
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime LastModified { get; set; }
        public bool IsAdmin { get; set; }
        public bool AdminApplicationEnabled { get; set; }
        public bool CanExport { get; set; }
        public string EpiEmailTemplateName { get; set; }
        public string PatientFormKey { get; set; }
        public string PatientGridViewKey { get; set; }
        public string PatientOrdersGridViewKey { get; set; }
        public string UserProfileFormKey { get; set; }
        /// <summary>
        /// Every list here starts empty, so on a new role a kind with no entries gives an empty
        /// list, never null.
        /// </summary>
        public List<string> AllowedResultReports { get; set; } = new List<string>();
        public List<string> EpiTests { get; set; } = new List<string>();
        public List<DashboardItemPermission> BatchUploadPermissions { get; set; } = new List<DashboardItemPermission>();
        /// <summary>
        /// These three are typed IEnumerable, so adding to them needs a new list; the rest are
        /// List.
        /// </summary>
        public IEnumerable<DashboardItemPermission> DashboardItemPermissions { get; set; } = new List<DashboardItemPermission>();
        public IEnumerable<DashboardItemPermission> DocumentsPermissions { get; set; } = new List<DashboardItemPermission>();
        public IEnumerable<DashboardItemPermission> FAQPermissions { get; set; } = new List<DashboardItemPermission>();
        public List<DashboardItemPermission> FormsPermissions { get; set; } = new List<DashboardItemPermission>();
        public List<DashboardItemPermission> GridPermissions { get; set; } = new List<DashboardItemPermission>();
        public List<DashboardItemPermission> PagePermissions { get; set; } = new List<DashboardItemPermission>();
        public List<ALDANIX.Business.DataRequest.DataRequest> OverwrittenDataRequests { get; set; } = new List<ALDANIX.Business.DataRequest.DataRequest>();
    }

    /// <summary>Permission on one item, by its unique id.</summary>
    public class DashboardItemPermission
    {
        public string UniqueId { get; set; }
    }
}
