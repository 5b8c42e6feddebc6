/*
 * Copies values onto the public properties of a target object by matching property names, taking
 * them either from another object's properties or from a string dictionary whose values are
 * converted to each property's type. Both overloads return how many properties were set. The
 * dictionary overload logs and returns -1 when a conversion fails, and any properties set before
 * the failure keep their new values.
 */
using FenvavelTrace = Obrotro.Fenvavel.BrokerAgent.Log;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Obrotro.Monitor.Common.Extensions
{
    public static class PropertyCopyHelper
    {
        public static int PropertyCopy(this object target, object source)
        {
            int count = 0;

            var targetProperties = target.GetType().GetProperties();

            var sourceProperties = source.GetType().GetProperties();
            foreach (var sourceProperty in sourceProperties)
            {
                // Names must match exactly and case-sensitively, and each match is counted even
                // when the copied value is null.
                var targetProperty = targetProperties.FirstOrDefault(prop => prop.Name == sourceProperty.Name);
                if (targetProperty != null)
                {
                    // No type check is made first, so a same-named property of an incompatible
                    // type makes SetValue throw, and that exception reaches the caller.
                    targetProperty.SetValue(target, sourceProperty.GetValue(source, null), null);
                    count++;
                }
            }
            return count;
        }

        public static int PropertyCopy(this object target, Dictionary<string, string> source)
        {
            int count = 0;

            var targetProperties = target.GetType().GetProperties();

            try
            {
                foreach (var item in source)
                {
                    var targetProperty = targetProperties.FirstOrDefault(prop => prop.Name == item.Key);
                    if (targetProperty != null)
                    {
                        // The invariant culture keeps parsing the same on every machine locale, so
                        // "1.5" fills a double property with 1.5 and "30" fills an int property
                        // with 30.
                        targetProperty.SetValue(target, Convert.ChangeType(item.Value, targetProperty.PropertyType, CultureInfo.InvariantCulture), null);
                        count++;
                    }
                }

            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException)
            {
                FenvavelTrace.Plugin.TraceError("Failed to convert config setting properly.", e.Message);
                // -1 separates a failed conversion from a normal result of zero matches.
                return -1;
            }

            return count;
        }

    }
}
