/*
 * Checks the configuration sections against a real SQLite settings database. Each test gets a
 * FreshDatabase whose tables are copied from a template made once per process and whose defaults
 * come from Initialise.SetDefaults. Settings are found by reflection. A section's non-public
 * static fields whose type derives from ConfigProperty`1 hold the cached values. Clearing their
 * HasValue flag makes the next getter read the database again. Settings() pairs each public
 * read/write static property with the one config property its getter loads, and Other picks a
 * different value of the same type to save and read back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.common;
using zentenix.lapsui.db.common.Settings;

namespace zentenix.lapsui.configuration.Tests
{
    /// <summary>
    /// A new database file for each test, made as the service makes it (tables checked, defaults
    /// written by Initialise.SetDefaults), in a temp folder removed afterwards.
    /// </summary>
    public class FreshDatabase : IDisposable
    {
        /// <summary>
        /// A GUID-named folder per instance, so no two tests share a database file; Dispose deletes
        /// it with everything in it.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "lapsuiconfig-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Tables are made once, before the SAML library is loaded: CheckDatabaseTables scans the
        /// types of every loaded assembly, and that library's types do not all load under Mono.
        /// </summary>
        static readonly Lazy<byte[]> Template = new Lazy<byte[]>(() =>
        {
            // The template goes to its own temp file, not Folder, because it is shared by every
            // instance and its file is deleted as soon as its bytes are read.
            string file = Path.Combine(Path.GetTempPath(), "lapsuiconfig-" + Guid.NewGuid().ToString("N") + ".sqlite");
            DatabaseSettings.SetDatabaseFilename(file);
            // The filename must be set before CheckDatabaseTables so the tables land in this file.
            // Lazy<T> caches an exception from its factory, so a failed assertion here fails every
            // later test that reads Template.
            Assert.True(DatabaseSettings.CheckDatabaseTables("zentenix.lapsui.db"));
            byte[] tables = File.ReadAllBytes(file);
            File.Delete(file);
            return tables;
        });

        public FreshDatabase()
        {
            // Template.Value is read before this instance's filename is set, because the factory
            // itself calls SetDatabaseFilename; read later, it would leave the setting pointing at
            // the deleted template file.
            byte[] template = Template.Value;
            Directory.CreateDirectory(Folder);
            string file = Path.Combine(Folder, "overlaps.sqlite");
            File.WriteAllBytes(file, template);
            DatabaseSettings.SetDatabaseFilename(file);
            // SetDefaults writes to whichever file was set last, so it must follow
            // SetDatabaseFilename.
            Initialise.SetDefaults();
        }

        public void Dispose()
        {
            // Collecting and waiting for finalizers lets objects that still hold the file release
            // it before the delete. An IOException is swallowed, so cleanup never fails a test.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so the field initialiser and Dispose give every
    /// test its own FreshDatabase.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        readonly FreshDatabase database = new FreshDatabase();

        public void Dispose() => database.Dispose();

        /// <summary>The sections Initialise.SetDefaults writes.</summary>
        static readonly Type[] Sections =
        {
            typeof(ActiveDirectory), typeof(Customisation), typeof(Email), typeof(EmailPUDF), typeof(EmailSMTP),
            typeof(GlobalEntraSettings), typeof(LogSettings), typeof(ProgramUpdate), typeof(RemoteManagementClient),
            typeof(Security), typeof(UserSettings), typeof(WebHost), typeof(ComputerManagement), typeof(Worker), typeof(SAML)
        };

        /// <summary>
        /// Only non-public static fields are looked at; fields of any other type are ignored.
        /// </summary>
        static IEnumerable<FieldInfo> ConfigFields(Type section) =>
            section.GetFields(BindingFlags.NonPublic | BindingFlags.Static).Where(f => IsConfigProperty(f.FieldType));

        /// <summary>
        /// Walks up the base types, so a field typed as a subclass of ConfigProperty`1 also counts.
        /// Only the generic definition's name is compared.
        /// </summary>
        static bool IsConfigProperty(Type t)
        {
            for (; t != null; t = t.BaseType)
                if (t.IsGenericType && t.GetGenericTypeDefinition().Name == "ConfigProperty`1") return true;
            return false;
        }

        /// <summary>
        /// Reads a public instance property by name; a missing name makes GetProperty return null
        /// and the call throw.
        /// </summary>
        static object Get(object config, string name) => config.GetType().GetProperty(name).GetValue(config);

        /// <summary>Forgets what the section holds in memory, so the next read comes from the database.</summary>
        static void Forget(Type section)
        {
            // Clears HasValue on every config field of the section, not only the one a property
            // uses.
            foreach (FieldInfo f in ConfigFields(section))
                f.FieldType.GetProperty("HasValue").SetValue(f.GetValue(null), false);
        }

        /// <summary>
        /// Each read/write setting backed by one config property: the property and that config
        /// property (the one its getter loads).
        /// </summary>
        static IEnumerable<(Type section, PropertyInfo setting, object config)> Settings()
        {
            // For each property, the section is forgotten and then the getter is called once; the
            // config fields that now have HasValue set are the ones that getter loaded.
            foreach (Type section in Sections)
            {
                foreach (PropertyInfo p in section.GetProperties(BindingFlags.Public | BindingFlags.Static))
                {
                    // Read-only properties and ones whose setter is not public cannot be saved, so
                    // they are skipped.
                    if (p.GetMethod == null || p.SetMethod == null || !p.SetMethod.IsPublic) continue;
                    Forget(section);
                    p.GetValue(null);
                    object[] loaded = ConfigFields(section).Select(f => f.GetValue(null)).Where(c => (bool)Get(c, "HasValue")).ToArray();
                    // A getter that loads no config property, or several, has no single default to
                    // compare with, so it is skipped.
                    if (loaded.Length != 1) continue;
                    Type valueType = loaded[0].GetType().GetProperty("Value").PropertyType;
                    // A property that converts its config property's value to another type is
                    // skipped, since saved and read values would not compare directly.
                    if (valueType != p.PropertyType) continue;
                    yield return (section, p, loaded[0]);
                }
            }
        }

        /// <summary>
        /// Returns a value that differs from current and is valid for the setting. A string setting
        /// named X becomes "set-X", except address and date-format settings, which need parseable
        /// values. For an enum, it takes the first defined value that is neither current nor zero;
        /// First throws if none exists. For a number, it adds one unless current is already
        /// MaxValue: current 5 with max 10 gives 6, and current 10 gives 9.
        /// </summary>
        static object Other(PropertyInfo setting, object config, object current)
        {
            Type t = setting.PropertyType;
            if (t == typeof(bool)) return !(bool)current;
            if (t == typeof(string)) return setting.Name.EndsWith("IPAddress") ? "127.0.0.2" : setting.Name == "DateFormat" ? "yyyy-MM-dd" : "set-" + setting.Name;
            if (t == typeof(DateTime)) return new DateTime(2024, 5, 6, 7, 8, 9);
            if (t.IsEnum)
                return Enum.GetValues(t).Cast<object>().First(v => Convert.ToInt64(v) != Convert.ToInt64(current) && Convert.ToInt64(v) != 0);
            long value = Convert.ToInt64(current);
            long max = Convert.ToInt64(Get(config, "MaxValue"));
            // ChangeType turns the long back into the property's own numeric type, so SetValue
            // gets the exact type it expects.
            return Convert.ChangeType(value < max ? value + 1 : value - 1, t);
        }

        [Fact]
        public void EachSettingReadsItsDefaultThenSavesAndReadsBack()
        {
            // Failures are collected rather than asserted one by one, so a single run reports
            // every broken setting.
            var settings = Settings().ToList();
            // Guards against the reflection finding almost nothing, which would let the loop pass
            // without checking anything.
            Assert.True(settings.Count > 150, "settings found: " + settings.Count);
            var failures = new List<string>();
            foreach (var (section, setting, config) in settings)
            {
                string name = section.Name + "." + setting.Name;
                // Settings() has already called the getter, so the section is forgotten again to
                // make this read come from the newly defaulted database.
                Forget(section);
                object read = setting.GetValue(null);
                // With nothing stored, the last update check version is the running file version.
                object expected = name == "ProgramUpdate.LastUpdateCheckVersion" ? ProgramUpdate.GetFileVersion() : Get(config, "DefaultValue");
                // object.Equals compares boxed values by value, so a boxed 5 read back equals a
                // boxed 5 default.
                if (!Equals(read, expected))
                    failures.Add($"{name}: default {expected}, read {read}");

                object other = Other(setting, config, read);
                setting.SetValue(null, other);
                // Forgetting between the set and the get makes the getter read what the setter
                // stored in the database, not the in-memory value.
                Forget(section);
                object back = setting.GetValue(null);
                if (!Equals(back, other))
                    failures.Add($"{name}: saved {other}, read back {back}");
            }
            Assert.True(failures.Count == 0, string.Join("\n", failures));
        }

        [Fact]
        public void NumbersOutsideTheirLimitsAreStoredAsTheNearestLimit()
        {
            var failures = new List<string>();
            int checkedCount = 0;
            foreach (var (section, setting, config) in Settings())
            {
                // Only int and long settings have limits checked here.
                if (setting.PropertyType != typeof(int) && setting.PropertyType != typeof(long)) continue;
                long min = Convert.ToInt64(Get(config, "MinValue"));
                long max = Convert.ToInt64(Get(config, "MaxValue"));
                long typeMin = setting.PropertyType == typeof(int) ? int.MinValue : long.MinValue;
                long typeMax = setting.PropertyType == typeof(int) ? int.MaxValue : long.MaxValue;
                // One value below MinValue and one above MaxValue. For min 1 and max 100, it
                // stores 0 and expects 1, then stores 101 and expects 100.
                foreach (var (outside, limit) in new[] { (min - 1, min), (max + 1, max) })
                {
                    // A limit equal to the type's own bound has no outside value: int.MaxValue + 1
                    // cannot be converted back to int, and long.MaxValue + 1 wraps.
                    if (limit == typeMin || limit == typeMax) continue;
                    checkedCount++;
                    setting.SetValue(null, Convert.ChangeType(outside, setting.PropertyType));
                    Forget(section);
                    object back = setting.GetValue(null);
                    if (Convert.ToInt64(back) != limit)
                        failures.Add($"{section.Name}.{setting.Name}: set {outside}, read back {back}, limit {limit}");
                }
            }
            // Ensures enough limits were actually exercised for the test to mean anything.
            Assert.True(checkedCount > 40, "limits checked: " + checkedCount);
            Assert.True(failures.Count == 0, string.Join("\n", failures));
        }

        [Fact]
        public void CredentialsStoredAsEncryptedBlobsReplaceTheOnesReadBefore()
        {
            // A first pair is stored through the string overload, so the blob overload has
            // something to replace.
            ActiveDirectory.SetLDAPCredentials("first@test.lan", "First#Pass1");
            ActiveDirectory.GetLDAPCredentials(out string username, out string password);
            Assert.Equal(("first@test.lan", "First#Pass1"), (username, password));

            byte[] user = null, entropy1 = null, pass = null, entropy2 = null;
            System.Security.SecureString copy = null;
            // Each call fills a blob and its entropy array through the ref arguments; the same
            // copy variable is passed to both calls.
            zentenix.system.Security.Encryption.SecureString("second@test.lan", ref user, ref entropy1, ref copy);
            zentenix.system.Security.Encryption.SecureString("Second#Pass2", ref pass, ref entropy2, ref copy);
            try
            {
                ActiveDirectory.SetLDAPCredentials(user, entropy1, pass, entropy2);
                // Reading back must give the second pair, not the first one read just before.
                ActiveDirectory.GetLDAPCredentials(out username, out password);
                Assert.Equal(("second@test.lan", "Second#Pass2"), (username, password));
            }
            finally
            {
                // The credentials are cleared even when an assertion fails.
                ActiveDirectory.ClearLAPSUsernameAndPassword();
            }
        }

        [Fact]
        public void DateFormatWithSlashesOrMonthNamesIsKeptUnderTheServersCulture()
        {
            // The thread's culture is saved and restored in finally, since the thread may run
            // other tests. de-DE uses "." as its date separator and German month names, so a
            // format that went through the culture would come back changed.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                foreach (string format in new[] { "dd/MM/yyyy", "dd MMMM yyyy" })
                {
                    Customisation.DateFormat = format;
                    Forget(typeof(Customisation));
                    Assert.Equal(format, Customisation.DateFormat);
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AddingAHostAddressWhileHostConfigCannotBeReadKeepsItsEntries()
        {
            // host.config lives in the real configuration directory, not the temp folder, so any
            // existing content is kept and restored, or the file deleted, in finally.
            string file = Path.Combine(Common.GetConfigurationDirectory(), "host.config");
            string saved = File.Exists(file) ? File.ReadAllText(file) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // One plain entry and one starting with '#', so the check covers both kinds of line.
            File.WriteAllText(file, "a.test.lan\n#b.test.lan\n");
            try
            {
                // Held open by another reader that lets others write but not read.
                using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Write))
                    WebHost.AppendHostAddressList("c.test.lan");
                // Exactly the two original lines remain: nothing was lost, overwritten or appended
                // while the file could not be read.
                Assert.Equal(new[] { "a.test.lan", "#b.test.lan" }, File.ReadAllLines(file));
            }
            finally
            {
                if (saved == null) File.Delete(file); else File.WriteAllText(file, saved);
            }
        }

        [Fact]
        public void MatchingRulesForAStoredProviderAreSavedBeforeTheProvidersAreRead()
        {
            const string id = "0a1b2c3d4e5f60718293a4b5c6d7e8f9";
            // Only the stored provider XML exists; the in-memory provider list is cleared on the
            // next line.
            SystemSettings.SetValue("SAML", "IdentityProvider", new[] { "<IdentityProvider ID=\"" + id + "\" Name=\"IdP A\" />" });
            // As in a process that has not read the providers yet.
            typeof(SAML).GetProperty("_identityProviders", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

            // Saving has to find the stored provider itself, since nothing has read the providers
            // yet.
            SAML.SaveIdPMatchingRules(new Dictionary<string, string> { { "@a\\.test$", id } });

            // The rule must map its pattern to the provider's ID after the save.
            Assert.Equal(id, SAML.GetIdPMatchingRules()["@a\\.test$"]);
        }
    }
}
