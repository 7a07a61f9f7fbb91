using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Xunit;
using zentenix.lapsui.db.common;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.db.LAPSDB.UserSettings;

namespace export.Tests
{
    /// <summary>
    /// The two exporters of export.exe on one new database in a temp folder: a container, a group,
    /// a user, a group member, their permissions and self-service entries.
    /// </summary>
    public class ExportTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid().ToString("N"));

        public ExportTests()
        {
            Directory.CreateDirectory(_folder);
            DatabaseSettings.SetDatabaseFilename(Path.Combine(_folder, "overlaps.sqlite"));
            Assert.True(DatabaseSettings.CheckDatabaseTables("zentenix.lapsui.db"));

            ADContainerTree finance = new ADContainerTree { GUID = "exp-finance", Name = "Finance & <Co>", DistinguishedName = "OU=Finance,DC=test,DC=lan", Children = new List<ADContainerTree>() };
            ADContainerTree root = new ADContainerTree { GUID = "exp-root", Name = "test.lan", DistinguishedName = "DC=test,DC=lan", Children = new List<ADContainerTree> { finance } };
            Assert.Equal(2, root.ImportStructure());

            User readers = NewUser("Readers", User.UserSetting.IsGroup);
            User alice = NewUser("alice", User.UserSetting.None);
            User bob = NewUser("bob", User.UserSetting.AddedFromGroup);
            UserGroup.Link(bob.UserID, readers.UserID);
            Assert.True(UserContainer.UpdatePermissions(finance.ContainerID, false, false, new Dictionary<long, ContainerPermission>
            {
                { readers.UserID, ContainerPermission.ReadPasswordWithAuthorisation | ContainerPermission.ExpirePasswords | ContainerPermission.AuthoriseRequests },
                { alice.UserID, ContainerPermission.ReadPasswords | ContainerPermission.ReadPasswordWithAuthorisation | ContainerPermission.ExpirePasswordWithAuthorisation },
                { bob.UserID, ContainerPermission.ReadComputerInfo },
            }));

            Assert.True(new SelfService { UserID = readers.UserID, Hostname = "WS-FIN01", ContainerDistinguishedName = finance.DistinguishedName, GUID = "guid-ws-fin01" }.Insert());
            Assert.True(new SelfService { UserID = alice.UserID, Hostname = "WS \"A\\B\"", ContainerDistinguishedName = finance.DistinguishedName, GUID = "guid-ws-a" }.Insert());
        }

        private static User NewUser(string name, User.UserSetting settings)
        {
            User user = new User { Username = name, Domain = "TEST", GUID = "exp-user-" + name, Settings = settings };
            Assert.True(user.Insert());
            return user;
        }

        /// <summary>
        /// Runs an exporter of export.exe as Program.Main does: construct, Export, Dispose.
        /// </summary>
        private string Export(string exporter, string format)
        {
            Assembly program = Assembly.Load("export");
            Type targetType = program.GetType("export.Exporters.ExporterBase+ExportTargetType");
            string file = Path.Combine(_folder, "out", exporter + "." + format);
            object instance = Activator.CreateInstance(program.GetType("export.Exporters." + exporter), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                new object[] { file, Enum.Parse(targetType, format, true) }, null);
            using ((IDisposable)instance)
            {
                instance.GetType().GetMethod("Export").Invoke(instance, null);
            }
            return File.ReadAllText(file);
        }

        public void Dispose()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        [Fact]
        public void Permissions_Csv_OneRowPerDirectGrant()
        {
            string[] lines = Export("PermissionsExporter", "csv").Split(new[] { Environment.NewLine }, StringSplitOptions.None);

            Assert.Equal("Domain,Username,User Type,Container Name,Distinguished Name,Read,Expire,Authorise", lines[0]);
            Assert.Contains("\"TEST\",\"Readers\",\"Group\",\"Finance & <Co>\",\"OU=Finance,DC=test,DC=lan\",\"With Authorisation\",\"Yes\",\"Yes\"", lines);
            // Full read outranks read with authorisation.
            Assert.Contains("\"TEST\",\"alice\",\"User\",\"Finance & <Co>\",\"OU=Finance,DC=test,DC=lan\",\"Yes\",\"With Authorisation\",\"No\"", lines);
            Assert.Contains("\"TEST\",\"bob\",\"Member\",\"Finance & <Co>\",\"OU=Finance,DC=test,DC=lan\",\"No\",\"No\",\"No\"", lines);
            Assert.Equal(4, lines.Length);
        }

        [Fact]
        public void SelfService_Json_GroupOwnedEntriesAreGroups()
        {
            object[] rows = (object[])new JavaScriptSerializer().DeserializeObject(Export("SelfServiceExporter", "json"));

            Dictionary<string, object>[] entries = rows.Cast<Dictionary<string, object>>().ToArray();
            Assert.Equal(2, entries.Length);
            Assert.Equal("Group", entries.Single(e => (string)e["Username"] == "Readers")["User Type"]);
            Dictionary<string, object> alice = entries.Single(e => (string)e["Username"] == "alice");
            Assert.Equal("User", alice["User Type"]);
            Assert.Equal("WS \"A\\B\"", alice["Hostname"]);
            Assert.Equal("guid-ws-a", alice["Device GUID"]);
        }

        [Fact]
        public void Xml_IsClosedOnDisposeAndEscaped()
        {
            XDocument document = XDocument.Parse(Export("PermissionsExporter", "xml"));

            Assert.Equal("Users", document.Root.Name.LocalName);
            Assert.Equal(3, document.Root.Elements("User").Count());
            Assert.All(document.Root.Elements("User"), u => Assert.Equal("Finance & <Co>", (string)u.Element("ContainerName")));
        }
    }
}
