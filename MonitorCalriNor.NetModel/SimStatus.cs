/*
 * Carries one terminal's monitoring status: ids copied from a SimTerminal, network addresses, ping
 * state and times, and versions. The robot version is an explicitly set value if present, else the
 * attached RobotInfo's version. Two checks combine the ping state with the LastPing tolerance test
 * to flag terminals that have gone quiet.
 */
using System;
using MonitorCalriNor.NetLib;

namespace MonitorCalriNor.NetModel
{
    public class SimStatus
    {
        /// <summary>
        /// Set to the creation time for every instance, the parameterless constructor included.
        /// </summary>
        public DateTime? MonitorPing { get; set; } = DateTime.Now;

        private string versionRobot = null;
        private RobotInfo Robot = null;

        public int Id { get; set; }
        public long IdTerminal { get; set; }
        public int IdGrupo { get; set; }
        public DateTime? LastPing { get; set; }
        public PingType IdPingType { get; set; }
        public DateTime? RestartedAt { get; set; }
        public string TerminalIp { get; set; }
        public string TerminalMacAddress { get; set; }
        public string VersionRobot {
            get
            {
                // An explicit value wins; with neither that nor a robot, or a robot with a blank
                // path, the result is null.
                return versionRobot ?? Robot?.Version;
            }
            set
            {
                versionRobot = value;
            }
        }
        public string MonitorErrorMessage { get; set; }
        /// <summary>
        /// Get-only, so only a constructor can set it; the parameterless one leaves it null.
        /// </summary>
        public string MonitorVersion { get; }
        public bool IsDevelopment { get; set; }
        public PluginsEnvironment EnvironmentId { get; set; }

        public SimStatus(SimTerminal Terminal , string Ip = null,  string Mac = null,
            RobotInfo Robot = null, string MonitorVersion = null,
            bool IsDevelopment = false)
        {
            // Terminal must not be null; its ids are copied as values, so later changes to that
            // SimTerminal do not show here.
            this.IdGrupo = Terminal.GroupId;
            this.IdTerminal = Terminal.TerminalId;
            this.TerminalIp = Ip;
            this.TerminalMacAddress = Mac;
            this.Robot = Robot;
            this.MonitorVersion = MonitorVersion;
            this.IsDevelopment = IsDevelopment;
        }

        public SimStatus()
        {
        }

        /// <summary>
        /// None counts like Working, so a status never given a ping type is also flagged once
        /// LastPing is out of tolerance.
        /// </summary>
        public Boolean ShouldBeWorkingButHasNoRecentPing(long WhatRecentMeansInSeconds) =>
            ( IdPingType == PingType.Working || IdPingType == PingType.None) &&
            LastPing.OutOfTolerance(WhatRecentMeansInSeconds);

        /// <summary>
        /// Only Idle statuses qualify; Working ones are covered by the check above.
        /// </summary>
        public Boolean IsIdleButOutOfTolerance(long WhatRecentMeansInSeconds) =>
            IdPingType == PingType.Idle && LastPing.OutOfTolerance(WhatRecentMeansInSeconds);


        public override String ToString()
        {
            String result = $"Id status: {Id}, IdGrupo: {IdGrupo}, IdTerminal: {IdTerminal}, ";
            result = result + $"TerminalIp: {TerminalIp}, TerminalMacAddress: {TerminalMacAddress}, LastPingType: {IdPingType}, ";
            result = result + $"LastPing: {LastPing}, RestartedAt: {RestartedAt}, MonitorPing: {MonitorPing}, MonitorErrorMessage: {MonitorErrorMessage}";
            return result;
        }
    }
}
