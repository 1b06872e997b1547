/*
 * Describes one validation error as a format template plus positional values, built by chaining
 * WithTemplate, WithData and ForField. It can render the template with value names as
 * placeholders, or with the real values and with any $t(...) markers unwrapped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LabWebPortalCore.Handlers
{
    public class BatchValidationError
    {
        public string FieldName { get; set; }

        public string Template { get; protected set; }
        /// <summary>
        /// Fills the template with key names, e.g. "{0} too long" with WithData("Name") gives "val0
        /// too long".
        /// </summary>
        public string ErrorTemplate => string.Format(Template, Values.Keys.ToArray());
        public string ErrorTextRaw
        {
            get
            {
                // Fills the template with the values, then replaces each $t(...) span; the pattern
                // allows parentheses nested two levels deep inside it.
                var errorText = string.Format(Template, Values.Values.ToArray());
                var m = Regex.Matches(errorText, @"\$t\((?:[^)(]|\((?:[^)(]|\([^)(]*\))*\))*\)");
                foreach (Match matchValue in m)
                {
                    errorText = errorText.Replace(matchValue.Value, ProcessString(matchValue.Value));
                }
                return errorText;

                string ProcessString(string matchValue)
                {
                    string s;
                    if (matchValue.StartsWith("$t("))
                    {
                        // Drops the leading "$t(" and everything from the last ')', e.g.
                        // "$t(a(b))" becomes "a(b)".
                        s = matchValue.Remove(0, 3);
                        s = s.Remove(s.LastIndexOf(')'));
                    }
                    else
                    {
                        s = matchValue.Replace("{{", "").Replace("}}", "");
                    }
                    return s;
                }

            }
        }

        public Dictionary<string, string> Values { get; protected set; }
        public BatchValidationError WithData(params string[] data)
        {
            // Replaces any earlier values; Values stays null until this runs, so both text
            // properties need it first.
            Values = new Dictionary<string, string>();
            for (int i = 0; i < data.Length; i++)
            {
                var value = data[i];
                // Keys follow argument order (val0, val1, …), so {0} in the template takes the
                // first value.
                Values.Add("val" + i, value);
            }
            return this;
        }
        public BatchValidationError WithTemplate(string template)
        {
            Template = template;
            return this;
        }

        public BatchValidationError ForField(string fieldName)
        {
            FieldName = fieldName;
            return this;
        }
    }
}
