/*
 * Loads one robot INI file into memory at construction, after checking its path, and serves every
 * read from that copy, by default from the PARAMETROS section. Each write changes the copy and
 * rewrites the whole file, so edits made to the file by others after loading are overwritten.
 */
using IniParser;
using IniParser.Model;
using System;
using System.IO;

namespace MonitorCalriNor.NetLib
{
    public class IniHandler
    {
        private string DefaultSection = "PARAMETROS";
        private IniData ConfigData;
        private FileIniDataParser Parser;
        public string AutomatikConfigPath { get; set; }
        public IniHandler(string ConfigPath)
        {
            AutomatikConfigPath = ConfigPath;

            ValidateConfigPath();

            Parser = new FileIniDataParser();
            // The file is read only once here, so later changes to it on disk are not seen by
            // GetConfig.
            ConfigData = Parser.ReadFile(ConfigPath);
        }

        public string ConnectionString
        {
            get
            {
                return GetConfig(DefaultSection, "ConnectionString");
            }
        }

        public long? TerminalId()
        {
            long Value;

            // A missing or non-numeric value leaves Value at 0, so the result is 0 rather than
            // null.
            long.TryParse(GetConfig(DefaultSection, "Terminal_Numero"), out Value);

            return Value;
        }

        public string GetConfig(string Section, string Key)
        {
            if (StringUtil.AnyNullOrWhiteSpace(Section, Key))
            {
                throw new ArgumentNullException("You have to provide both a Section and a Key");
            }
            return ConfigData[Section][Key];
        }

        public void OverwriteConfig(string Section, string Key, string NewValue)
        {
            ConfigData[Section][Key] = NewValue;
            // Saves to the current AutomatikConfigPath, which its setter may have changed since
            // loading.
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
            if (string.IsNullOrWhiteSpace(Path))
            {
                ErrorMessage = "The path was empty.";
                return true;
            }

            if (!File.Exists(Path))
            {
                ErrorMessage = $"The file in path {Path} doesn't exist.";
                return true;
            }

            // This check is case-sensitive and comes after the existence check, so an existing
            // "CONFIG.INI" is still rejected.
            if (!Path.EndsWith(".ini"))
            {
                ErrorMessage = "The file has to end with .ini.";
                return true;
            }

            return false;
        }
    }
}
