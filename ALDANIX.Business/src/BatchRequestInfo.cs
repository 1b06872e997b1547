namespace ALDANIX.Business
{
    /// <summary>A stored batch request, by key.</summary>
    public class BatchRequestInfo
    {
        public string Key { get; set; }
    }
}
