using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace ALDANIX.Business.Enums
{
    /// <summary>Lists and names the values of an enum for pick lists.</summary>
    public static class EnumHelper<TEnum> where TEnum : struct, Enum
    {
        /// <summary>
        /// The values of the enum from the given one onwards, in declaration order, each as its
        /// display name and the value itself.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, object>> GetSourceValues(TEnum from)
        {
            return Enum.GetValues(typeof(TEnum)).Cast<TEnum>()
                .Distinct()
                .SkipWhile(v => !v.Equals(from))
                .Select(v => new KeyValuePair<string, object>(GetDisplayValue(v), v));
        }

        /// <summary>
        /// The value's [Description] text, or else its name split into words, e.g. OrderReceived
        /// gives "Order Received" and FINAL_REPORT gives "FINAL REPORT".
        /// </summary>
        public static string GetDisplayValue(TEnum value)
        {
            string name = value.ToString();
            var description = typeof(TEnum).GetField(name)?
                .GetCustomAttributes(typeof(DescriptionAttribute), false)
                .OfType<DescriptionAttribute>().FirstOrDefault();
            if (description != null) return description.Description;
            return Regex.Replace(name.Replace('_', ' '), "(?<=[a-z0-9])(?=[A-Z])", " ");
        }
    }
}
