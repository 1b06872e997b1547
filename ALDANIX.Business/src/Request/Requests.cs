using System.Collections.Generic;
using ALDANIX.Business.Responses;
using Newtonsoft.Json.Linq;

namespace ALDANIX.Business.Request
{
    /// <summary>A record to add or update, as JSON, with the user who sends it.</summary>
    public class UpsertRequest
    {
        public JObject Item { get; set; }
        public UserInfo User { get; set; }
        public string RepositoryName { get; set; }
        /// <summary>Whether the change is written to the journal; on unless the caller turns it off.</summary>
        public bool RecordJournal { get; set; } = true;
    }

    /// <summary>A repository method run by name on the data of a lookup.</summary>
    public class RepoCommandRequest
    {
        public string Repo { get; set; }
        public string CommandName { get; set; }
        /// <summary>
        /// Starts empty, so a new request needs no null check. A missing key still throws on the
        /// indexer.
        /// </summary>
        public Dictionary<string, string> Args { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Kept as a sequence; if the source is lazy, each enumeration runs it again.
        /// </summary>
        public IEnumerable<dynamic> Data { get; set; }
        public UserInfo CurrentUser { get; set; }
        public bool WorksOnExport { get; set; }
        /// <summary>
        /// Both are 0 unless set.
        /// </summary>
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public DataResults Finals { get; set; }
    }

    public class EmailSendRequest
    {
        public string ToEmail { get; set; }
        public string ToFull { get; set; }
        public string Subject { get; set; }
        public string Template { get; set; }
        /// <summary>
        /// Starts empty. Keys use the default, case-sensitive comparer.
        /// </summary>
        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
    }

    public class ReportCreationRequest
    {
        public string Template { get; set; }
        public object DataObject { get; set; }
    }

    public class DownloadReportsRequest
    {
        /// <summary>
        /// One entry per report, each holding that report's bytes; starts empty.
        /// </summary>
        public List<byte[]> DataObjects { get; set; } = new List<byte[]>();
    }

    public class DownloadSummaryReportRequest
    {
        public string Template { get; set; }
        public object DataObject { get; set; }
    }

    public class DownloadManifestReportRequest
    {
        public string Template { get; set; }
        public object DataObject { get; set; }
    }

    public class ReportDownloadRequest
    {
        public string Template { get; set; }
        public object DataObject { get; set; }
    }

    public class LoginRequest
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string UserLocalTime { get; set; }
    }

    public class AdminLoginRequest
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string ExternalUser { get; set; }
    }
}
