using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using zentenix.resourcemanager;

namespace zentenix.lapsui.resources.Tests
{
    public class WebResourcesTests
    {
        // Every resource file name the service's code asks ResourceManager for: the page template
        // (TemplatePage subclasses), the four stylesheets TemplatePage chooses by theme, the
        // navbar logo (MainNavbar), the icon (requiresAuth) and the seven e-mail templates
        // (EmailTemplate subclasses).
        static readonly string[] TextNames =
        {
            "index.html",
            "css/overlaps.css", "css/overlaps_light.css", "css/overlaps_dark.css", "css/overlaps_highcontrast.css",
            "email/overlaps_app_access_request_l.html",
            "email/overlaps_app_access_request_list.html",
            "email/overlaps_app_access_response_l.html",
            "email/overlaps_app_reset_response_l.html",
            "email/overlaps_app_email_test_l.html",
            "email/overlaps_app_notification_l.html",
            "email/overlaps_app_report_list.html",
        };

        static readonly string[] BinaryNames = { "img/logo-64.png", "favicon.ico" };

        public WebResourcesTests()
        {
            // As ServiceHandler does at start-up.
            ResourceManager.Initialize("zentenix.lapsui.resources");
        }

        [Fact]
        public void EveryNameTheCodeReferencesLoads()
        {
            foreach (string name in TextNames)
            {
                Assert.False(string.IsNullOrWhiteSpace(ResourceManager.LoadTextResource(name)), name);
            }
            foreach (string name in BinaryNames)
            {
                Assert.NotEmpty(ResourceManager.LoadBinaryResource(name));
            }
        }

        [Fact]
        public void TemplatesHoldEveryPlaceholderTheirCallersReplace()
        {
            // TemplatePage and the e-mail classes replace silently, so a missing placeholder would
            // only show as a page or mail without its content.
            var expected = new Dictionary<string, string[]>
            {
                ["index.html"] = new[] { "<!--CONTENT-->", "<!--LANG-->", "<!--CSRF-->", "<!--TITLE-->", "<!--PAGE-->", "<!--CLICKTOCLOSE-->",
                                         "<!--AJAXTIMEOUT-->", "<!--STYLESHEET-->", "<!--VERSION-->", "<!--UPDATEAVAILBLE-->", "<!--COPYRIGHTYEAR-->" },
                ["email/overlaps_app_access_request_l.html"] = new[] { "{TITLE}", "{INTRO}", "{PRECOUNT}", "{COUNT}", "{POSTCOUNT}", "{PRELINK}", "{OVERLAPS_LINK}", "{POSTLINK}" },
                ["email/overlaps_app_access_request_list.html"] = new[] { "{TITLE}", "{INTRO}", "{REQUEST_LIST}", "{PRELINK}", "{OVERLAPS_LINK}", "{POSTLINK}" },
                ["email/overlaps_app_access_response_l.html"] = new[] { "{TITLE}", "{CONTENT}", "{PRELINK}", "{OVERLAPS_LINK}", "{POSTLINK}" },
                ["email/overlaps_app_reset_response_l.html"] = new[] { "{OVERLAPS_LINK}" },
                ["email/overlaps_app_email_test_l.html"] = new[] { "{TITLE}", "{CONTENT1}", "{CONTENT2}" },
                ["email/overlaps_app_notification_l.html"] = new[] { "{TITLE}", "{CONTENT}", "{ACTION_LIST}" },
                ["email/overlaps_app_report_list.html"] = new[] { "{TITLE}", "{REPORT_HEADER}", "{REPORT_LIST}", "{COUNT}", "{TOTAL}" },
            };
            foreach (var kv in expected)
            {
                string text = ResourceManager.LoadTextResource(kv.Key);
                var missing = kv.Value.Where(p => !text.Contains(p)).ToList();
                Assert.True(missing.Count == 0, kv.Key + " lacks " + string.Join(", ", missing));
            }
        }

        [Fact]
        public void ExpiryDatePickerTakesTheMaximumDateAsAnOffsetFromToday()
        {
            // computer-reset.html writes data-maxdate as the epoch plus MaximumExpiryDays
            // (1970/01/31 for 30 days); jquery-datetimepicker reads a maxDate as an offset from
            // today only with a leading '+', else as a date in 1970 that disables every day.
            string script = ResourceManager.LoadTextResource("js/app.js");
            Assert.Matches(@"maxDate = '\+' \+ \$i\.data\('maxdate'\)", script);
        }

        [Fact]
        public void EveryFileThePageLinksToIsServed()
        {
            // The request handler lower-cases the URL path, drops the leading slash and loads that
            // name; the page, the chosen stylesheet and line-awesome's fonts must all resolve.
            string page = ResourceManager.LoadTextResource("index.html").Replace("<!--STYLESHEET-->", "overlaps_dark.css");
            var urls = Regex.Matches(page, "(?:src|href)=\"/([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            Assert.Contains("js/app.js", urls);

            foreach (string css in urls.Where(u => u.EndsWith(".css")).ToList())
            {
                foreach (Match m in Regex.Matches(ResourceManager.LoadTextResource(css), "url\\(\"?(?!data:)([^\")?#]+)"))
                {
                    // url() is relative to the stylesheet's folder (css/).
                    string u = m.Groups[1].Value;
                    urls.Add(u.StartsWith("../") ? u.Substring(3) : "css/" + u);
                }
            }

            foreach (string url in urls.Distinct().Where(u => !u.EndsWith(".eot") && !u.EndsWith(".svg")))
            {
                Assert.Equal(url, url.ToLowerInvariant());
                Assert.NotEmpty(ResourceManager.LoadBinaryResource(url));
            }
        }
    }
}
