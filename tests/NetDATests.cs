using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Dapper;
using MonitorCalriNor.NetDA;
using MonitorCalriNor.NetLib;
using MonitorCalriNor.NetModel;
using SqlServer;
using Xunit;

namespace MonitorCalriNor.Tests
{
    public class SqlServerFixture : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which is read back through Server.Port. The
        /// robot script is listed first, so its database is also the one used for a login naming an
        /// unknown database, and the other database is attached under its own name.
        /// </summary>
        public SqlServerStandIn Server = new SqlServerStandIn(0, Path.Combine(AppContext.BaseDirectory, "sql", "AutomatizadorMaria_Robot.sql"), Path.Combine(AppContext.BaseDirectory, "sql", "AutomatizadorMaria.sql"));

        public string ConnectionString => $"Data Source=127.0.0.1,{Server.Port};Initial Catalog=AutomatizadorMaria_Robot;User ID=monitor;Password=monitor";

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    public class NetDATests : IClassFixture<SqlServerFixture>
    {
        private readonly SqlServerFixture Fixture;
        private readonly CalriNorDA DA;

        public NetDATests(SqlServerFixture Fixture)
        {
            this.Fixture = Fixture;
            DA = new CalriNorDA(Fixture.ConnectionString);
        }

        private SimStatus Create(long TerminalId)
        {
            var Status = new SimStatus(new SimTerminal(TerminalId, 3, null), "127.0.0.1", "AABBCCDDEEFF", new RobotInfo(null, "/opt/Robot/2.1.0.3/Robot.exe", "Robot"), "1.0.0.0", true);
            DA.CreateSimStatus(Status);
            return Status;
        }

        private SimStatus Row(long TerminalId)
        {
            return DA.GetSimStatus(new SimTerminal(TerminalId, 3, null)).Single();
        }

        private void Sql(string Statement, object Parameters = null)
        {
            using (var Db = new SqlConnection(Fixture.ConnectionString))
                Db.Execute(Statement, Parameters);
        }

        [Fact]
        public void SqlOledbStringIsRewrittenAndReachesTheServer()
        {
            var Oledb = new CalriNorDA($"Provider=SQLOLEDB.1;Server=127.0.0.1,{Fixture.Server.Port};Database=AutomatizadorMaria_Robot;User Id=monitor;Password=secret");
            // The OLEDB-style string is expected to come back as a SqlClient string: Provider is
            // dropped, Server becomes Data Source, Database becomes Initial Catalog, and Persist
            // Security Info=True is added.
            Assert.Equal($"Password=secret;Persist Security Info=True;User ID=monitor; Data Source=127.0.0.1,{Fixture.Server.Port};Initial Catalog=AutomatizadorMaria_Robot;", Oledb.ConnectionString);
            Assert.True(Oledb.IsAvailable());
            Assert.Equal(Fixture.ConnectionString, DA.ConnectionString);
        }

        [Fact]
        public void IsAvailableIsFalseWhenNothingListensOrTheStringIsBad()
        {
            Assert.True(DA.IsAvailable());
            // Nothing listens on port 1, and Connect Timeout=1 keeps this failing check to about a
            // second. "Nonsense" is not a valid connection string, and IsAvailable is expected to
            // return false for it rather than throw.
            Assert.False(new CalriNorDA("Data Source=127.0.0.1,1;Initial Catalog=AutomatizadorMaria_Robot;User ID=monitor;Password=monitor;Connect Timeout=1").IsAvailable());
            Assert.False(new CalriNorDA("Nonsense").IsAvailable());
        }

        [Fact]
        public void PingTypeTimeoutsComeFromPingTypes()
        {
            Assert.Equal(300, DA.GetPingTypeTimeout(PingType.Working));
            Assert.Equal(900, DA.GetIdleTimeout());
            Assert.Equal(0, DA.GetPingTypeTimeout(PingType.None));
        }

        [Fact]
        public void CreateSimStatusStoresTheTerminalsRow()
        {
            Create(101);
            SimStatus Stored = Row(101);
            Assert.Equal((101L, 3, "127.0.0.1", "AABBCCDDEEFF", "2.1.0.3", "1.0.0.0", true), (Stored.IdTerminal, Stored.IdGrupo, Stored.TerminalIp, Stored.TerminalMacAddress, Stored.VersionRobot, Stored.MonitorVersion, Stored.IsDevelopment));
            // A newly created row has no LastPing.
            Assert.Null(Stored.LastPing);
        }

        [Fact]
        public void UpdateMonitorPingStampsTheRowAndClearsTheError()
        {
            SimStatus Status = Create(102);
            DA.LogMonitorError(new SimTerminal(102, 3, null), "Robot down");
            Status.TerminalIp = "10.0.0.2";
            // The ping is expected to overwrite the MAC address with null and to clear the error
            // message logged just above.
            Status.TerminalMacAddress = null;
            Status.VersionRobot = "2.2.0.0";
            Status.EnvironmentId = PluginsEnvironment.Development;
            Status.IsDevelopment = false;
            DA.UpdateMonitorPing(Status);
            SimStatus Stored = Row(102);
            Assert.Equal(("10.0.0.2", null, "2.2.0.0", PluginsEnvironment.Development, false, null), (Stored.TerminalIp, Stored.TerminalMacAddress, Stored.VersionRobot, Stored.EnvironmentId, Stored.IsDevelopment, Stored.MonitorErrorMessage));
            Assert.InRange((Stored.MonitorPing.Value - Status.MonitorPing.Value).TotalMilliseconds, -5, 5);
        }

        [Fact]
        public void LogMonitorErrorStoresTheMessage()
        {
            Create(103);
            var Terminal = new SimTerminal(103, 3, null);
            DA.LogMonitorError(Terminal, "Robot down");
            Assert.Equal("Robot down", Row(103).MonitorErrorMessage);
            try
            {
                throw new InvalidOperationException("Config missing");
            }
            catch (Exception Ex)
            {
                DA.LogMonitorError(Terminal, Ex);
            }
            // The stored text is expected to be the exception message followed by its stack trace,
            // which begins at this test method.
            Assert.StartsWith("Config missing    at MonitorCalriNor.Tests.NetDATests.LogMonitorErrorStoresTheMessage", Row(103).MonitorErrorMessage);
        }

        [Fact]
        public void GetEverySimStatusListsEveryTerminal()
        {
            Create(104);
            Create(105);
            // Contains is used rather than an exact count because the other tests add rows to the
            // same shared table.
            Assert.Contains(DA.GetEverySimStatus(), Status => Status.IdTerminal == 104);
            Assert.Contains(DA.GetEverySimStatus(), Status => Status.IdTerminal == 105);
        }

        [Fact]
        public void FlagSimStatusAndUpdateRestartStampSetThePingType()
        {
            Create(106);
            DA.FlagSimStatus(new SimTerminal(106, 3, null), PingType.Working);
            Assert.Equal(PingType.Working, Row(106).IdPingType);
            DA.FlagSimStatus(106, PingType.Error);
            Assert.Equal(PingType.Error, Row(106).IdPingType);
            DA.UpdateRestartStamp(new SimTerminal(106, 3, null));
            Assert.Equal(PingType.Idle, Row(106).IdPingType);
            // OutOfTolerance(60) being false is taken as the restart stamp being recent.
            Assert.False(Row(106).RestartedAt.OutOfTolerance(60));
        }

        [Fact]
        public void GetTerminalLastStampGivesLastPingOrNull()
        {
            Create(107);
            // A whole-second stamp is unaffected by the 1/300-second datetime rounding, so the
            // round trip compares exactly.
            var Stamp = new DateTime(2026, 12, 1, 10, 30, 15);
            Sql("UPDATE SimStatus SET LastPing = @Stamp WHERE IdTerminal = 107", new { Stamp });
            Assert.Equal(Stamp, DA.GetTerminalLastStamp(new SimTerminal(107, 3, null)));
            // Terminal 999 has no row, so null is expected.
            Assert.Null(DA.GetTerminalLastStamp(new SimTerminal(999, 3, null)));
        }

        [Fact]
        public void TerminalEnvironmentIsReadAndUpdated()
        {
            Create(108);
            // A new row reads as PluginsEnvironment.None until it is updated; both the id overload
            // and the terminal overload are then checked.
            Assert.Equal(PluginsEnvironment.None, DA.GetTerminalEnvironment(108));
            DA.UpdateTerminalEnvironment(108, PluginsEnvironment.ProductionV2);
            Assert.Equal(PluginsEnvironment.ProductionV2, DA.GetTerminalEnvironment(108));
            Assert.Equal(PluginsEnvironment.ProductionV2, DA.GetTerminalEnvironment(new SimTerminal(108, 3, null)));
        }

        [Fact]
        public void GetRobotSentEventsGivesTheTerminalsEvents()
        {
            // Only events with 301 as their source are expected. The row "other" has 301 only as
            // its destination and is left out.
            Sql("INSERT INTO Events (Description, Source, Destination, ProcesoID) VALUES ('one', 301, 1, 0), ('two', 301, 2, 0), ('other', 302, 301, 0)");
            Assert.Equal(new[] { "one", "two" }, DA.GetRobotSentEvents(301).Select(Event => Event.Description).OrderBy(Description => Description));
        }

        [Fact]
        public void GetEventsForFileGivesTheFilesRecentEventsNewestFirst()
        {
            DateTime Now = DateTime.Now;
            // The tables start empty here, so files get ids 1 (A.txt, now), 2 (B.txt) and 3
            // (A.txt, two days old), and processes 1 to 3 point at them in that order. Of the
            // events, "not the terminal" never involves 201, "other file" belongs to B.txt, and
            // "too old" belongs to the A.txt created before the one-day cutoff.
            Sql("INSERT INTO AutomatizadorMaria..ArchivoDespacho (Nombre, FechaCreado) VALUES ('A.txt', @Now), ('B.txt', @Now), ('A.txt', @Old)", new { Now, Old = Now.AddDays(-2) });
            Sql("INSERT INTO AutomatizadorMaria..ProcesoArchivoDespacho (ArchivoDespachoID) VALUES (1), (2), (3)");
            Sql(@"INSERT INTO Events (Description, Source, Destination, ProcesoID) VALUES ('sent', 201, 9, 1), ('received', 9, 201, 1),
                ('not the terminal', 9, 9, 1), ('other file', 201, 9, 2), ('too old', 201, 9, 3)");
            var Events = DA.GetEventsForFile("A.txt", 201, Now.AddDays(-1));
            Assert.Equal(new[] { "received", "sent" }, Events.Select(Event => Event.Description));
            // The first event returned is "received", sent from 9 to 201 under process 1.
            Assert.Equal((9L, 201L, 1), (Events.First().Source, Events.First().Destination, Events.First().ProcesoID));
        }
    }
}
