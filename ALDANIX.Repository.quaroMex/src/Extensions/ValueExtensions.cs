/*
 * Converts values between objects, dictionaries, lists and database-null forms. AddProperty builds
 * on ToDictionary, which reflects an instance's public readable properties into a new dictionary.
 * The DBNull helpers map null and DBNull.Value both ways, and ToBoolean also reads Y/N/T/F flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace ALDANIX.Repository.quaroMex.Extensions;

public static class ValueExtensions
{
    public static void RemoveAll(this IDictionary<string, object> dict, string keyToRemove)
    {
        // Removes the key at this level, then recurses only into values that are
        // Dictionary<string, object>; other nested dictionary types are left untouched.
        dict.Remove(keyToRemove);
        foreach (var item in dict)
        {
            if (item.Value is Dictionary<string, object>)
                RemoveAll(item.Value as Dictionary<string, object>, keyToRemove);
        }
    }
    /// <summary>
    /// Copies the readable BindingFlags.Public | BindingFlags.Instance properties
    /// of an object instance into a new dictionary and adds one more entry to it.
    /// 
    /// Note: the original object is not changed
    /// </summary>
    /// <param name="obj">Any object instance - typed or anonymous</param>
    /// <param name="name">The key of the new entry</param>
    /// <param name="value">The value of the new entry</param>
    /// <returns>new dictionary with the object's properties and the added entry</returns>
    public static IDictionary<string, object> AddProperty(this object obj, string name, object value)
    {
        var dictionary = obj.ToDictionary();
        // Add throws ArgumentException when name matches an existing property name.
        dictionary.Add(name, value);
        return dictionary;
    }

    public static IDictionary<string, object> ToDictionary<TModel>(this TModel model)
    {
        BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public;
        var dictionary = new Dictionary<string, object>();
        // Uses the runtime type, so a derived instance passed as its base type still yields all
        // its own public properties; a null model throws NullReferenceException.
        foreach (var property in model.GetType().GetProperties(bindingFlags))
        {
            if (property.CanRead)
                dictionary.Add(property.Name, property.GetValue(model, null));
        }
        return dictionary;
    }

    public static IList<T> CastToList<T>(this IEnumerable source)
    {
        List<T> list = new List<T>();
        foreach (object obj in source)
        {
            // The explicit cast throws InvalidCastException for any element not convertible to T,
            // for example a boxed int when T is long.
            list.Add((T)obj);
        }

        return list;
    }

    public static string ConvertToString(this List<string> source)
    {
        return string.Join(",", source.ToArray());
    }

    public static object? DbNullToNull(this object? obj)
    {
        if (obj is null) return null;
        if (obj is DBNull) return null;
        return obj;
    }

    public static bool ToBoolean(this object obj)
    {
        if (obj is null) return false;
        if (obj is DBNull) return false;
        if (obj is bool) return Convert.ToBoolean(obj);
        // Flags are case-insensitive: "y" becomes "Y" and returns true. Any other text falls to
        // Convert.ToBoolean, which accepts "true" or "false" and throws FormatException otherwise;
        // a number such as 5 converts as nonzero, so true.
        switch (Convert.ToString(obj).ToUpper())
        {
            case "N":
                return false;
            case "Y":
                return true;
            case "F":
                return false;
            case "T":
                return true;
            default:
                return Convert.ToBoolean(obj);
        }
    }

    public static object NullToDbNull(this object? obj)
    {
        return obj is null ? DBNull.Value : obj;
    }

    public static bool IsDbNull(this object obj)
    {
        return obj is DBNull;
    }

    public static T DefaultIfNull<T>(this T? obj, T defaultValue = default) where T : struct
    {
        return obj ?? defaultValue;
    }

    public static Exception GetInnerException(this Exception ex)
    {
        var innermost = ex;
        // Follows the InnerException chain to its end; an exception with no inner one is returned
        // itself.
        while (innermost.InnerException != null)
        {
            innermost = innermost.InnerException;
        }
        return innermost;
    }
}
