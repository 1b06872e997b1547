namespace ALDANIX.Business.Entity
{
    /// <summary>The key a record of an entity has in a client system.</summary>
    public class EntityItemKeyInfo
    {
        public string EntityName { get; set; }
        public string ALDANIXKey { get; set; }
        public string ClientName { get; set; }
        public string ClientKey { get; set; }
    }
}
