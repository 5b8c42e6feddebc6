using System;
using System.Collections.Generic;
using System.Globalization;

namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// Turns a value as the registry store gives it (int for DWORD and bool, long, string, string[])
    /// into the type of the accessor's property. Null, a missing value, gives default(T).
    /// </summary>
    internal static class SettingValue
    {
        public static T To<T>(object raw)
        {
            if (raw == null)
            {
                return default(T);
            }
            if (raw is T same)
            {
                return same;
            }

            Type type = typeof(T);
            object value;
            if (type == typeof(bool))
            {
                value = raw is string text ? bool.Parse(text) : Convert.ToInt64(raw, CultureInfo.InvariantCulture) != 0;
            }
            else if (type.IsEnum)
            {
                value = raw is string name ? Enum.Parse(type, name, true) : Enum.ToObject(type, Convert.ToInt64(raw, CultureInfo.InvariantCulture));
            }
            else if (type == typeof(IEnumerable<string>))
            {
                value = raw is string single ? new[] { single } : raw;
            }
            else
            {
                value = Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
            }
            return (T)value;
        }
    }
}
