using System.Collections.Generic;

namespace LabWebPortalCore.Models
{
    /// <summary>One column of a batch upload spreadsheet.</summary>
    public class SpreadsheetFieldInfo
    {
        public string Caption { get; set; }
        public string Type { get; set; }
        public bool IsRequired { get; set; }
        /// <summary>The model field name, or "prefix.field" for a lookup's own fields.</summary>
        public string Field { get; set; }
        public string Entity { get; set; }
        public string GroupLevel { get; set; }
        public string GroupName { get; set; }
        public string LookupDataRequest { get; set; }
        public string LookupDisplayField { get; set; }
        public List<string> Values { get; set; }
    }
}
