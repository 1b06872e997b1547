using System.Collections.Generic;

namespace ALDANIX.Business.Entity
{
    /// <summary>A test of the lab's catalogue.</summary>
    public class TestInfo : EntityRecord
    {
        public string Name { get; set; }
        public string TestCode { get; set; }
        /// <summary>The value forms submit for the test.</summary>
        public string Value { get; set; }
        public string Category { get; set; }
        public string TestGroup { get; set; }
        public string Description { get; set; }
        public string Method { get; set; }
        public string Authoriser { get; set; }
        /// <summary>"Quant", "Qual" or "Reflex".</summary>
        public string NamingConvention { get; set; }
        /// <summary>Whether ordering the test sends the order to epidemiology review.</summary>
        public bool RequireApproval { get; set; }
        /// <summary>Whether the current user marked the test as a favourite (set per request).</summary>
        public bool IsFavorite { get; set; }
        /// <summary>Keys of the users who marked the test as a favourite.</summary>
        public List<string> UsersFavorite { get; set; } = new List<string>();
    }

    public class DrugInfo : EntityRecord
    {
        public string Name { get; set; }
        public string Category { get; set; }
    }

    public class IcdCodeInfo : EntityRecord
    {
        public string Code { get; set; }
        public string Display { get; set; }
    }

    public class AnalyteInfo : EntityRecord
    {
        public string Name { get; set; }
        public string Result { get; set; }
    }

    public class TestProfileInfo : EntityRecord
    {
        public string Name { get; set; }
        public string FacilityKey { get; set; }
        public string Category { get; set; }
        public string Indexer { get; set; }
        public string SampleType { get; set; }
    }
}
