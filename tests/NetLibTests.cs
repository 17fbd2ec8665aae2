/*
 * Xunit tests pin down the NetLib helpers: reading robot settings from the host's appSettings,
 * parsing and rewriting a robot INI file, local address and MAC lookup, blank-string checks and
 * date tolerance. Parallel runs are turned off for the assembly because some tests change
 * process-wide state, namely the saved exe configuration and Console.Out, and restore it in
 * finally blocks.
 */
using System;
using System.Configuration;
using System.IO;
using MonitorCalriNor.NetLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MonitorCalriNor.Tests
{
    public class NetLibTests
    {
        [Fact]
        public void ConfigReadsTheRobotSettingsFromAppSettings()
        {
            // These expected values come from the test project's own appSettings, so the
            // assertions break if that configuration changes.
            Assert.Equal("/opt/Robot/Config.ini", Config.RobotConfigPath());
            Assert.Equal("/opt/Robot/2.1.0.3/Robot.exe", Config.RobotExePath());
            Assert.Equal("Robot", Config.RobotProcessName());
            Assert.NotNull(Config.ProgramFilesFolder);
            // The updater is expected to sit next to the running binaries, under
            // AppContext.BaseDirectory.
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Versioning.NetConsoleApp.exe"), Config.UpdaterPath());
        }

        [Fact]
        public void RobotProcessNameDropsExeFromTheSetting()
        {
            // The setting is written to the real exe configuration file, and RefreshSection makes
            // ConfigurationManager reread it instead of returning the cached section.
            var HostConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            HostConfig.AppSettings.Settings.Add("AutomatikProcessName", "RobotX.exe");
            HostConfig.Save();
            ConfigurationManager.RefreshSection("appSettings");
            try
            {
                // The expected name shows that a trailing ".exe" in the setting is stripped before
                // the name is returned.
                Assert.Equal("RobotX", Config.RobotProcessName());
            }
            finally
            {
                // Removing the key and refreshing again restores the state the first test expects,
                // where the process name is "Robot".
                HostConfig.AppSettings.Settings.Remove("AutomatikProcessName");
                HostConfig.Save();
                ConfigurationManager.RefreshSection("appSettings");
            }
        }

        [Fact]
        public void IniHandlerReadsAndOverwritesTheRobotConfig()
        {
            // A GUID file name keeps runs from colliding with leftover temp files.
            string IniPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            File.WriteAllText(IniPath, "[PARAMETROS]\nConnectionString=Server=db;Password=secret\nTerminal_Numero=1234\nGrupo=7\n");
            var Output = new StringWriter();
            var Previous = Console.Out;
            // Console output is captured so the test can check what IniHandler logs about the
            // values it reads.
            Console.SetOut(Output);
            try
            {
                var Ini = new IniHandler(IniPath);
                Assert.Equal("Server=db;Password=secret", Ini.ConnectionString);
                Assert.Equal(1234, Ini.TerminalId());
                Assert.Equal(7, Ini.GroupId());
                Ini.OverwriteConfig("PARAMETROS", "Grupo", "8");
                // A second IniHandler rereads the file, which proves OverwriteConfig wrote to disk
                // rather than only to memory.
                Assert.Equal("8", new IniHandler(IniPath).GetConfig("PARAMETROS", "Grupo"));
            }
            finally
            {
                Console.SetOut(Previous);
                File.Delete(IniPath);
            }
            // The connection string is expected to be logged as "[hidden]", while the terminal
            // number is logged in clear.
            Assert.Contains("Obtained: [hidden]", Output.ToString());
            Assert.Contains("Obtained: 1234", Output.ToString());
            Assert.DoesNotContain("secret", Output.ToString());
        }

        [Fact]
        public void IniHandlerRejectsBadPathsAndBlankKeys()
        {
            // GetTempFileName creates an empty file with a .tmp extension, so it passes the
            // existence check and fails only the extension check.
            string Text = Path.GetTempFileName();
            try
            {
                Assert.Contains("The path was empty.", Assert.Throws<ArgumentException>(() => new IniHandler(" ")).Message);
                Assert.Contains("doesn't exist", Assert.Throws<ArgumentException>(() => new IniHandler("/nowhere/Config.ini")).Message);
                Assert.Contains("has to end with .ini", Assert.Throws<ArgumentException>(() => new IniHandler(Text)).Message);
                // After the rename, the same empty file is a valid .ini path and can be opened.
                File.Move(Text, Text + ".ini");
                var Ini = new IniHandler(Text + ".ini");
                // A whitespace key and a null section both have to be rejected with
                // ArgumentNullException.
                Assert.Throws<ArgumentNullException>(() => Ini.GetConfig("PARAMETROS", " "));
                Assert.Throws<ArgumentNullException>(() => Ini.GetConfig(null, "Grupo"));
            }
            finally
            {
                File.Delete(Text + ".ini");
            }
        }

        [Fact]
        public void NetHandlerGivesTheAddressTowardsTheRemoteEndpointAndTheMac()
        {
            Assert.Equal("127.0.0.1", NetHandler.GetLocalIp());
            // The MAC address is expected as twelve uppercase hex digits with no separators.
            Assert.Matches("^[0-9A-F]{12}$", NetHandler.GetMacAddress());
        }

        [Fact]
        public void StringUtilChecksBlankStrings()
        {
            // Whitespace counts as blank, so one " " argument is enough to make Any true and None
            // false.
            Assert.True(StringUtil.AnyNullOrWhiteSpace("a", " "));
            Assert.False(StringUtil.AnyNullOrWhiteSpace("a", "b"));
            Assert.True(StringUtil.NoneNullOrWhiteSpace("a", "b"));
            Assert.False(StringUtil.NoneNullOrWhiteSpace("a", null));
            // All is true only when every argument is null, empty or whitespace.
            Assert.True(StringUtil.AllNullOrWhiteSpace(null, ""));
            Assert.False(StringUtil.AllNullOrWhiteSpace("a", " "));
        }

        [Fact]
        public void OutOfToleranceFlagsMissingAndStaleDates()
        {
            // A missing date always counts as out of tolerance.
            Assert.True(((DateTime?)null).OutOfTolerance(60));
            // The tolerance is in seconds: a date 61 s old is out of a 60 s tolerance, and one 30
            // s old is within it.
            Assert.True(((DateTime?)DateTime.Now.AddSeconds(-61)).OutOfTolerance(60));
            Assert.False(((DateTime?)DateTime.Now.AddSeconds(-30)).OutOfTolerance(60));
        }
    }
}
