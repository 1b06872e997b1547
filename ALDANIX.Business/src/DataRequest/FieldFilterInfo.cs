using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace ALDANIX.Business.DataRequest
{
    /// <summary>
    /// One condition of a data request: a field, an operator and its values, with an optional OR
    /// chain. Operator holds a number of FilterOperator, given as a number or as any of the operator
    /// enums below (they share its numbering).
    /// </summary>
    public class FieldFilterInfo
    {
        public string FieldName { get; set; }
        public object Operator { get; set; }
        public List<object> Values { get; set; } = new List<object>();
        public FieldFilterInfo OrFilter { get; set; }
        public string ColumnDisplayType { get; set; }

        public static FieldFilterInfo EqualsValue(string fieldName, object value)
        {
            return new FieldFilterInfo { FieldName = fieldName, Operator = FilterOperator.Equals, Values = new List<object> { value } };
        }

        public static FieldFilterInfo GreaterThanOrEqualsValue(string fieldName, object value)
        {
            return new FieldFilterInfo { FieldName = fieldName, Operator = FilterOperator.GreaterThanOrEquals, Values = new List<object> { value } };
        }

        public FieldFilterInfo Clone()
        {
            return new FieldFilterInfo
            {
                FieldName = FieldName, Operator = Operator, ColumnDisplayType = ColumnDisplayType,
                Values = Values == null ? new List<object>() : new List<object>(Values), OrFilter = OrFilter?.Clone()
            };
        }

        /// <summary>The operator as a FilterOperator, whatever form it was given in.</summary>
        public FilterOperator GetOperator()
        {
            if (Operator is string name)
                return Enum.TryParse(name, true, out FilterOperator parsed) ? parsed : (FilterOperator)Convert.ToInt32(name, CultureInfo.InvariantCulture);
            return (FilterOperator)Convert.ToInt32(Operator ?? 0, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// This condition and its OR chain as a Dynamic LINQ where clause over the given record type,
        /// values written in as literals. A condition whose field or operator is unknown is left out;
        /// empty when none is known.
        /// </summary>
        public string ConvertToWhereClause(Type recordType)
        {
            var clause = ConvertConditionToWhereClause(recordType);
            var orClause = OrFilter?.ConvertToWhereClause(recordType);
            if (string.IsNullOrEmpty(orClause)) return clause;
            return string.IsNullOrEmpty(clause) ? orClause : $"({clause} OR {orClause})";
        }

        private string ConvertConditionToWhereClause(Type recordType)
        {
            if (string.IsNullOrEmpty(FieldName)) return string.Empty;

            var path = new List<string>();
            Type fieldType = recordType;
            foreach (var part in FieldName.Split('.'))
            {
                var prop = fieldType?.GetProperty(part, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (prop == null) return string.Empty;
                path.Add(prop.Name);
                fieldType = prop.PropertyType;
            }
            string field = string.Join(".", path);
            var values = (Values ?? new List<object>()).Select(v => v is Newtonsoft.Json.Linq.JValue j ? j.Value : v).ToList();
            Type baseType = Nullable.GetUnderlyingType(fieldType) ?? fieldType;
            bool isText = baseType == typeof(string);
            bool isList = !isText && typeof(IEnumerable).IsAssignableFrom(baseType);
            Type itemType = isList ? (baseType.IsGenericType ? baseType.GetGenericArguments()[0] : typeof(object)) : baseType;
            Func<object, string> literal = v => Literal(v, itemType);
            string text = $"({field} ?? \"\")";

            switch (GetOperator())
            {
                case FilterOperator.Contains:
                    if (!values.Any()) return string.Empty;
                    if (isList) return $"({field} != null && {field}.Contains({literal(values[0])}))";
                    return $"{text}.ToLower().Contains({Literal(Convert.ToString(values[0], CultureInfo.InvariantCulture).ToLower(), typeof(string))})";
                case FilterOperator.DoesNotContain:
                    if (!values.Any()) return string.Empty;
                    if (isList) return $"({field} == null || !{field}.Contains({literal(values[0])}))";
                    return $"!{text}.ToLower().Contains({Literal(Convert.ToString(values[0], CultureInfo.InvariantCulture).ToLower(), typeof(string))})";
                case FilterOperator.Equals:
                    if (!values.Any()) return string.Empty;
                    if (isList) return "(" + string.Join(" OR ", values.Select(v => $"({field} != null && {field}.Contains({literal(v)}))")) + ")";
                    return "(" + string.Join(" OR ", values.Select(v => $"{field} == {literal(v)}")) + ")";
                case FilterOperator.NotEquals:
                    if (!values.Any()) return string.Empty;
                    return "(" + string.Join(" AND ", values.Select(v => $"{field} != {literal(v)}")) + ")";
                case FilterOperator.IsNull:
                    return isText ? $"String.IsNullOrEmpty({field})" : $"{field} == null";
                case FilterOperator.IsNotNull:
                    return isText ? $"!String.IsNullOrEmpty({field})" : $"{field} != null";
                case FilterOperator.Between:
                    if (values.Count < 2) return string.Empty;
                    return $"({field} >= {literal(values[0])} AND {field} <= {literal(values[1])})";
                case FilterOperator.BeginsWith:
                    if (!values.Any()) return string.Empty;
                    return $"{text}.ToLower().StartsWith({Literal(Convert.ToString(values[0], CultureInfo.InvariantCulture).ToLower(), typeof(string))})";
                case FilterOperator.EndsWith:
                    if (!values.Any()) return string.Empty;
                    return $"{text}.ToLower().EndsWith({Literal(Convert.ToString(values[0], CultureInfo.InvariantCulture).ToLower(), typeof(string))})";
                case FilterOperator.GreaterThan:
                    return values.Any() ? $"{field} > {literal(values[0])}" : string.Empty;
                case FilterOperator.GreaterThanOrEquals:
                    return values.Any() ? $"{field} >= {literal(values[0])}" : string.Empty;
                case FilterOperator.LessThan:
                    return values.Any() ? $"{field} < {literal(values[0])}" : string.Empty;
                case FilterOperator.LessThanOrEquals:
                    return values.Any() ? $"{field} <= {literal(values[0])}" : string.Empty;
                case FilterOperator.IncludesValues:
                case FilterOperator.Includes:
                    if (!values.Any()) return string.Empty;
                    if (isList) return "(" + string.Join(" OR ", values.Select(v => $"({field} != null && {field}.Contains({literal(v)}))")) + ")";
                    return "(" + string.Join(" OR ", values.Select(v => $"{field} == {literal(v)}")) + ")";
                default:
                    return string.Empty;
            }
        }

        /// <summary>A value written as a Dynamic LINQ literal of the given type.</summary>
        private static string Literal(object value, Type type)
        {
            if (value == null) return "null";
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
            {
                var number = value is string s ? Convert.ToInt64(Enum.Parse(type, s, true)) : Convert.ToInt64(value);
                return $"\"{Enum.ToObject(type, number)}\"";
            }
            if (type == typeof(DateTime) || type == typeof(DateTimeOffset))
            {
                var d = value is DateTime dt ? dt : value is DateTimeOffset dto ? dto.UtcDateTime : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                return $"DateTime({d.Ticks}, DateTimeKind.{d.Kind})";
            }
            if (type == typeof(bool))
                return Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? "true" : "false";
            if (type.IsPrimitive || type == typeof(decimal))
                return Convert.ToString(Convert.ChangeType(value, type, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return "\"" + text.Replace("\"", "\\\"") + "\"";
        }
    }

    /// <summary>
    /// The filter operators, numbered as the data request files store them.
    /// </summary>
    public enum FilterOperator
    {
        Contains = 1, Equals = 2, NotEquals = 3, IsNull = 4, IsNotNull = 5, DoesNotContain = 6, Between = 7,
        BeginsWith = 8, EndsWith = 9, GreaterThan = 10, GreaterThanOrEquals = 11, LessThan = 12, LessThanOrEquals = 13,
        IncludesValues = 14, Includes = 15,
        Equal = Equals, EQUAL = Equals, NotEqual = NotEquals, IsEmpty = IsNull, IsNotEmpty = IsNotNull,
        NotContains = DoesNotContain, StartsWith = BeginsWith
    }

    // The names the callers give the same operators.
    public enum FilterOperators { Contains = 1, Is = 2 }
    public enum FilterOperatorsList { Equal = 2, ContainsAll = 14 }
    public enum FieldFilterOperator { Equals = 2, LessThan = 12, LessThanEqual = 13 }
    public enum SearchOperator { Contains = 1, IsNotNull = 5 }
    public enum Operator { Eq = 2, In = 14 }
    public enum ConditionOperator { Equal = 2, GreatherThanEqual = 11 }
    public enum ConditionalOperator { Equal = 2, Between = 7 }
    public enum WhereSearchCriteria { Equals = 2, LessThenEqual = 13 }
    public enum LimsOperator { EqualTo = 2, OnDateTime = 11 }
    public enum Comparison { Eq = 2, Lt = 12 }

    public class OrderingInfo
    {
        public string FieldName { get; set; }
        public string Direction { get; set; }
    }
}
