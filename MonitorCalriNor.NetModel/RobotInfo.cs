/*
 * Holds a robot's config path, executable path and process name, and works out its version from
 * the executable path each time Version is read.
 */
using Alpha.UtilidadesCalnonix.GeneralLIb.Util;
using System;

namespace MonitorCalriNor.NetModel
{
    public class RobotInfo
    {
        public string ExePath { get; set; }
        public string ConfigPath { get; set; }
        /// <summary>
        /// Null when the path is blank; otherwise the path goes to VersionUtil.ExtractVersion with
        /// a pattern for four dot-separated numbers, such as 1.2.3.4.
        /// </summary>
        public string Version => 
            string.IsNullOrWhiteSpace(ExePath)
            ? null
            : VersionUtil.ExtractVersion(ExePath, @"[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+");
        public string ProcessName { get; set; }

        public RobotInfo(string ConfigPath, string ExePath, string ProcessName)
        {
            this.ExePath = ExePath;
            this.ConfigPath = ConfigPath;
            this.ProcessName = ProcessName;
        }
    }
}
