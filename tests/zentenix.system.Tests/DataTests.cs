/*
 * Checks two behaviours of the data helpers: InitializationFile reports a missing file or folder
 * by throwing rather than failing quietly, and TimedDictionary's Keys and Values can be enumerated
 * while the dictionary itself is changed.
 */
using System;
using System.IO;
using zentenix.system.Data;
using Xunit;

namespace zentenix.system.Tests
{
    public class DataTests
    {
        [Fact]
        public void InitializationFileLoadOfAMissingFileAndSaveIntoAMissingFolderThrow()
        {
            var ini = new InitializationFile();
            ini.AddValue("main", "name", "kept");

            // A GUID-based name with "N" format makes sure neither the file nor the folder exists.
            Assert.Throws<FileNotFoundException>(() => ini.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ini")));
            Assert.Throws<DirectoryNotFoundException>(() => ini.Save(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.ini")));
        }

        [Fact]
        public void TimedDictionaryKeysAndValuesStayAsReadWhileItChanges()
        {
            var dictionary = new TimedDictionary<int, string>();
            dictionary.Add(1, "one");
            dictionary.Add(2, "two");

            foreach (int key in dictionary.Keys)
                dictionary.TryAdd(key + 10, "more");
            foreach (string value in dictionary.Values)
                dictionary.Remove(1);

            // Trace: the loop over Keys sees 1 and 2 and adds 11 and 12, and the loop over Values
            // removes 1. If Keys had followed the additions, 21 and 22 would also be present.
            Assert.Equal(new[] { 2, 11, 12 }, System.Linq.Enumerable.OrderBy(dictionary.Keys, k => k));
        }
    }
}
