/*
 * Xunit tests fix the NetModel types' behaviour: ID validation and ToString formats, reading the
 * robot version from its exe path, and the ping checks in SimStatus, which depend on the ping
 * type.
 */
using System;
using MonitorCalriNor.NetModel;
using Xunit;

namespace MonitorCalriNor.Tests
{
    public class NetModelTests
    {
        [Fact]
        public void SimTerminalRejectsZeroIds()
        {
            Assert.Equal("TerminalId: 12, GroupId: 3, Versión: 1.0.0.0", new SimTerminal(12, 3, "1.0.0.0").ToString());
            // A zero ID is rejected with ArgumentNullException, and ParamName names the field that
            // was zero.
            Assert.Equal("TerminalId", Assert.Throws<ArgumentNullException>(() => new SimTerminal(0, 3, null)).ParamName);
            Assert.Equal("GroupId", Assert.Throws<ArgumentNullException>(() => new SimTerminal(12, 0, null)).ParamName);
        }

        [Fact]
        public void RobotInfoTakesTheVersionFromTheExePath()
        {
            // The version is the folder that holds the exe.
            Assert.Equal("2.1.0.3", new RobotInfo("/opt/Robot/Config.ini", "/opt/Robot/2.1.0.3/Robot.exe", "Robot").Version);
            // A blank exe path gives a null version instead of throwing.
            Assert.Null(new RobotInfo("/opt/Robot/Config.ini", " ", "Robot").Version);
        }

        [Fact]
        public void SimStatusFallsBackToTheRobotVersionAndChecksItsPing()
        {
            var Robot = new RobotInfo(null, "/opt/Robot/2.1.0.3/Robot.exe", "Robot");
            var Status = new SimStatus(new SimTerminal(12, 3, "9.9.9.9"), "127.0.0.1", "AABBCCDDEEFF", Robot, "1.0.0.0", true);
            Assert.Equal("2.1.0.3", Status.VersionRobot);
            Status.VersionRobot = "3.0.0.0";
            Assert.Equal("3.0.0.0", Status.VersionRobot);
            Assert.Contains("IdGrupo: 3, IdTerminal: 12, TerminalIp: 127.0.0.1, TerminalMacAddress: AABBCCDDEEFF", Status.ToString());

            // A ping 120 s old misses a 60 s tolerance, so only the check that matches the current
            // ping type reports it.
            Status.LastPing = DateTime.Now.AddSeconds(-120);
            Assert.True(Status.ShouldBeWorkingButHasNoRecentPing(60));
            Assert.False(Status.IsIdleButOutOfTolerance(60));
            Status.IdPingType = PingType.Idle;
            Assert.False(Status.ShouldBeWorkingButHasNoRecentPing(60));
            Assert.True(Status.IsIdleButOutOfTolerance(60));
            // A 300 s tolerance covers the 120 s gap, so the idle check passes.
            Assert.False(Status.IsIdleButOutOfTolerance(300));
            Status.IdPingType = PingType.Updating;
            // While the terminal is updating, a stale ping is not reported as a missing working
            // ping.
            Assert.False(Status.ShouldBeWorkingButHasNoRecentPing(60));
        }

        [Fact]
        public void RobotEventDescribesItsProperties()
        {
            var Event = new RobotEvent { ID = 4, Description = "Sent", Source = 12, Destination = 13, ProcesoID = 2 };
            // Inserted and Served are left unset, so they print as empty text.
            Assert.Equal("ID: 4, Description: Sent, Source: 12, Destination: 13, Inserted: , Served: , ProcesoID: 2", Event.ToString());
        }
    }
}
