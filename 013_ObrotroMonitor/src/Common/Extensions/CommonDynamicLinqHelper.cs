using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;

namespace Obrotro.Monitor.Common.Extensions
{
    /// <summary>
    /// Helper class for building dynamic linq query string and calculate query time 
    /// </summary>
    public sealed class CommonDynamicLinqHelper
    {
        /// <summary>
        /// And string for the query.
        /// </summary>
        public const string AndString = " and ";

        /// <summary>
        /// Or string for the query.
        /// </summary>
        public const string OrString = " or ";

        /// <summary>
        /// As string for the query.
        /// </summary>
        public const string AsString = " as ";

        /// <summary>
        /// New string for the query.
        /// </summary>
        public const string NewString = "New(";

        /// <summary>
        /// Colon string for the query.
        /// </summary>
        public const string ColonString = ", ";

        /// <summary>
        /// Right parenthesis string for the query.
        /// </summary>
        public const string RightParenthesisString = ")";

        /// <summary>
        /// Left parenthesis string for the query.
        /// </summary>
        public const string LeftParenthesisString = "(";

        /// <summary>
        /// Null string for the query.
        /// </summary>
        public const string NullString = "null";

        /// <summary>
        /// Terminate string for the query.
        /// </summary>
        public const string TerminateString = "\")";

        /// <summary>
        /// Conditional operator string with type for the query.
        /// </summary>
        public const string ConditionalOperatorStringWithType = "({0} != null ? {1}({2}) : null)";

        /// <summary>
        /// Conditional operator string for the query.
        /// </summary>
        public const string ConditionalOperatorString = "({0} != null ? {1} : null)";

        /// <summary>
        /// Prevents a default instance of the <see cref="CommonDynamicLinqHelper" /> class from being created. 
        /// </summary>
        private CommonDynamicLinqHelper()
        {
        }

        /// <summary>
        /// Converts the value of the value parameter into the  equivalent UTC date 
        /// </summary>
        /// <param name="value">value of the time range</param>
        /// <param name="utcOffset">utc offset in minutes</param>
        /// <returns>Converted time range</returns>
        public static DateTime ConvertToUtcDateTime(string value, int utcOffset)
        {
            // Enum.Parse reports bad names with ArgumentException, and that passes through
            // uncaught, as does a null value.
            TimeRange timeRange;

            try
            {
                timeRange = (TimeRange)Enum.Parse(typeof(TimeRange), value);
            }
            catch (FormatException ex)
            {
                throw new ArgumentException(ex.Message, ex);
            }

            // Get the current dateTime
            DateTime currentTime = DateTime.UtcNow;

            switch (timeRange)
            {
                case TimeRange.LastMinute:
                    return currentTime.AddMinutes(-1);
                case TimeRange.Last5Minutes:
                    return currentTime.AddMinutes(-5);
                case TimeRange.Last30Minutes:
                    return currentTime.AddMinutes(-30);
                case TimeRange.LastHour:
                    return currentTime.AddHours(-1);
                case TimeRange.Last12Hours:
                    return currentTime.AddHours(-12);
                case TimeRange.Last24Hours:
                    return currentTime.AddHours(-24);
                case TimeRange.LastWeek:
                    return currentTime.AddDays(-7);
                case TimeRange.LastMonth:
                    return currentTime.AddMonths(-1);
                case TimeRange.Today:
                    // Today is UTC midnight moved by the offset in minutes, taken with the
                    // opposite sign. For example, utcOffset 120 gives 22:00 UTC on the previous
                    // day.
                    return currentTime.Date.AddMinutes(-1 * utcOffset);
                case TimeRange.Yesterday:
                    // Same offset rule as Today, applied to the previous UTC midnight.
                    return currentTime.Date.AddDays(-1).AddMinutes(-1 * utcOffset);
            }

            // This is reached for enum members that have no case above, and for numeric strings
            // that Enum.Parse accepts but that name no member.
            throw new ArgumentException("UnrecognizedTimeRange");
        }

        /// <summary>
        /// Get the object details
        /// </summary>
        /// <param name="objectDetails">the object details collection</param>
        /// <param name="property">the property</param>
        /// <returns>list of object details</returns>
        public static List<string> GetObjectDetails(Collection<object> objectDetails, string property)
        {
            var details = new List<string>();
            foreach (var objectDetail in objectDetails)
            {
                // Get each collection from the result collection and pass it to the server.
                string detail = objectDetail.GetType().GetProperty(property).GetValue(objectDetail, null).ToString();
                details.Add(detail);
            }

            return details;
        }

        /// <summary>
        /// Gets the full expression for the field name.
        /// </summary>
        /// <param name="fieldAndTypeData">The and type data.</param>
        /// <returns>
        /// the string of field expression
        /// </returns>
        public static string GetFullExpressionForFieldName(IFieldAndTypeAndTableData fieldAndTypeData)
        {
            // Each dotted parent adds a null guard around the expression. For "A.B.C", the result
            // is "(A != null ? (A.B != null ? T(A.B.C) : null) : null)" where T is TypeName.
            string updatedExpression = fieldAndTypeData.FieldName;
            string parentFieldName = GetParentFieldName(fieldAndTypeData.FieldName);
            var shouldAddType = true;

            while (!string.IsNullOrEmpty(parentFieldName))
            {
                // Only the innermost guard wraps the field in the type conversion. The outer
                // guards wrap the expression that is already built.
                if (shouldAddType)
                {
                    updatedExpression = string.Format(CultureInfo.InvariantCulture, ConditionalOperatorStringWithType, parentFieldName, fieldAndTypeData.TypeName, updatedExpression);
                    shouldAddType = false;
                }
                else
                {
                    updatedExpression = string.Format(CultureInfo.InvariantCulture, ConditionalOperatorString, parentFieldName, updatedExpression);
                }

                parentFieldName = GetParentFieldName(parentFieldName);
            }

            return updatedExpression;
        }

        /// <summary>
        /// Gets the name of the parent field.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <returns>
        /// the string of parent field name
        /// </returns>
        private static string GetParentFieldName(string fieldName)
        {
            // The last period is used, so each call removes one level. For example, "A.B.C" gives
            // "A.B", then "A", then empty, which ends the caller's loop.
            int periodPosn = fieldName.LastIndexOf('.');
            if (periodPosn != -1)
            {
                return fieldName.Substring(0, periodPosn);
            }

            return string.Empty;
        }

        /// <summary>
        /// Parses a date string and returns its UTC ticks.
        /// </summary>
        /// <returns>
        /// the UTC ticks of the date
        /// </returns>
        /// <param name="dateText">The date string.</param>
        internal static long GetUtcTicks(string dateText)
        {
            return DateTime.Parse(dateText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal).Ticks;            
        }

        /// <summary>
        /// Gets the comparison string.        
        /// </summary>
        /// <param name="searchCriterion">The search criterion.</param>
        /// <returns>
        /// the string of criteria search
        /// </returns>
        public static string GetComparisonString(IFilterData searchCriterion)
        {
            var comparison = new StringBuilder();

            // ComparisonType must match a FieldComparisonType name; otherwise Enum.Parse throws
            // ArgumentException before the switch.
            FieldComparisonType comparisonType = (FieldComparisonType)Enum.Parse(typeof(FieldComparisonType), searchCriterion.ComparisonType);

            switch (comparisonType)
            {
                case FieldComparisonType.IsNull:
                    // The value is ignored, and the result is combined with the " == " fragment
                    // from FieldComparisonMap.
                    comparison.Append(NullString);
                    break;
                case FieldComparisonType.TextStartsWith:
                case FieldComparisonType.TextIs:
                case FieldComparisonType.TextContains:
                case FieldComparisonType.TextEndsWith:
                    comparison.Append((searchCriterion.Value ?? string.Empty).Replace("\"", "\"\""));
                    // This closes the quote and parenthesis opened by the map fragment, such as
                    // .StartsWith(". Quote characters in the value are doubled.
                    comparison.Append(TerminateString);
                    break;
                case FieldComparisonType.NumberLessThan:
                case FieldComparisonType.NumberLessThanOrEqual:
                case FieldComparisonType.NumberEqual:
                case FieldComparisonType.NumberGreaterThanOrEqual:
                case FieldComparisonType.NumberGreaterThan:
                case FieldComparisonType.BooleanIs:
                    double numberValue;
                    bool booleanValue;
                    if (!double.TryParse(searchCriterion.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out numberValue) && !bool.TryParse(searchCriterion.Value, out booleanValue))
                    {
                        throw new ArgumentException("Invalid comparison value");
                    }

                    comparison.Append(searchCriterion.Value);
                    break;
                case FieldComparisonType.TimeGreaterThan:
                case FieldComparisonType.TimeLesserThan:
                case FieldComparisonType.TimeLesserThanOrEqualTo:
                case FieldComparisonType.TimeGreaterThanOrEqualTo:
                case FieldComparisonType.TimeEqualTo:
                    // The date becomes UTC ticks and closes the parenthesis opened by " DateTime("
                    // in the map.
                    comparison.Append(GetUtcTicks(searchCriterion.Value).ToString(CultureInfo.InvariantCulture));
                    comparison.Append(RightParenthesisString);
                    break;
                case FieldComparisonType.EnumIs:
                case FieldComparisonType.EnumIsNot:
                    comparison.Append(searchCriterion.Value);
                    break;
                case FieldComparisonType.TimeRangeWithin:
                case FieldComparisonType.TimeRangeNotWithin:
                    comparison.Append(searchCriterion.Value);
                    comparison.Append(RightParenthesisString);
                    break;
                // GuidIs and the StringList kinds have map entries but no case here, so they reach
                // this throw.
                default:
                    throw new ArgumentException("Unsupported comparision type");
            }

            return comparison.ToString();
        }

        /// <summary>
        /// Field comparision mappings
        /// </summary>
        public static Dictionary<FieldComparisonType, string> FieldComparisonMap = new Dictionary<FieldComparisonType, string>
            {
                { FieldComparisonType.GuidIs, ".Equals(Guid(\"" },

                { FieldComparisonType.IsNull, " == " },

                { FieldComparisonType.TextStartsWith, ".StartsWith(\"" },
                { FieldComparisonType.TextIs, ".Equals(\"" },
                { FieldComparisonType.TextContains, ".Contains(\"" },
                { FieldComparisonType.TextEndsWith, ".EndsWith(\"" },

                { FieldComparisonType.TimeRangeWithin, " >= DateTime(" },
                { FieldComparisonType.TimeRangeNotWithin, " < DateTime(" },

                { FieldComparisonType.TimeGreaterThanOrEqualTo, " >= DateTime(" },
                { FieldComparisonType.TimeGreaterThan, " > DateTime(" },
                { FieldComparisonType.TimeLesserThan, " < DateTime(" },
                { FieldComparisonType.TimeLesserThanOrEqualTo, " <= DateTime(" },
                { FieldComparisonType.TimeEqualTo, " == DateTime(" },

                { FieldComparisonType.NumberLessThan, " < " },
                { FieldComparisonType.NumberLessThanOrEqual, " <= " },
                { FieldComparisonType.NumberEqual, " == " },
                { FieldComparisonType.NumberGreaterThan, " > " },
                { FieldComparisonType.NumberGreaterThanOrEqual, " >= " },

                { FieldComparisonType.BooleanIs, " == " },

                { FieldComparisonType.EnumIs, " == " },
                { FieldComparisonType.EnumIsNot, " != " },
                { FieldComparisonType.StringListContains, "({0}.Contains(\"{1}\"))" },
                { FieldComparisonType.StringListIs, "({0}.Contains(\",{1},\") or {0}.StartsWith(\"{1},\") or {0}.EndsWith(\",{1}\") or {0}.Equals(\"{1}\"))" },
                { FieldComparisonType.StringListIsEmpty, "({0} == null or {0} == \"\")" },
                { FieldComparisonType.StringListStartsWith, "({0}.Contains(\",{1}\") or {0}.StartsWith(\"{1}\"))" },
                { FieldComparisonType.StringListEndsWith, "({0}.Contains(\"{1},\") or {0}.EndsWith(\"{1}\"))" }
            };
}
}
