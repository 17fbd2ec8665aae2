/*
 * Reads robot and updater settings from the application's appSettings through static members.
 * RobotProcessName falls back on RobotExePath when its own setting is blank.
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
            // Uses the PROGRAMFILES(X86) variable when set, otherwise the ProgramFiles special
            // folder.
            get { return Environment.GetEnvironmentVariable("PROGRAMFILES(X86)") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); }
        }
        public static string RobotExePath()
        {
            return ConfigurationManager.AppSettings["PathAutomatikExe"];
        }
        public static string RobotProcessName()
        {
            var processName = ConfigurationManager.AppSettings["AutomatikProcessName"];
            // Example: a blank setting with exe path "C:\Bot\Run.exe" gives "Run", and a setting
            // of "Run.exe" also gives "Run".
            return String.IsNullOrWhiteSpace(processName) ? Path.GetFileNameWithoutExtension(RobotExePath()) : processName.Replace(".exe","");
        }
        public static string UpdaterPath()
        {
            // CodeBase is a URI, so it becomes a local path before its directory is taken.
            string CurDir = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            return Path.Combine(CurDir, "Versioning.NetConsoleApp.exe");
        }
    }
}
