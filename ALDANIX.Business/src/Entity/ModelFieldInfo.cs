using System.Collections.Generic;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.SupportClasses;

namespace ALDANIX.Business.Entity
{
    /// <summary>
    /// One field of a form model: its type ("datePicker", "lookup", "checkboxgroup", ...), display
    /// options, where its values come from, its validation and its behaviours.
    /// </summary>
    public class ModelFieldInfo
    {
        public string Type { get; set; }
        public ModelFieldOptions Options { get; set; } = new ModelFieldOptions();
        /// <summary>Set on lookup fields only.</summary>
        public ModelLookupOptions LookupOptions { get; set; }
        /// <summary>Set on fields whose values come from a list or a data request only.</summary>
        public ModelDataParams DataParams { get; set; }
        public List<ModelValidationRuleInfo> ValidationRules { get; set; }
        public object DefaultValue { get; set; }
        public List<ModelLookupFieldInfo> LookupFields { get; set; }
        /// <summary>Named conditions the behaviours test.</summary>
        public Dictionary<string, ModelCalculateInfo> CalculateVariables { get; set; } = new Dictionary<string, ModelCalculateInfo>();
        public List<ModelBehaviourInfo> Behaviours { get; set; } = new List<ModelBehaviourInfo>();
        /// <summary>Actions this field takes on other fields (e.g. setLabel).</summary>
        public List<ModelFieldAction> Actions { get; set; }

        /// <summary>The field's actions; empty when it has none.</summary>
        public IEnumerable<ModelFieldAction> FieldsAsList()
        {
            return Actions ?? new List<ModelFieldAction>();
        }
    }

    public class ModelFieldOptions
    {
        public string Label { get; set; }
        /// <summary>Message shown when the value is longer than InputProps.MaxLength.</summary>
        public string ErrorLabel { get; set; }
        public bool ReadOnly { get; set; }
        public bool Required { get; set; }
        public bool DisableFuture { get; set; }
        public ModelFieldInputProps InputProps { get; set; }
    }

    public class ModelFieldInputProps
    {
        /// <summary>0 means no limit.</summary>
        public int MaxLength { get; set; }
    }

    /// <summary>How a lookup field finds, shows and adds the record it refers to.</summary>
    public class ModelLookupOptions
    {
        public bool AllowAdd { get; set; }
        /// <summary>The form used to add a record.</summary>
        public string FormId { get; set; }
        /// <summary>The grid view the record is picked from.</summary>
        public string GridId { get; set; }
        /// <summary>This form's field name to the looked-up record's field name.</summary>
        public Dictionary<string, string> FormDataMapping { get; set; }
    }

    /// <summary>Where a field's values come from: a fixed list or a data request.</summary>
    public class ModelDataParams
    {
        public string DataRequestKey { get; set; }
        public string DisplayField { get; set; }
        /// <summary>The record property stored as the value; the record's Key when empty.</summary>
        public string ValueField { get; set; }
        public List<string> Values { get; set; }
        public List<FieldFilterInfo> Filter { get; set; }
    }

    public class ModelValidationRuleInfo
    {
        /// <summary>The rule, e.g. "required".</summary>
        public string Type { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// What happens to the listed fields ("setHidden", "setRequired", "changeValue") when all the
    /// named conditions hold, or always when there are none.
    /// </summary>
    public class ModelBehaviourInfo
    {
        public string Type { get; set; }
        public List<string> Fields { get; set; } = new List<string>();
        public List<string> Conditions { get; set; } = new List<string>();
        public object Value { get; set; }
    }

    /// <summary>A condition: the entity's Field compared with Value by Operator.</summary>
    public class ModelCalculateInfo
    {
        public string Field { get; set; }
        public FilterOperator Operator { get; set; }
        public string Value { get; set; }
    }

    /// <summary>Conditions and behaviours run on the record a lookup field picks.</summary>
    public class ModelLookupFieldInfo
    {
        public ModelLookupFieldSettings Settings { get; set; } = new ModelLookupFieldSettings();
    }

    public class ModelLookupFieldSettings
    {
        public Dictionary<string, ModelCalculateInfo> CalculateVariables { get; set; } = new Dictionary<string, ModelCalculateInfo>();
        public List<ModelBehaviourInfo> Behaviours { get; set; } = new List<ModelBehaviourInfo>();
    }
}
