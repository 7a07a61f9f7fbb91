/*
 * Extension methods that turn DateTime and DateTimeOffset values into display strings using the
 * configured Customisation.DateFormat. The date-time and time forms follow
 * Customisation.IsLocalTime: when it is set they convert to local time with no zone label,
 * otherwise they convert to UTC and append " UTC". The ToUTC forms convert to UTC whatever the
 * setting.
 */
using System;
using zentenix.lapsui.configuration;

namespace zentenix.lapsui.service
{
    public static class ConfigHelpers
    {
        /// <summary>
        /// Formats the value as it stands, with no zone conversion, so the date shown follows the
        /// value's own clock.
        /// </summary>
        public static string ToFormattedDate(this DateTime date)
        {
            return date.ToString(Customisation.DateFormat);
        }
        /// <summary>
        /// With adjust false the value is not converted, but the " UTC" suffix still follows
        /// IsLocalTime and not the value's Kind. Example: with IsLocalTime false, 10:00:00 local on
        /// a machine two hours ahead of UTC prints "08:00:00 UTC".
        /// </summary>
        public static string ToFormattedDateTime(this DateTime dateTime, bool adjust = true)
        {
            if (Customisation.IsLocalTime) return (adjust ? dateTime.ToLocalTime() : dateTime).ToString(Customisation.DateFormat + " HH:mm:ss");
            return (adjust ? dateTime.ToUniversalTime() : dateTime).ToString(Customisation.DateFormat + " HH:mm:ss UTC");
        }
        public static string ToUTCFormattedDateTime(this DateTime dateTime)
        {
            return dateTime.ToUniversalTime().ToString(Customisation.DateFormat + " HH:mm:ss UTC");
        }
        public static string ToFormattedTime(this DateTime dateTime)
        {
            if (Customisation.IsLocalTime) return (dateTime.ToLocalTime()).ToString("HH:mm:ss");
            return dateTime.ToUniversalTime().ToString("HH:mm:ss UTC");
        }
        public static string ToFormattedDate(this DateTimeOffset date)
        {
            return date.ToString(Customisation.DateFormat);
        }
        public static string ToFormattedDateTime(this DateTimeOffset dateTime)
        {
            if (Customisation.IsLocalTime) return (dateTime.ToLocalTime()).ToString(Customisation.DateFormat + " HH:mm:ss");
            return dateTime.ToUniversalTime().ToString(Customisation.DateFormat + " HH:mm:ss UTC");
        }
        public static string ToUTCFormattedDateTime(this DateTimeOffset dateTime)
        {
            return dateTime.ToUniversalTime().ToString(Customisation.DateFormat + " HH:mm:ss UTC");
        }
        public static string ToFormattedTime(this DateTimeOffset dateTime)
        {
            if (Customisation.IsLocalTime) return (dateTime.ToLocalTime()).ToString("HH:mm:ss");
            return dateTime.ToUniversalTime().ToString("HH:mm:ss UTC");
        }

    }
}
