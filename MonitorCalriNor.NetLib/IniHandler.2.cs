using Alpha.UtilidadesCalnonix.GeneralLIb.Util;
using IniParser;
using IniParser.Model;
using System;
using System.Linq;

namespace MonitorCalriNor.NetLib
{
    public class IniHandler
    {
        /// <summary>
        /// The path that includes the Config.ini file.
        /// </summary>
        public string AutomatikConfigPath { get; set; }
        /// <summary>
        /// The section inside the .ini that contains most parameters
        /// </summary>
        private string DefaultSection = "PARAMETROS";
        private IniData ConfigData { set; get; }
        private FileIniDataParser Parser { set; get; }

        /// <summary>
        /// The constructor for the Ini handler. 
        /// Resperct the [] in the Section names and keys.
        /// </summary>
        /// <param name="ConfigPath">The path of the Config.ini file that will be read.</param>
        public IniHandler(string ConfigPath)
        {
            // Validation must run before parsing so a bad path fails with a readable message
            // rather than a parser error.
            AutomatikConfigPath = ConfigPath;
            ValidateConfigPath();
            Parser = new FileIniDataParser();
            // The file is read once. Later outside edits are not seen, and OverwriteConfig writes
            // this cached copy back over them.
            ConfigData = Parser.ReadFile(ConfigPath);
        }

        /// <summary>
        /// Get the Connection STring
        /// </summary>
        public string ConnectionString
        {
            get { return GetConfig(DefaultSection, "ConnectionString"); }
        }

        public long? TerminalId()
        {
            long Res;
            // A missing or non-numeric value leaves Res at 0, so this returns 0, never null.
            long.TryParse(GetConfig(DefaultSection, "Terminal_Numero"), out Res);
            return Res;
        }

        public int? GroupId()
        {
            int Res;
            // As with TerminalId, a failed parse returns 0, never null.
            int.TryParse(GetConfig(DefaultSection, "Grupo"), out Res);
            return Res;
        }
        /// <summary>
        /// Get a configuration from the Ini file.
        /// </summary>
        /// <param name="Section">The name of the section between [ ].</param>
        /// <param name="Key">The name of the key</param>
        /// <returns>A string of the obtained configuration.</returns>
        public string GetConfig(string Section, string Key)
        {
            if (StringUtil.AnyNullOrWhiteSpace(Section, Key))
            {
                throw new ArgumentNullException("You have to provide both a Section and a Key");
            }
            LogUtil.Log($"Getting key {Key} from section {Section} of the config.");
            string Result = ConfigData[Section][Key];
            // Values of keys containing ConnectionString or Password, in any case, are masked in
            // the log.
            bool Sensitive = Key.IndexOf("ConnectionString", StringComparison.OrdinalIgnoreCase) >= 0
                || Key.IndexOf("Password", StringComparison.OrdinalIgnoreCase) >= 0;
            LogUtil.Log($"Obtained: {(Sensitive ? "[hidden]" : Result)}");
            return Result;
        }

        /// <summary>
        /// Overwrite a value in a certain key of a certain section
        /// </summary>
        /// <param name="Section">The name of the section between [ ].</param>
        /// <param name="Key">The name of the key</param>
        /// <param name="NewValue">The new Value of the key</param>
        public void OverwriteConfig(string Section, string Key, string NewValue)
        {
            // The whole cached file is rewritten, not just this key, so every value read at
            // construction is written back.
            ConfigData[Section][Key] = NewValue;
            Parser.WriteFile(AutomatikConfigPath, ConfigData);
        }

        private void ValidateConfigPath()
        {
            string ErrorMessage;
            if (InvalidPath(AutomatikConfigPath, out ErrorMessage))
            {
                throw new ArgumentException($"The provided Config.ini path ({AutomatikConfigPath}) was invalid. ErrorMessage: {ErrorMessage}");
            }
        }
        private bool InvalidPath(string Path, out string ErrorMessage)
        {
            ErrorMessage = null;
            // Checks run in order: empty, existence, extension. The extension test is
            // case-sensitive, so "Config.INI" is rejected.
            if (string.IsNullOrWhiteSpace(Path))
            {
                ErrorMessage = "The path was empty.";
                return true;
            }
            if (!System.IO.File.Exists(Path))
            {
                ErrorMessage = $"The file in path {Path} doesn't exist.";
                return true;
            }
            if (!Path.EndsWith(".ini"))
            {
                ErrorMessage = "The file has to end with .ini.";
                return true;
            }
            return false;
        }
    }
}
