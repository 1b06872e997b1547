namespace ALDANIX.Business.Entity
{
    /// <summary>A failure in a workflow, reported from one of the systems.</summary>
    public class FailureInfo : EntityRecord
    {
        public string FromSystem { get; set; }
        public string Status { get; set; }
    }
}
