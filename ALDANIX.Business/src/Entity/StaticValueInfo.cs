namespace ALDANIX.Business.Entity
{
    /// <summary>One value of a static pick list (Category), with its display text.</summary>
    public class StaticValueInfo : EntityRecord
    {
        public string Category { get; set; }
        public string Display { get; set; }
        public string Value { get; set; }
    }
}
