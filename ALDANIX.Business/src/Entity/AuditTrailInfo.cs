namespace ALDANIX.Business.Entity
{
    /// <summary>A record of something done, by whom, with its data as JSON.</summary>
    public class AuditTrailInfo : EntityRecord
    {
        public string Action { get; set; }
        public string UserName { get; set; }
        public string Data { get; set; }
    }
}
