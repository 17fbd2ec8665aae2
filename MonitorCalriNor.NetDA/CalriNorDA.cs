/*
 * Reads and writes a terminal monitor's records in SQL Server through Dapper: one SimStatus row
 * per terminal, keyed by IdTerminal, plus ping-type timeouts and robot events. The constructor
 * stores the connection string and, if it is in SQLOLEDB form, rewrites it into SqlClient form.
 * After that, every public method opens its own short-lived connection from the shared
 * ConnectionString, runs one statement and disposes the connection. Two private helpers turn a
 * SimTerminal or SimStatus into named parameters for those statements. Because the updates filter
 * on IdTerminal, they change nothing until CreateSimStatus has inserted the terminal's row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using Dapper;
using MonitorCalriNor.NetModel;
using Alpha.Utilidades.General.Entidades.WebService.Enums;
using Alpha.UtilidadesCalnonix.GeneralLIb.Util;

namespace MonitorCalriNor.NetDA
{
    public class CalriNorDA
    {
        /// <summary>
        /// The constructor and BuildNetConnectionString are the only writers; every query method
        /// reads this value when it opens a connection.
        /// </summary>
        public string ConnectionString { get; private set; }

        public CalriNorDA(string ConnectionString)
        {
            LogUtil.Log("Getting ConnectionString from robot config.", TipoLogEnum.Info);
            this.ConnectionString = ConnectionString;
            // The rewrite has to happen in the constructor, because SqlConnection cannot use an
            // OLE DB string that still contains a Provider keyword.
            this.BuildNetConnectionString();
        }

        private void BuildNetConnectionString()
        {
            // A null result means the string has no Provider key or could not be parsed. In that
            // case the string is kept exactly as it was passed in.
            var providerValue = GetConnStringValue("Provider");

            if (providerValue == null)
                return;

            // Only these two provider values are converted, compared without regard to case, so
            // "SQLOLEDB.1" also matches. Any other provider leaves the string unchanged.
            if (providerValue.ToLowerInvariant() == "sqloledb" || providerValue.ToLowerInvariant() == "sqloledb.1")
            {
                // Every lookup parses the string as it was before this assignment, because the
                // whole expression is evaluated first. For example,
                // "Provider=SQLOLEDB;Server=S;Database=D;User Id=U;Password=P" becomes
                // "Password=P;Persist Security Info=True;User ID=U; Data Source=S;Initial
                // Catalog=D;". A missing key yields null, which concatenates as empty text.
                this.ConnectionString = "Password=" + GetConnStringValue("Password") + ";Persist Security Info=True;User ID=" + GetConnStringValue("User Id") + "; Data Source=" + GetConnStringValue("Server") + ";Initial Catalog=" + GetConnStringValue("Database") + ";";
            }
        }

        private string GetConnStringValue(string Key)
        {
            try
            {
                // The string is parsed again on each call, so the value comes from whatever
                // ConnectionString holds at that moment.
                var builder = new DbConnectionStringBuilder { ConnectionString = this.ConnectionString };

                // The DbConnectionStringBuilder indexer throws when a key is absent, so a missing
                // key ends in the catch block below. A value that is not a string becomes null
                // through the `as` casts.
                return builder[Key] as string ?? builder[Key.ToLowerInvariant()] as string;
            }
            catch
            {
                LogUtil.Log("Couldn't find value " + Key + " on the original connection string.", TipoLogEnum.Info);
                // The catch also covers a malformed connection string, so callers cannot tell a
                // parse failure from an absent key.
                return null;
            }
        }

        /// <summary>
        /// Tests the connection by opening and closing one. Any exception, including a bad
        /// connection string, an unreachable server or failed login, returns false instead of
        /// propagating.
        /// </summary>
        public bool IsAvailable()
        {
            try
            {
                using (var conn = new SqlConnection(this.ConnectionString))
                {
                    conn.Open();
                    conn.Close();
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public int GetIdleTimeout()
        {
            // Idle timeout is the standard timeout stored for the Idle ping type, in seconds.
            return GetPingTypeTimeout(PingType.Idle);
        }

        #region Monitor ops

        /// <summary>
        /// Stores the message, a space and the stack trace in one column. An exception that was
        /// never thrown has no stack trace, so only the message and a trailing space are written.
        /// </summary>
        public void LogMonitorError(SimTerminal Terminal, Exception ex)
        {
            LogUtil.Log(MethodBase.GetCurrentMethod().Name, TipoLogEnum.Info);
            using (IDbConnection db = new SqlConnection(ConnectionString))
            {
                var parameters = TerminalParameters(Terminal);
                parameters.Add("ex", ex.Message + " " + ex.StackTrace);
                // Only @IdTerminal is used by this statement; TerminalParameters also supplies
                // IdGrupo, which the statement does not reference.
                db.Execute("UPDATE SimStatus SET MonitorErrorMessage = @ex WHERE IdTerminal = @IdTerminal", parameters);
            }
        }

        /// <summary>
        /// Same update as the overload above, but the caller supplies the text directly.
        /// </summary>
        public void LogMonitorError(SimTerminal Terminal, string ExceptionMessage)
        {
            LogUtil.Log(MethodBase.GetCurrentMethod().Name, TipoLogEnum.Info);
            using (IDbConnection db = new SqlConnection(ConnectionString))
            {
                var parameters = TerminalParameters(Terminal);
                parameters.Add("ex", ExceptionMessage);
                db.Execute("UPDATE SimStatus SET MonitorErrorMessage = @ex WHERE IdTerminal = @IdTerminal", parameters);
            }
        }

        /// <summary>
        /// Can return any number of rows, depending on how many SimStatus rows share the terminal's
        /// id; an empty sequence means the terminal has never been created.
        /// </summary>
        public IEnumerable<SimStatus> GetSimStatus(SimTerminal Terminal)
        {
            LogUtil.Log(MethodBase.GetCurrentMethod().Name, TipoLogEnum.Info);
            using (IDbConnection db = new SqlConnection(ConnectionString))
            {
                var parameters = TerminalParameters(Terminal);

                return db.Query<SimStatus>("SELECT * FROM SimStatus WHERE IdTerminal = @IdTerminal", parameters);
            }
        }

        public IEnumerable<SimStatus> GetEverySimStatus()
        {
            LogUtil.Log(MethodBase.GetCurrentMethod().Name, TipoLogEnum.Info);
            using (IDbConnection db = new SqlConnection(ConnectionString))
            {
                return db.Query<SimStatus>("SELECT * FROM SimStatus");
            }
        }

        /// <summary>
        /// FirstOrDefault returns 0 when the PingTypes table has no row for this id, so callers see
        /// a zero timeout rather than an error.
        /// </summary>
        public int GetPingTypeTimeout(PingType PingTypeId)
        {
            LogUtil.Log(MethodBase.GetCurrentMethod().Name, TipoLogEnum.Info);
            using (IDbConnection db = new SqlConnection(ConnectionString))
            {
                // The enum is passed to Dapper as-is, and Dapper sends its underlying integer
                // value, which is matched against ID.
                return db.Query<int>("SELECT StandardTimeoutSeconds FROM PingTypes WHERE ID = @PingId", new { PingId = PingTypeId }).FirstOrDefault();
            }
        }

        public void UpdateRestartStamp(SimTerminal Terminal)
        {
            LogUtil.Log(MethodBase.GetCurrentMethod().Name, TipoLogEnum.Info);
            using (IDbConnection db = new SqlConnection(ConnectionString))
            {
                var parameters = TerminalParameters(Terminal);
                // DateTime.Now is local server time, not UTC.
                parameters.Add("RestartStamp", DateTime.Now);
                parameters.Add("IdPingType", (int)PingType.Idle);

                // A restart also resets the ping type to Idle, so the idle timeout
                // applies from RestartedAt onward. Zero rows are updated when the terminal has no
                // SimStatus row, and nothing reports it.
                db.Execute("UPDATE SimStatus SET IdPingType = @IdPingType, RestartedAt = @RestartStamp WHERE IdTerminal = @IdTerminal", parameters);
            }
        }

        /// <summary>
        /// Sets only the ping type and leaves the RestartedAt and ping stamps untouched.
        /// </summary>
        public void FlagSimStatus(SimTerminal Terminal, PingType Flag)
        {
            LogUtil.Log(MethodBase.GetCurrentMethod().Name, TipoLogEnum.Info);
            using (IDbConnection db = new SqlConnection(ConnectionString))
            {
                var parameters = TerminalParameters(Terminal);
                parameters.Add("PingType", (int)Flag);

                db.Execute("UPDATE SimStatus SET IdPingType = @PingType WHERE IdTerminal = @IdTerminal", parameters);
            }
        }

        /// <summary>
        /// Same update as the SimTerminal overload, for callers that hold only the numeric id; no
        /// IdGrupo is added here.
        /// </summary>
        public void FlagSimStatus(long IdTerminal, PingType Flag)
        {
            LogUtil.Log(MethodBase.GetCurrentMethod().Name, TipoLogEnum.Info);
            using (IDbConnection db = new SqlConnection(ConnectionString))
            {
                var parameters = new DynamicParameters();
                parameters.Add("IdTerminal", IdTerminal);
                parameters.Add("PingType", (int)Flag);

                db.Execute("UPDATE SimStatus SET IdPingType = @PingType WHERE IdTerminal = @IdTerminal", parameters);
            }
        }

        /// <summary>
        /// Inserts a new row and does not check whether the terminal already has one. The ping
        /// stamps, restart stamp and error message are not in the column list.
        /// </summary>
        public void CreateSimStatus(SimStatus Status)
        {
            LogUtil.Log(MethodBase.GetCurrentMethod().Name, TipoLogEnum.Info);
            using (IDbConnection db = new SqlConnection(ConnectionString))
            {
                var parameters = StatusParameters(Status);

                // The @Ip and @Mac names come from StatusParameters and map onto the TerminalIp
                // and TerminalMacAddress columns.
                db.Execute("INSERT INTO SimStatus (TerminalIp, TerminalMacAddress, VersionRobot, IdTerminal, IdGrupo, IsDevelopment, EnvironmentId, MonitorVersion) VALUES (@Ip, @Mac, @VersionRobot, @IdTerminal, @IdGrupo, @IsDevelopment, @EnvironmentId, @MonitorVersion)", parameters);
            }
        }

        /// <summary>
        /// Each ping refreshes the terminal's identity fields and writes NULL to
        /// MonitorErrorMessage. An error logged by LogMonitorError therefore stays visible only
        /// until the next successful ping.
        /// </summary>
        public void UpdateMonitorPing(SimStatus Status)
        {
            LogUtil.Log(MethodBase.GetCurrentMethod().Name, TipoLogEnum.Info);
            using (IDbConnection db = new SqlConnection(ConnectionString))
            {
                var parameters = StatusParameters(Status);
                // The stamp comes from the caller's SimStatus, not from the clock here.
                parameters.Add("Stamp", Status.MonitorPing);

                db.Execute("UPDATE SimStatus SET IsDevelopment = @IsDevelopment, EnvironmentId = @EnvironmentId, MonitorVersion = @MonitorVersion, MonitorPing = @Stamp, TerminalIp = @Ip, TerminalMacAddress = @Mac, VersionRobot = @VersionRobot, MonitorErrorMessage = NULL WHERE IdTerminal = @IdTerminal", parameters);
            }
        }

        #endregion

        #region Terminal ops

        public DateTime? GetTerminalLastStamp(SimTerminal Terminal)
        {
            LogUtil.Log(MethodBase.GetCurrentMethod().Name, TipoLogEnum.Info);
            using (IDbConnection db = new SqlConnection(ConnectionString))
            {
                var parameters = TerminalParameters(Terminal);

                // Returns null in two cases: the terminal has no row, or its LastPing column is
                // NULL.
                return db.Query<DateTime?>("SELECT LastPing FROM SimStatus WHERE IdTerminal = @IdTerminal", parameters).FirstOrDefault();
            }
        }

        public PluginsEnvironment? GetTerminalEnvironment(long IdTerminal)
        {
            LogUtil.Log(MethodBase.GetCurrentMethod().Name, TipoLogEnum.Info);
            using (IDbConnection db = new SqlConnection(ConnectionString))
            {
                // Null means the terminal has no SimStatus row; otherwise the stored integer is
                // mapped to the enum.
                return db.Query<PluginsEnvironment?>("SELECT EnvironmentId FROM SimStatus WHERE IdTerminal = @IdTerminal", new { IdTerminal = IdTerminal }).FirstOrDefault();
            }
        }

        /// <summary>
        /// Same lookup as the overload above, keyed by the terminal's TerminalId.
        /// </summary>
        public PluginsEnvironment? GetTerminalEnvironment(SimTerminal Terminal)
        {
            LogUtil.Log(MethodBase.GetCurrentMethod().Name, TipoLogEnum.Info);
            LogUtil.Log(MethodBase.GetCurrentMethod().Name, TipoLogEnum.Info);
            using (IDbConnection db = new SqlConnection(ConnectionString))
            {
                return db.Query<PluginsEnvironment?>("SELECT EnvironmentId FROM SimStatus WHERE IdTerminal = @IdTerminal", new { IdTerminal = Terminal.TerminalId }).FirstOrDefault();
            }
        }

        public void UpdateTerminalEnvironment(long IdTerminal, PluginsEnvironment UpdatedEnvironment)
        {
            LogUtil.Log(MethodBase.GetCurrentMethod().Name, TipoLogEnum.Info);
            using (IDbConnection db = new SqlConnection(ConnectionString))
            {
                // The enum parameter is sent as its underlying integer, the same form
                // StatusParameters uses for EnvironmentId.
                db.Execute("UPDATE SimStatus SET EnvironmentId = @UpdatedEnvironment WHERE IdTerminal = @IdTerminal",
                    new { UpdatedEnvironment = UpdatedEnvironment, IdTerminal = IdTerminal });
            }
        }

        /// <summary>
        /// Matches only events whose Source is the terminal; events addressed to it are not
        /// included.
        /// </summary>
        public IEnumerable<RobotEvent> GetRobotSentEvents(long IdTerminal)
        {
            LogUtil.Log(MethodBase.GetCurrentMethod().Name, TipoLogEnum.Info);
            using (IDbConnection db = new SqlConnection(ConnectionString))
            {
                return db.Query<RobotEvent>("SELECT * FROM Events WHERE Source = @IdTerminal", new { IdTerminal = IdTerminal });
            }
        }

        /// <summary>
        /// Joins across databases to find events tied to a dispatch file by name. It keeps those
        /// created after StartingPoint where the terminal is either the source or the destination,
        /// and returns the newest event ID first.
        /// </summary>
        public IEnumerable<RobotEvent> GetEventsForFile(string FileName, long IdTerminal, DateTime StartingPoint)
        {
            LogUtil.Log(MethodBase.GetCurrentMethod().Name, TipoLogEnum.Info);
            using (IDbConnection db = new SqlConnection(ConnectionString))
            {
                return db.Query<RobotEvent>(@"SELECT e.* FROM AutomatizadorMaria_Robot..Events e
                                                INNER JOIN AutomatizadorMaria..ProcesoArchivoDespacho pad ON pad.ID = e.ProcesoId
                                                INNER JOIN AutomatizadorMaria..ArchivoDespacho ad ON pad.ArchivoDespachoID = ad.ID
                                                WHERE ad.Nombre = @FileName
                                                AND FechaCreado > @StartingPoint
                                                AND (Source = @IdTerminal OR Destination = @IdTerminal)
                                                ORDER BY e.ID DESC", new { FileName = FileName, IdTerminal = IdTerminal, StartingPoint = StartingPoint });
            }
        }

        #endregion

        #region ADO parameterization

        private DynamicParameters TerminalParameters(SimTerminal Terminal)
        {
            LogUtil.Log(MethodBase.GetCurrentMethod().Name, TipoLogEnum.Info);
            var parameters = new DynamicParameters();
            parameters.Add("IdTerminal", Terminal.TerminalId);
            parameters.Add("IdGrupo", Terminal.GroupId);

            return parameters;
        }

        /// <summary>
        /// The keys Ip and Mac differ from the column names, so the INSERT and UPDATE statements
        /// must keep using these names.
        /// </summary>
        private DynamicParameters StatusParameters(SimStatus Status)
        {
            LogUtil.Log(MethodBase.GetCurrentMethod().Name, TipoLogEnum.Info);
            var parameters = new DynamicParameters();
            parameters.Add("IdTerminal", Status.IdTerminal);
            parameters.Add("IdGrupo", Status.IdGrupo);
            parameters.Add("Ip", Status.TerminalIp);
            parameters.Add("Mac", Status.TerminalMacAddress);
            parameters.Add("VersionRobot", Status.VersionRobot);
            parameters.Add("MonitorVersion", Status.MonitorVersion);
            parameters.Add("IsDevelopment", Status.IsDevelopment);
            // Sent as an int so the EnvironmentId column receives the enum's numeric value.
            parameters.Add("EnvironmentId", (int)Status.EnvironmentId);

            return parameters;
        }

        #endregion
    }
}
