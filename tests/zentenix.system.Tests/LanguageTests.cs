/*
 * Tests the Language localisation. An instance built from a code loads that language's strings and
 * falls back to en-GB for an unknown, empty or null code. Unknown keys come back unchanged. Static
 * helpers resolve available codes and the system language. The nested Builder lets a
 * LanguageException look up its text through a language instance.
 */
using System;
using zentenix.system.Localization;
using Xunit;

namespace zentenix.system.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void KnownKeyReadsTheEnglishResource()
        {
            Language language = new Language("en-GB");
            Assert.Equal("en-GB", language.CurrentLanguage);
            Assert.Equal("Delete", language.GetString("button_Delete"));
        }

        [Fact]
        public void UnknownKeyReturnsTheKey()
        {
            // A missing key returns the key itself, for an instance and for the system language
            // alike.
            Assert.Equal("no_such_Key", new Language("en-GB").GetString("no_such_Key"));
            Assert.Equal("no_such_Key", Language.GetSystemString("no_such_Key"));
        }

        [Theory]
        [InlineData("xx-XX")]
        [InlineData("")]
        [InlineData(null)]
        public void UnknownLanguageFallsBackToBritishEnglish(string code)
        {
            Language language = new Language(code);
            Assert.Equal("en-GB", language.CurrentLanguage);
            Assert.Equal("Delete", language.GetString("button_Delete"));
            // Here the result is empty rather than the fallback code, so callers can tell that
            // nothing matched.
            Assert.Equal(string.Empty, Language.GetAvailableLanguageCode(code));
            // The unmatched two-letter name "xx" still yields en-GB.
            Assert.Equal("en-GB", Language.GetFirstLanguageFromTwoLetterName("xx"));
        }

        [Fact]
        public void AvailableLanguageIsMatchedIgnoringCase()
        {
            // Case is ignored and the canonical casing "en-GB" is returned.
            Assert.Equal("en-GB", Language.GetAvailableLanguageCode("EN-gb"));
            Assert.Contains(Language.AvailableLanguages(), l => l.Code == "en-GB");
            // Languages without a resource of their own are not offered.
            Assert.Equal(string.Empty, Language.GetAvailableLanguageCode("de-DE"));
        }

        [Fact]
        public void SystemLanguageFollowsSetSystemLanguageCode()
        {
            // The lower-case code is normalised when it is stored.
            Language.SetSystemLanguageCode("en-gb");
            Assert.Equal("en-GB", Language.GetSystemLanguageCode());
            Assert.Equal("en-GB", Language.GetSystemLanguage().CurrentLanguage);
            // After an unknown code is set, the current system language still resolves to en-GB.
            Language.SetSystemLanguageCode("xx-XX");
            Assert.Equal("en-GB", Language.GetCurrentSystemLanguage());
        }

        [Fact]
        public void FormattedStringsTakeTheirArguments()
        {
            Language language = new Language("en-GB");
            // All three arguments must appear in the text, so this resource's text must use at
            // least three placeholders.
            string text = string.Format(language.GetString("historyLog_Event_RequestPassword"), "PC01", "OU=Computers", "needed");
            Assert.Contains("PC01", text);
            Assert.Contains("OU=Computers", text);
            Assert.Contains("needed", text);

            // The exception holds a key and its arguments. GetLanguageString resolves the key
            // through the builder and formats "Self-Service" into the text.
            LanguageException ex = new LanguageException("passwordRead_EntraTenantNotFound", "Self-Service");
            Assert.Contains("Self-Service", ex.GetLanguageString(new Builder(language)));
        }

        [Theory]
        [InlineData("entraConfig_TenantDelete_TenantNotFound")]
        [InlineData("pages_LicenceRequired_RefreshSuccess_Head")]
        [InlineData("pages_LicenceRequired_RefreshSuccess_Desc")]
        [InlineData("containerUsers_Permission_ReadPasswords")]
        [InlineData("containerUsers_Permission_PermissionsManager")]
        public void RequestedKeysHaveValues(string key)
        {
            // A missing key would come back unchanged, so this checks that each key has real,
            // non-blank text.
            string value = new Language("en-GB").GetString(key);
            Assert.False(string.IsNullOrWhiteSpace(value));
            Assert.NotEqual(key, value);
        }

        /// <summary>
        /// Stands for the web page builder, which hands out strings in the session's language.
        /// </summary>
        public class Builder
        {
            private readonly Language language;
            public Builder(Language language) { this.language = language; }
            /// <summary>
            /// Lookups always use the language given to the constructor, whatever
            /// forceSystemLanguage says.
            /// </summary>
            public string GetLanguageString(string name, bool forceSystemLanguage = false) => language.GetString(name);
        }
    }
}
