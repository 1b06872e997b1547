using System.Collections.Generic;

namespace ALDANIX.Business.SupportClasses
{
    /// <summary>
    /// An action a model field takes on other fields, e.g. "setLabel": when any OR condition
    /// holds, the listed Fields get Value as their label.
    /// </summary>
    public class ModelFieldAction
    {
        public string Type { get; set; }
        public List<string> Fields { get; set; } = new List<string>();
        public string Value { get; set; }
        public ModelFieldActionCondition Condition { get; set; } = new ModelFieldActionCondition();
    }

    public class ModelFieldActionCondition
    {
        public ModelFieldActionLogic Logic { get; set; } = new ModelFieldActionLogic();
    }

    public class ModelFieldActionLogic
    {
        public List<ModelFieldActionOr> Or { get; set; } = new List<ModelFieldActionOr>();
    }

    /// <summary>One OR condition: the record's Field value contains Value.</summary>
    public class ModelFieldActionOr
    {
        public string Field { get; set; }
        public string Value { get; set; }
    }
}
