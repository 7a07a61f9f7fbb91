/*
 * Tests CmdLine. Params, switches and arrays are registered, with optional defaults and alternate
 * keys, before Parse runs. Lookups then report each key's value and whether the command line set
 * it.
 */
using zentenix.system.Windows;
using Xunit;

namespace zentenix.system.Tests
{
    public class CmdLineTests
    {
        [Fact]
        public void ParsesValuesSwitchesArraysAndAlternateKeys()
        {
            CmdLine cmd = new CmdLine();
            cmd.AddParam("/user");
            cmd.AddParam("/port", "443");
            cmd.AddParam("/out", null, "--output");
            cmd.AddSwitch("/verbose", "-v");
            cmd.AddArray("/computer");
            // "/USER" matches "/user" ignoring case, and "--output" and "-v" reach their keys
            // through the alternate names.
            cmd.Parse(new[] { "/USER", "TEST\\ann", "--output", "x.csv", "-v", "/computer", "PC1", "/computer", "PC2" });

            Assert.Equal("TEST\\ann", cmd["/user"].Value);
            Assert.True(cmd["/user"].IsSet);
            Assert.Equal("443", cmd["/port"].Value);
            // The default 443 is returned as the value, but IsSet stays false because the argument
            // never appeared.
            Assert.False(cmd["/port"].IsSet);
            Assert.Equal("x.csv", cmd["/out"].Value);
            Assert.Equal("1", cmd["/verbose"].Value);
            Assert.Equal(new[] { "PC1", "PC2" }, cmd["/computer"].Values);
            // The count is 4 for user, out, verbose and computer; a default alone does not count.
            Assert.Equal(4, cmd.CountSet);
        }

        [Fact]
        public void MissingValuesAndUnknownKeysStayUnset()
        {
            CmdLine cmd = new CmdLine();
            cmd.AddParam("/key");
            cmd.AddSwitch("/force");
            // A trailing "/key" with no value after it leaves the key unset with a null value.
            cmd.Parse(new[] { "/key" });
            Assert.False(cmd["/key"].IsSet);
            Assert.Null(cmd["/key"].Value);
            // An unset switch reads "0"; a set one reads "1".
            Assert.Equal("0", cmd["/force"].Value);
            // An unregistered key returns an unset entry rather than throwing.
            Assert.False(cmd["/nothing"].IsSet);
            Assert.Equal(0, cmd.CountSet);
        }
    }
}
