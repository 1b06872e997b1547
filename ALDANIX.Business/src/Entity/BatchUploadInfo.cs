using System;
using System.Collections.Generic;

namespace ALDANIX.Business.Entity
{
    /// <summary>A batch upload template: the form model it fills and its spreadsheet columns.</summary>
    public class BatchUploadInfo
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ModelKey { get; set; }
        public string ModelName { get; set; }
        /// <summary>The client folder the template file sits in; empty for the shared folder.</summary>
        public string ClientCode { get; set; }
        public DateTime LastModified { get; set; }
        public string CreatedByKey { get; set; }
        public string CreatedByName { get; set; }
        public List<BatchUploadField> Fields { get; set; } = new List<BatchUploadField>();
    }

    /// <summary>
    /// A column of a batch template (Key = model field name), or a group heading when IsGroup.
    /// Groups lists the keys of the groups the column belongs to.
    /// </summary>
    public class BatchUploadField
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public bool Visible { get; set; }
        public bool IsGroup { get; set; }
        public List<string> Groups { get; set; } = new List<string>();
    }
}
