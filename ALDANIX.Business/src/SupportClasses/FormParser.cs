using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ALDANIX.Business.SupportClasses
{
    /// <summary>Reads the fields out of a form's JSON definition.</summary>
    public class FormParser
    {
        /// <summary>
        /// Every component of the form, at any depth (panels, columns, rows...), that has a "key":
        /// its key to its "label" (or its "value" when it has no label, else empty). A key met
        /// twice keeps its first component. An empty form gives no fields.
        /// </summary>
        public Dictionary<string, string> GetFields(string formJson)
        {
            var fields = new Dictionary<string, string>();
            if (string.IsNullOrWhiteSpace(formJson)) return fields;
            Collect(JToken.Parse(formJson), fields);
            return fields;
        }

        private static void Collect(JToken token, Dictionary<string, string> fields)
        {
            if (token is JObject component)
            {
                if (component["key"] is JValue key && key.Type == JTokenType.String)
                {
                    string name = (string)key;
                    if (!string.IsNullOrEmpty(name) && !fields.ContainsKey(name))
                        fields[name] = Text(component["label"]) ?? Text(component["value"]) ?? string.Empty;
                }
                foreach (var property in component.Properties())
                    Collect(property.Value, fields);
            }
            else if (token is JArray items)
            {
                foreach (var item in items)
                    Collect(item, fields);
            }
        }

        private static string Text(JToken token)
        {
            return token is JValue value && value.Value != null ? value.ToString() : null;
        }
    }
}
