/*
 * Supplies the robot's INI path, executable path and process name from appSettings, plus the
 * updater's path beside this assembly; the process name falls back to the executable's file name.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace MonitorCalriNor.NetLib
{
    public class Config
    {
        public static string RobotConfigPath()
        {
            return ConfigurationManager.AppSettings["PathConfigAutomatik"];
        }

        public static string ProgramFilesFolder
        {
            get
            {
                // The variable is set only on 64-bit Windows, where it names the 32-bit Program
                // Files folder.
                return Environment.GetEnvironmentVariable("PROGRAMFILES(X86)") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }
        }

        public static string RobotExePath()
        {
            return ConfigurationManager.AppSettings["PathAutomatikExe"];
        }

        public static string RobotProcessName()
        {
            string ProcessName = ConfigurationManager.AppSettings["AutomatikProcessName"];
            if (!string.IsNullOrWhiteSpace(ProcessName))
            {
                // Removes every ".exe", case-sensitively, so "Robot.exe" becomes "Robot".
                return ProcessName.Replace(".exe", "");
            }
            return Path.GetFileNameWithoutExtension(RobotExePath());
        }

        public static string UpdaterPath()
        {
            // CodeBase is a URI, so its local path gives the assembly's plain file path.
            return Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath), "Versioning.NetConsoleApp.exe");
        }
    }
}
