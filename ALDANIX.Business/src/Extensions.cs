using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace ALDANIX.Business
{
    /// <summary>Small helpers the repositories and handlers call on values, records and JSON.</summary>
    public static class BusinessExtensions
    {
        /// <summary>Sets the property of the object, adding it when missing.</summary>
        public static void UpsertValue(this JObject item, string name, object value)
        {
            item[name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }

        public static void UpsertValue(this Dictionary<string, object> item, string name, object value)
        {
            item[name] = value;
        }

        /// <summary>The property's value, found whatever the case of its name.</summary>
        public static T GetValue<T>(this JObject item, string name)
        {
            var token = item.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return token == null || token.Type == JTokenType.Null ? default : token.ToObject<T>();
        }

        /// <summary>A deep copy of the record as the given type.</summary>
        public static T Copy<T>(this object item) => JSON.CloneAs<T>(item);

        public static string EnumToString(this Enum value) => value.ToString();

        /// <summary>
        /// The items as a list typed by the first item's type, so Dynamic LINQ can query their
        /// members (a list of dynamic or object cannot).
        /// </summary>
        public static IList ToAnonymousList(this IEnumerable<object> items)
        {
            var list = items?.ToList() ?? new List<object>();
            var type = list.FirstOrDefault()?.GetType() ?? typeof(object);
            var typed = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type));
            foreach (var item in list)
                typed.Add(item);
            return typed;
        }

        /// <summary>The row as column name to value.</summary>
        public static Dictionary<string, object> ConvertToDictionary(this DataRow row)
        {
            var result = new Dictionary<string, object>();
            foreach (DataColumn column in row.Table.Columns)
                result[column.ColumnName] = row[column];
            return result;
        }

        /// <summary>The JSON text or token as the given type.</summary>
        public static T Deserialize<T>(this object json)
        {
            if (json == null) return default;
            if (json is JToken token) return token.ToObject<T>();
            if (json is string text) return JSON.Deserialize<T>(text);
            return JSON.CloneAs<T>(json);
        }
    }

    /// <summary>Member lookups that also search the base types.</summary>
    public static class TypeInfoAllMemberExtensions
    {
        public static PropertyInfo GetProperty(TypeInfo typeInfo, string name)
        {
            var current = typeInfo;
            while (current != null)
            {
                var prop = current.DeclaredProperties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                if (prop != null) return prop;
                current = current.BaseType?.GetTypeInfo();
            }
            return null;
        }
    }
}
