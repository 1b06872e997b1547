using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ALDANIX.Business.Entity
{
    /// <summary>The data model behind a form: the entity it saves to and its fields.</summary>
    public class FormModelInfo
    {
        public string Key { get; set; }
        public string Name { get; set; }
        /// <summary>The entity (repository) name the form's records are saved to.</summary>
        public string Entity { get; set; }
        /// <summary>The client folder the model file sits in; empty for the shared folder.</summary>
        public string ClientCode { get; set; }
        public DateTime LastModified { get; set; }
        /// <summary>Field name to field definition (a ModelFieldInfo), as JSON.</summary>
        public JObject Fields { get; set; }

        /// <summary>The fields by name; empty when the model has none.</summary>
        public Dictionary<string, ModelFieldInfo> FieldsAsDictionary()
        {
            return Fields?.ToObject<Dictionary<string, ModelFieldInfo>>() ?? new Dictionary<string, ModelFieldInfo>();
        }
    }
}
