namespace ALDANIX.Business.Entity
{
    /// <summary>The last number issued for a key prefix (Name), per client code and year.</summary>
    public class KeyInfo : EntityRecord
    {
        public string Name { get; set; }
        public long Identity { get; set; }
        public string ClientCode { get; set; }
        /// <summary>Two-digit year, e.g. "24".</summary>
        public string Year { get; set; }
        public string LastIssued { get; set; }
    }
}
