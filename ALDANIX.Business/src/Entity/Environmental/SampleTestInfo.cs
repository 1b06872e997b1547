using System.Collections.Generic;

namespace ALDANIX.Business.Entity.Environmental
{
    /// <summary>The description of a sample test.</summary>
    public class SampleTestInfo : EntityRecord
    {
        public IEnumerable<string> Containers { get; set; }
    }

    /// <summary>The sampling point of a test row on a sample report (the report field is never filled).</summary>
    public class SampleTestPoint
    {
    }
}
