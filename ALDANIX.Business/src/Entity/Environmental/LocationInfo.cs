namespace ALDANIX.Business.Entity.Environmental
{
    /// <summary>A sampling location.</summary>
    public class LocationInfo : EntityRecord
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>A PAC code of a program area.</summary>
    public class PacCodeInfo : EntityRecord
    {
        public string ProgramArea { get; set; }
        public string Code { get; set; }
    }
}
