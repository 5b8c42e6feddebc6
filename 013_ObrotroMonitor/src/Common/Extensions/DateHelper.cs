using System;
using System.Globalization;

namespace Obrotro.Monitor.Common.Extensions
{
    public static class DateHelper
    {
        /// <summary>
        /// Converts the given date time to JSON format
        /// </summary>
        /// <param name="dateTime">Date and Time to be converted</param>
        /// <returns>Date and Time string in JSON format</returns>
        public static string ToJsonString(this DateTime dateTime)
        {
            // The date is parsed with the current culture and then treated as local time, so the
            // epoch moves with the machine's time zone and culture.
            DateTime zeroDate = DateTime.Parse("1/1/1970");
            zeroDate = zeroDate.ToLocalTime();
            TimeSpan zero = new TimeSpan(zeroDate.Ticks);
            TimeSpan ts = dateTime.Subtract(zeroDate);
            // Ticks divided by 10000 gives milliseconds. Integer division truncates toward zero,
            // so dates before the epoch round up, unlike ToJavaScriptTicks.
            return @"/Date(" + (ts.Ticks / 10000).ToString() + @")/";
        }

        /// <summary>
        /// Converts the given date time to JSON format
        /// </summary>
        /// <param name="dateTime">Date and Time to be converted</param>
        /// <returns>Date and Time string in JSON format</returns>
        public static string ToJsonString(this DateTime? dateTime)
        {
            if (dateTime != null)
                return ToJsonString((DateTime)dateTime);
            else
                return "null";
        }

        public static long ToJavaScriptTicks(this DateTime dateTime)
        {
            DateTime zeroDate = new DateTime(1970, 1, 1);
            zeroDate = zeroDate.ToLocalTime();
            TimeSpan zero = new TimeSpan(zeroDate.Ticks);
            TimeSpan ts = dateTime.Subtract(zeroDate);
            // Floor rounds dates before the epoch down, for example -1.5 ms becomes -2.
            return Convert.ToInt64(Math.Floor(ts.Ticks / 10000.0));
        }

        /// <summary>
        /// Returns string value of nullable datetime. If DateTime has no value, empty string is returned.
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static string EmptyOrValueAsString(this DateTime? dateTime)
        {
            // The invariant culture keeps the output independent of the machine's locale.
            return dateTime.HasValue ? dateTime.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>
        /// Returns string value of nullable timespan. If TimeSpan has no value, empty string is returned.
        /// </summary>
        /// <param name="timeSpan"></param>
        /// <returns></returns>
        public static string EmptyOrValueAsString(this TimeSpan? timeSpan)
        {
            return timeSpan.HasValue ? timeSpan.Value.ToString(@"c", CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>
        /// as the two given date times and time interval difference and returns the result.
        /// Returns true, if the value needs to be updated.
        /// </summary>
        /// <param name="dateTime1"></param>
        /// <param name="dateTime2"></param>
        /// <returns></returns>
        public static bool ShouldValueBeUpdated(DateTime? dateTime1, DateTime? dateTime2, TimeSpan precision)
        {
            // Returns true, meaning "update", whenever either value is null. When both are
            // present, a difference smaller than precision in either direction means no update.
            if (dateTime1.HasValue && dateTime2.HasValue)
            {
                if (dateTime1.HasValue && dateTime2.HasValue)
                {
                    TimeSpan timeDifference = dateTime1.Value.Subtract(dateTime2.Value);
                    if (timeDifference.Duration() < precision)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// calculates the difference between 2 dates and returns the result.
        /// Also takes care if one of the datetime is null.

        /// </summary>
        /// <param name="date1"></param>
        /// <param name="date2"></param>
        /// <returns></returns>
        public static double findDiffMS(DateTime? date1, DateTime? date2)
        {
            // A null on either side gives 0, the same result as equal dates. The result is
            // positive when date2 is later.
            return !date1.HasValue || !date2.HasValue ? 0 : (date2.Value - date1.Value).TotalMilliseconds;

        }
    }
}
