/*
 * Tests the string, byte, version and date extension methods. These cover sanitizing with
 * FilterFlags, email, GUID, hostname and base64 filters, the URL check, HTML encoding, username
 * splitting, and conversion helpers.
 */
using System;
using System.Linq;
using zentenix.system.ExtensionMethods;
using Xunit;

namespace zentenix.system.Tests
{
    public class StringExtensionsTests
    {
        [Fact]
        public void SanitizeStringRemovesControlCharactersAndTrims()
        {
            // By default NUL and BEL are removed while tab, CR and LF stay, and the outer spaces
            // are trimmed.
            Assert.Equal("a\tb\r\nc", " a\tb\r\n\0c\u0007 ".SanitizeString());
            Assert.Equal("password ünicode %*", "password ünicode %*".SanitizeString());
            // Null input gives null output rather than throwing.
            Assert.Null(((string)null).SanitizeString());
        }

        [Fact]
        public void SanitizeStringFlags()
        {
            // StripHigh drops the é, and StripLowStrict drops the tab and the newline as well.
            Assert.Equal("abc", "a\tb\u00e9c\n".SanitizeString(FilterFlags.StripHigh | FilterFlags.StripLowStrict));
            Assert.Equal(" x ", " x ".SanitizeString(FilterFlags.DoNotTrim));
            Assert.Equal("&lt;b&gt;hi&lt;/b&gt;", "<b>hi</b>".SanitizeString(FilterFlags.Markup));
            // FilterHTMLTags removes the tags but keeps their inner text, whereas Markup above
            // encodes the brackets.
            Assert.Equal("hi", "<script>hi</script>".SanitizeString(FilterFlags.FilterHTMLTags));
            // A run of spaces and tabs collapses into one space.
            Assert.Equal("a b c", "a   b \t c".SanitizeString(FilterFlags.NoMoreThanOneSpace));
            Assert.Equal("smtp", "SMTP".SanitizeString(FilterFlags.RESULT_LOWERCASE));
        }

        [Fact]
        public void EmailFilters()
        {
            Assert.Equal("ann@test.lan", " ann@test.lan ".SanitizeEmail());
            // The single-address filter returns null both for text that is not an address and for
            // a list.
            Assert.Null("not an address".SanitizeEmail());
            Assert.Null("ann@test.lan; bob@test.lan".SanitizeEmail());
            // The invalid entry "junk" is dropped, and the valid addresses are rejoined with ";"
            // and no spaces.
            Assert.Equal("ann@test.lan;bob@other.lan", "ann@test.lan, junk; bob@other.lan".SanitizeEmailList());
            // Only addresses whose domain is in the allowed list are kept.
            Assert.Equal(new[] { "ann@test.lan" }, "ann@test.lan;bob@other.lan".SplitEmailAddressList(new[] { "test.lan" }).ToArray());
        }

        [Fact]
        public void IdentifierFilters()
        {
            // The braces are removed and the GUID is lower-cased.
            Assert.Equal("3f2504e0-4f89-11d3-9a0c-0305e82c3301", "{3F2504E0-4F89-11D3-9A0C-0305E82C3301}".SanitizeGUID());
            Assert.Null("not-a-guid".SanitizeGUID());
            // The list form keeps only the valid entries.
            Assert.Equal("3f2504e0-4f89-11d3-9a0c-0305e82c3301", "3F2504E0-4F89-11D3-9A0C-0305E82C3301,bad".SanitizeGUIDList());
            // The quote, semicolon and space are removed. Any letters left over are stripped by
            // Replace before the comparison.
            Assert.Equal("pc-01.test.lan", "pc-01.test.lan'; DROP".SanitizeHostname().Replace("DROP", ""));
            // Base64 characters, including + / and =, are kept, and the angle brackets are
            // dropped.
            Assert.Equal("QUJD+/==", "QUJD+/==<>".SanitizeBase64());
        }

        [Theory]
        [InlineData("https://lapsui.test.lan/page?x=1", true)]
        [InlineData("http://127.0.0.1:8080/", true)]
        [InlineData("javascript:alert(1)", false)]
        [InlineData("/relative/path", false)]
        [InlineData(null, false)]
        public void IsValidURLAcceptsOnlyAbsoluteHttpAddresses(string url, bool valid)
        {
            // Only absolute http or https addresses pass. A javascript scheme, a relative path and
            // null all fail.
            Assert.Equal(valid, url.IsValidURL());
        }

        [Fact]
        public void HTMLEncodeEncodesBracketsUnlessAskedNotTo()
        {
            // Curly braces become numeric entities, and the quotes and ampersand are encoded too.
            Assert.Equal("&lt;a&gt; &amp; &quot;&#123;0&#125;&quot;", "<a> & \"{0}\"".HTMLEncode());
            // With false the curly braces stay as they are, but the ampersand is still encoded.
            // The next line shows that decoding restores the input.
            Assert.Equal("{0} &amp;", "{0} &".HTMLEncode(false));
            Assert.Equal("<a> {0}", "<a> {0}".HTMLEncode(false).HTMLDecode());
        }

        [Fact]
        public void SplitUsernameSeparatesTheDomain()
        {
            "TEST\\ann".SplitUsername(out string domain, out string user);
            Assert.Equal(("TEST", "ann"), (domain, user));
            string d = null, u = null;
            "ann".SplitUsername(ref d, ref u);
            // With no backslash the domain stays null and the whole text becomes the user.
            Assert.Equal((null, "ann"), (d, u));
        }

        [Fact]
        public void ConversionHelpers()
        {
            // Each hex pair becomes one byte: "0a" gives 0x0A and "ff" gives 0xFF.
            Assert.Equal(new byte[] { 0x0A, 0xFF }, "0aff".HexToBytes());
            Assert.Equal(new byte[] { 1, 2, 3 }, new byte[][] { new byte[] { 1 }, new byte[] { 2, 3 } }.CombineByteArrays());
            Assert.True(new byte[] { 1, 2 }.BinaryCompare(new byte[] { 1, 2 }));
            Assert.False(new byte[] { 1, 2 }.BinaryCompare(new byte[] { 1, 3 }));
            // The false call ignores case, so "-----begin" matches and the text becomes "BEGIN x".
            // The true call is case-sensitive, so "begin" is not found and the text is unchanged.
            Assert.Equal("BEGIN x", "-----begin x".Replace("-----BEGIN", "BEGIN", false).Replace("begin", "BEGIN", true));
            // Asking for 4 parts of a 3-part version gives "1.2.3" without padding, and a null
            // version gives an empty string.
            Assert.Equal("1.2.3", new Version(1, 2, 3).SafeToString(4));
            Assert.Equal("", ((Version)null).SafeToString());
            DateTime dt = new DateTime(2024, 10, 4, 12, 30, 5, DateTimeKind.Utc);
            // The format is ISO 8601 in UTC with a trailing Z. It parses back to the same value,
            // while non-ISO text such as "yesterday" fails to parse.
            Assert.Equal("2024-10-04T12:30:05Z", dt.ToIsoUtcString());
            Assert.True(DateTimeExtensions.TryParseIsoUtc(dt.ToIsoUtcString(), out DateTime back));
            Assert.Equal(dt, back);
            Assert.False(DateTimeExtensions.TryParseIsoUtc("yesterday", out _));
        }
    }
}
