using System.Collections.Generic;

namespace ALDANIX.Business.Settings
{
    /// <summary>The program's settings, bound from appsettings.json.</summary>
    public class CoreSettings
    {
        public string ClientCode { get; set; }
        public string StateCode { get; set; }
        /// <summary>
        /// Root of the file caches. The dashboard repository keeps its items in the Dashboard and
        /// Announcement subfolders, so "/c" gives "/c/Dashboard/".
        /// </summary>
        public string CacheLocation { get; set; }
        public string JournalLocation { get; set; }
        public string ReportingServiceLocation { get; set; }
        public string EncKey { get; set; }
        public string IV { get; set; }
        public string CoreVersion { get; set; }
        public string ExtensionServiceEndpoint { get; set; }
        public string WebSiteLink { get; set; }
        public string SupportEmailAddress { get; set; }
        /// <summary>
        /// 0 when the setting is absent.
        /// </summary>
        public int HotDays { get; set; }
        public double ShareReportExpireMinutes { get; set; }
        /// <summary>
        /// Each section starts as a new instance, so reading SlackSettings.Enabled needs no null
        /// check; it is false unless set.
        /// </summary>
        public SlackSettings SlackSettings { get; set; } = new SlackSettings();
        public RepositorySettings RepositorySettings { get; set; } = new RepositorySettings();
        public ReportingSettings ReportingSettings { get; set; } = new ReportingSettings();
        public SSOSettings SSOSettings { get; set; } = new SSOSettings();
        public OrderSettings TestOrder { get; set; } = new OrderSettings();
        public OrderSettings SupplyOrder { get; set; } = new OrderSettings();
        /// <summary>
        /// Starts empty, with keys compared case-sensitively.
        /// </summary>
        public Dictionary<string, GenericExtensionServiceSettings> Extensions { get; set; } = new Dictionary<string, GenericExtensionServiceSettings>();
    }

    public class SlackSettings
    {
        public string ClientName { get; set; }
        public bool Enabled { get; set; }
        public string Hook { get; set; }
        public bool PostErrors { get; set; }
        public bool PostEvents { get; set; }
        public bool PostMessages { get; set; }
    }

    public class RepositorySettings
    {
        public int HotCacheDays { get; set; }
        /// <summary>
        /// Starts empty, with case-sensitive keys.
        /// </summary>
        public Dictionary<string, string> DatabaseSetup { get; set; } = new Dictionary<string, string>();
    }

    public class ReportingSettings
    {
        public string ReportStorageLocation { get; set; }
        /// <summary>local, azure or aws.</summary>
        public string ServiceToUse { get; set; }
        public bool CanJournalize { get; set; }
        public Dictionary<string, string> ReportingServiceSettings { get; set; } = new Dictionary<string, string>();
    }

    public class SSOSettings
    {
        public bool UseSSO { get; set; }
        public string SSORedirectLogin { get; set; }
        public string Domain { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string ValidateUrl { get; set; }
    }

    public class OrderSettings
    {
        public bool SendEmailOnNewRecord { get; set; }
        public bool SendEmailOnOldRecord { get; set; }
    }

    /// <summary>A plug-in: the DLL file and the full name of its class.</summary>
    public class GenericExtensionServiceSettings
    {
        public string DLLFileName { get; set; }
        public string Namespace { get; set; }
    }
}
