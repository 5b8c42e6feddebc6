/*
 * String utilities: a whitespace test, invariant-culture formatting, joining that tolerates nulls,
 * and parsing an enum name into its integer value with a fallback default. The enum helper writes
 * a trace line whenever it falls back to the default.
 */
using FenvavelTrace = Obrotro.Fenvavel.BrokerAgent.Log;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Obrotro.Monitor.Common.Extensions
{
    public static class StringHelper
    {
        /// <summary>
        /// Returns true for null, for an empty string and for all-whitespace text such as " \t",
        /// and it stops at the first non-whitespace character, so " a" returns false once it
        /// reaches 'a'.
        /// </summary>
        public static bool IsNullOrWhiteSpace(string target)
        {
            // replacing this functionality for throughput
            if (target == null)
                return true;

            foreach (char c in target)
            {
                if (!char.IsWhiteSpace(c))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Delegate to <see cref="String.Format(IFormatProvider,String,Object[])"/> using <see cref="CultureInfo.InvariantCulture"/>
        /// </summary>
        /// <param name="format"></param>
        /// <param name="replacementObjects"></param>
        /// <returns></returns>
        public static string FormatInvariant(string format, params object[] replacementObjects)
        {
            return String.Format(CultureInfo.InvariantCulture, format, replacementObjects);
        }

        /// <summary>
        /// A null separator throws, a null sequence returns nullResult, an empty sequence returns
        /// "", and null pieces count as empty strings, so "a", null, "b" joined with "," gives
        /// "a,,b".
        /// </summary>
        public static string Join(string separator, IEnumerable<string> pieces, string nullResult)
        {

            if (separator == null)
            {
                throw new ArgumentNullException("separator");
            }

            if (pieces == null)
            {
                return nullResult;
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                string last = null;

                // Join strings by iterating one piece behind the current piece
                // to ensure the last string is appended without an ending separator.
                foreach (string piece in pieces)
                {
                    // last is null only before the first piece, because the assignment below
                    // always stores a non-null string. Every piece except the first therefore gets
                    // a separator in front of it.
                    if (last != null)
                    {
                        sb.Append(separator);
                    }
                    sb.Append(piece == null ? "" : piece);
                    last = piece == null ? "" : piece;
                }
                return sb.ToString();
            }
        }

        public static string Join(string separator, IEnumerable<string> pieces)
        {

            return Join(separator, pieces, null);
        }

        public static string Join(string separator, IEnumerable<object> pieces)
        {
            // force the pieces into a list of strings
            var stringPieces = new List<string>(System.Linq.Enumerable.Select(pieces, x => x.ToString()));
            return StringHelper.Join(separator, stringPieces, null);
        }

        /// <summary>
        /// Parsing ignores case, so for an enum with A = 0 and B = 2 the input "b" returns 2. A
        /// null or empty value returns defaultValue. An unknown name, or a type T that is not an
        /// enum, makes Enum.Parse throw ArgumentException, which is caught, so defaultValue is
        /// returned.
        /// </summary>
        public static int ConvertEnum<T>(string value, int defaultValue = 0)
        {
            int enumValue = defaultValue;

            try
            {
                if (String.IsNullOrEmpty(value))
                {
                    FenvavelTrace.Plugin.TraceInformation("Converting enum: {0} to default of {1}.", typeof(T).ToString(), defaultValue.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    // Enum.Parse also accepts a numeric string such as "7" and returns it even
                    // when no member has that value.
                    var en = Enum.Parse(typeof(T), value, true);
                    // If an enum's underlying value lies outside the int range, Convert.ToInt32
                    // raises OverflowException, which the ArgumentException handler does not
                    // catch.
                    enumValue = Convert.ToInt32(en);  // this will implicitly cast to any integral type
                }
            }
            catch (ArgumentException e)
            {
                FenvavelTrace.Plugin.TraceInformation("Unable to convert enum from Broker - resetting to default value of {0}. Enum type: {1}, value: {2}, message: {3}.", defaultValue.ToString(CultureInfo.InvariantCulture), typeof(T).ToString(), value, e.Message);
            }

            return enumValue;
        }
    }
}
