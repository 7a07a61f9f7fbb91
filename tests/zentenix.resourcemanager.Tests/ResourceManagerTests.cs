/*
 * Checks that ResourceManager reads resources embedded in the test assembly and that a file in the
 * override folder wins over them. It also checks that types registered by attribute are found by
 * name and by type mask.
 */
using System;
using System.IO;
using System.Text;
using Xunit;
using zentenix.resourcemanager;

namespace zentenix.resourcemanager.Tests
{
    /// <summary>
    /// This attribute registers the class under this name with resource type 2, which the lookups
    /// below rely on.
    /// </summary>
    [DResourceAttr("Test-Handler.JSON", 2)]
    public class TestHandler
    {
    }

    public class ResourceManagerTests
    {
        public ResourceManagerTests()
        {
            // The assembly is initialized again for each test, so resource paths resolve against
            // it.
            ResourceManager.Initialize("zentenix.resourcemanager.Tests");
        }

        [Fact]
        public void LoadResource_ReadsEmbeddedFilesAndPrefersTheOverrideFolder()
        {
            Assert.Equal("<p>embedded page</p>", ResourceManager.LoadTextResource("html/page.html"));
            // A backslash path resolves to the same resource as the forward-slash one.
            Assert.Equal("<p>embedded page</p>", Encoding.UTF8.GetString(ResourceManager.LoadBinaryResource("html\\page.html")));
            Assert.Throws<FileNotFoundException>(() => ResourceManager.LoadTextResource("html/missing.html"));

            string overrideDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fabrikam Works", "OVERLAPS", "override");
            // The test records whether the folder already existed, so the finally block removes
            // only a folder it created.
            bool created = !Directory.Exists(overrideDir);
            string name = "test-" + Guid.NewGuid().ToString("N") + ".html";
            Directory.CreateDirectory(overrideDir);
            try
            {
                File.WriteAllText(Path.Combine(overrideDir, name), "override");
                Assert.Equal("override", ResourceManager.LoadTextResource(name));
            }
            finally
            {
                File.Delete(Path.Combine(overrideDir, name));
                if (created) Directory.Delete(overrideDir);
            }
        }

        [Fact]
        public void GetDynamicResource_FindsAttributedHandlersWithinTheTypeMask()
        {
            // The name matches ignoring case. Mask 3 includes type 2 (3 & 2 = 2), so the handler
            // is found.
            var found = ResourceManager.GetDynamicResource("test-handler.json", 3);
            Assert.Equal(typeof(TestHandler), found.ObjectType);
            Assert.Equal(2, found.ResourceType);

            // Mask 1 shares no bit with type 2 (1 & 2 = 0), so the result is null even though the
            // name matches.
            Assert.Null(ResourceManager.GetDynamicResource("TEST-HANDLER.json", 1));
            Assert.Null(ResourceManager.GetDynamicResource("no-such-handler.json", 7));
        }
    }
}
