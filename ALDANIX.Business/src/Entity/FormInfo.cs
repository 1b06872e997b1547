using System;
using System.Collections.Generic;

namespace ALDANIX.Business.Entity
{
    /// <summary>An order form: its JSON definition, the model it fills and its revision history.</summary>
    public class FormInfo : EntityRecord
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>The client folder the form file sits in; empty for the shared folder.</summary>
        public string ClientCode { get; set; }
        /// <summary>The form's JSON definition.</summary>
        public string FormString { get; set; }
        public List<FormRevisionInfo> Revisions { get; set; }

        /// <summary>A copy of the form without its revision history.</summary>
        public FormInfo FormOnly()
        {
            var form = (FormInfo)MemberwiseClone();
            form.Revisions = new List<FormRevisionInfo>();
            return form;
        }
    }

    public class FormRevisionInfo
    {
        public int RevisionNumber { get; set; }
        public DateTime Stamp { get; set; }
    }

    /// <summary>An entry of a folder listing.</summary>
    public class FileFolderInfo
    {
    }
}
