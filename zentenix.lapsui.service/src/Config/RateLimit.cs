/*
 * Serializable rate-limit setting that allows at most MaxRequests requests in each window of
 * PerValue units of PerUnit, behind an Enabled switch. The constructor sets the defaults: off, 20
 * requests every 10 minutes. ToTimeSpan turns the window into a duration, UnitToDBRateUnit maps
 * the unit onto the database setting's enum, and ToString gives a readable summary.
 */
using System;
using System.Runtime.Serialization;

namespace zentenix.lapsui.service.Config
{
    [DataContract(Name = "RateLimit")]
    internal class RateLimit
    {
        public enum RateLimitUnit
        {
            Minutes,
            Hours,
            Days
        }

        public const int DEFAULT_MAX_REQUESTS = 20;
        public const int DEFAULT_PER_VALUE = 10;
        public const RateLimitUnit DEFAULT_PER_UNIT = RateLimitUnit.Minutes;

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public int MaxRequests { get; set; }

        [DataMember]
        public int PerValue { get; set; }

        [DataMember]
        public RateLimitUnit PerUnit { get; set; }

        public RateLimit()
        {
            Enabled = false;
            MaxRequests = DEFAULT_MAX_REQUESTS;
            PerValue = DEFAULT_PER_VALUE;
            PerUnit = RateLimitUnit.Minutes;
        }

        public override string ToString()
        {
            if (!Enabled) { return "Rate Limit Disabled"; }
            // With the defaults and Enabled set to true this reads "Max Requests: 20 every 10
            // Minutes.", because the enum name is printed as is.
            return string.Format("Max Requests: {0} every {1} {2}.", MaxRequests, PerValue, PerUnit);
        }

        /// <summary>
        /// Maps each unit to the database member of the same name. Any value outside the three
        /// known ones falls back to Minutes, which is also the constructor's default.
        /// </summary>
        public db.LAPSDB.UserSettings.RateLimit.RateLimitUnit UnitToDBRateUnit()
        {
            switch (PerUnit)
            {
                case RateLimitUnit.Minutes:
                    return db.LAPSDB.UserSettings.RateLimit.RateLimitUnit.Minutes;
                case RateLimitUnit.Hours:
                    return db.LAPSDB.UserSettings.RateLimit.RateLimitUnit.Hours;
                case RateLimitUnit.Days:
                    return db.LAPSDB.UserSettings.RateLimit.RateLimitUnit.Days;
                default:
                    return db.LAPSDB.UserSettings.RateLimit.RateLimitUnit.Minutes;
            }
        }

        /// <summary>
        /// For example, PerValue 10 gives 00:10:00 with Minutes, 10:00:00 with Hours and ten days
        /// with Days. An unrecognised unit leaves the result at TimeSpan.Zero.
        /// </summary>
        public TimeSpan ToTimeSpan()
        {
            TimeSpan span = TimeSpan.Zero;
            switch (PerUnit)
            {
                case RateLimitUnit.Minutes:
                    span = new TimeSpan(0, PerValue, 0);
                    break;
                case RateLimitUnit.Hours:
                    span = new TimeSpan(PerValue, 0, 0);
                    break;
                case RateLimitUnit.Days:
                    span = new TimeSpan(PerValue, 0, 0, 0);
                    break;
            }
            return span;
        }
    }
}
