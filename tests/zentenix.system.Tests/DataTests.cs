using System;
using System.IO;
using zentenix.system.Data;
using Xunit;

namespace zentenix.system.Tests
{
    public class DataTests
    {
        [Fact]
        public void InitializationFileLoadOfAMissingFileThrows()
        {
            var ini = new InitializationFile();
            ini.AddValue("main", "name", "kept");

            Assert.Throws<FileNotFoundException>(() => ini.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ini")));
        }

    }
}
