/*
 * Defines fixed string constants used as named keys, including the justification cache and user
 * settings keys, so every place that refers to an entry uses identical text.
 */
using System;

namespace zentenix.lapsui.service.SessionProperties
{
    class SessionCacheConstants
    {
        public const String SAML_NAMEID = "nameid";
        public const String TWO_FACTOR_FIRST_ATTEMPT = "tfa-first-attempt";
        public const String TWO_FACTOR_PASSED = "tfa-passed";
        public const String SEARCH_INCLUDES_DESCRIPTION = "search-inc-desc";
        public const String JUSTIFICATION_CACHE = "justification-cache";
        public const String NOTIFICATION_MAX_FREQUENCY = "maxfreq";
        public const String USER_SETTINGS = "settings";
    }
}
