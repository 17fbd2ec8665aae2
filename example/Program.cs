/*
 * Sets the libraries going once, as the monitor does on a terminal: settings, Config.ini, terminal,
 * robot, its status kept in the database, and every status listed.
 */
using System;
using System.Linq;
using MonitorCalriNor.NetDA;
using MonitorCalriNor.NetLib;
using MonitorCalriNor.NetModel;

namespace MonitorCalriNor.Example
{
    public class Program
    {
        public static void Main()
        {
            // IniHandler throws ArgumentException when the configured path is empty, does not
            // exist or does not end in ".ini", so a bad setting stops Main here, before the
            // database is touched.
            var Ini = new IniHandler(Config.RobotConfigPath());
            // TerminalId and GroupId return 0 rather than null when the value is missing or not
            // numeric, so .Value does not throw; the terminal simply becomes 0.
            var Terminal = new SimTerminal(Ini.TerminalId().Value, Ini.GroupId().Value, null);
            var Robot = new RobotInfo(Config.RobotConfigPath(), Config.RobotExePath(), Config.RobotProcessName());
            var DA = new CalriNorDA(Ini.ConnectionString);
            if (!DA.IsAvailable())
            {
                Console.WriteLine("The database is not available.");
                return;
            }

            var Status = new SimStatus(Terminal, NetHandler.GetLocalIp(), NetHandler.GetMacAddress(), Robot, typeof(Program).Assembly.GetName().Version.ToString());
            // The row is created only when none exists yet for this terminal, so only a first run
            // inserts and later runs just refresh the ping.
            if (!DA.GetSimStatus(Terminal).Any())
            {
                DA.CreateSimStatus(Status);
            }
            DA.UpdateMonitorPing(Status);

            foreach (SimStatus Row in DA.GetEverySimStatus())
            {
                Console.WriteLine($"{Row}, VersionRobot: {Row.VersionRobot}");
            }
            Console.WriteLine($"Idle timeout: {DA.GetIdleTimeout()} seconds");
        }
    }
}
