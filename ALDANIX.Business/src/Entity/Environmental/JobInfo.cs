using System.Collections.Generic;
using System.Linq;

namespace ALDANIX.Business.Entity.Environmental
{
    /// <summary>An environmental job of a facility and the reports made for it.</summary>
    public class JobInfo : EntityRecord
    {
        public string Name { get; set; }
        public string FacilityKey { get; set; }
        /// <summary>A private job is opened with its password; one is generated when missing.</summary>
        public bool IsPrivate { get; set; }
        public string Password { get; set; }
        /// <summary>The job's reports: name to report key.</summary>
        public Dictionary<string, string> Reports { get; set; } = new Dictionary<string, string>();
        public bool HasReports { get => Reports != null && Reports.Any(); set { } }
    }
}
