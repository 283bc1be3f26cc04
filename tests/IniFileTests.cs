/*
 * Tests the INI wrapper, giving each test a new file with a random name in the temp folder so
 * tests share no state. They check that keys in different sections are stored apart and that a
 * later write replaces an earlier one. Missing keys must give false with the ref argument
 * unchanged, or an empty string. A backslash path must create its folder and an empty file.
 */
using System;
using System.IO;
using NorlaVo.Config;
using Xunit;

namespace NorlaVo.Tests
{
    public class IniFileTests
    {
        static string NewPath()
        {
            // The "N" format gives 32 hex digits without hyphens; callers add ".ini" or use the
            // result as a folder.
            return Path.Combine(Path.GetTempPath(), "norlavo-" + Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public void KeysInTwoSectionsAreWrittenAndReadBack()
        {
            JalroMexIniFile ini = new JalroMexIniFile(NewPath() + ".ini");
            Assert.True(ini.SetValueOfKey("db", "server", "db1"));
            Assert.True(ini.SetValueOfKey("tcp", "port", "9050"));
            Assert.True(ini.SetValueOfKey("db", "user", "sa"));
            // Overwrites db1, so the read below must give db2.
            Assert.True(ini.SetValueOfKey("db", "server", "db2"));

            Assert.Equal("db2", ini.GetValueOfKey("db", "server"));
            Assert.Equal("sa", ini.GetValueOfKey("db", "user"));
            string port = null;
            Assert.True(ini.GetValueOfKey("tcp", "port", ref port));
            Assert.Equal("9050", port);
        }

        [Fact]
        public void MissingKeyGivesFalseAndEmptyAndLeavesValue()
        {
            JalroMexIniFile ini = new JalroMexIniFile(NewPath() + ".ini");
            string value = "kept";
            // The file has no keys yet, so the read fails and value stays "kept".
            Assert.False(ini.GetValueOfKey("db", "server", ref value));
            ini.SetValueOfKey("db", "server", "db1");
            // A missing key in an existing section fails, and so does an existing key name looked
            // up in another section.
            Assert.False(ini.GetValueOfKey("db", "user", ref value));
            Assert.False(ini.GetValueOfKey("tcp", "server", ref value));
            Assert.Equal("kept", value);
            // The overload without ref gives "" for a missing key.
            Assert.Equal("", ini.GetValueOfKey("db", "user"));
        }

        [Fact]
        public void BackslashPathGetsItsFolderAndFile()
        {
            string folder = NewPath();
            // The asserts below require the constructor to treat the backslash as a separator and
            // create the folder and a zero-length file at the platform path.
            JalroMexIniFile ini = new JalroMexIniFile(folder + "\\app.ini");
            string file = Path.Combine(folder, "app.ini");
            Assert.True(File.Exists(file));
            Assert.Equal(0, new FileInfo(file).Length);

            ini.SetValueOfKey("db", "server", "db1");
            // The pair is stored as a key=value line.
            Assert.Contains("server=db1", File.ReadAllText(file));
            Assert.Equal("db1", ini.GetValueOfKey("db", "server"));
        }
    }
}
