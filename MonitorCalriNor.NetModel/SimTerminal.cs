/*
 * Identifies a terminal by terminal id, group id and robot version. The constructor logs its
 * inputs, stores them, then throws if TerminalId or GroupId is 0; the public setters do no such
 * check.
 */
using Alpha.UtilidadesCalnonix.GeneralLIb.Util;
using System;

namespace MonitorCalriNor.NetModel
{
    public class SimTerminal
    {
        public long TerminalId { get; set; }
        public int GroupId { get;  set; }
        public string VersionRobot { get; set; }
        
        public SimTerminal(long TerminalId, int GroupId, string VersionRobot)
        {
            LogUtil.Log($"Building SimTerminal. TerminalId: {TerminalId}, GroupId: {GroupId}, VersionRobot: {VersionRobot}");
            this.TerminalId = TerminalId;
            this.GroupId = GroupId;
            this.VersionRobot = VersionRobot;
            // Runs after the assignments because it reads the properties; TerminalId is checked
            // first, so with both ids 0 the exception names TerminalId.
            ValidateIds();
        }

        private void ValidateIds()
        {
            LogUtil.Log($"Validating Ids.");

            // Only exactly 0 is rejected; negative ids pass.
            if (this.TerminalId == 0)
            {
                LogUtil.Log($"TerminalId was 0.");
                throw new ArgumentNullException(nameof(this.TerminalId));
            }
            if (this.GroupId == 0)
            {
                LogUtil.Log($"GroupId was 0.");
                throw new ArgumentNullException(nameof(this.GroupId));
            }
        }

        public override string ToString()
        {
            return $"TerminalId: {TerminalId}, GroupId: {GroupId}, Versión: {VersionRobot}";
        }
    }
}
