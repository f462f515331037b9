/*
 * Loads Skyper.config from the app data folder into static fields in three stages: open the file,
 * check that every key named in SkyperConfigFields exists, then copy the strings and parse the
 * numbers and flags. Load returns false at the first stage that fails, or after parsing if any
 * value was bad. SkyperConfigParser reads Conf, so it works only after the file has been opened.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.IO;

namespace BraleTro
{
    public static class SkyperConfig
    {
        public static string OrgID;
        public static int DelayBetweenApiCallsMs;
        public static bool ReportParticipantsChanges;
        public static string CryptedFTPInfo;
        public static string CryptedInfo ;
        public static string EventSinkUrl ;
        public static string EventTemplate;
        public static int PushToCloudTimeoutMs;
        public static string HttpPrefix;
        public static int TimeBetweenDisconnectedCallsWiththeSamePbxMs;
        public static bool ReportLogsToServer;
        public static bool HideSkypeUI;
        public static string OnpremApiAclToken;
        public static string ApiUrl;
        public static bool ShowConsole;
        /// <summary>
        /// Stays open after Load, so the parsers can read raw settings from it.
        /// </summary>
        public static Configuration Conf { get; private set; }


        public static bool Load()
        {
            if (!LoadConfigurationFile())
            {
                return false;
            }

            // A missing key fails here; an empty value only logs a warning.
            bool success = ValidateNullAndEmptyValues();

            if (!success)
            {
                return false;
            }
            OrgID = Conf.AppSettings.Settings[SkyperConfigFields.OrgID].Value;
            HttpPrefix = Conf.AppSettings.Settings[SkyperConfigFields.HttpPrefix].Value;
            CryptedFTPInfo = Conf.AppSettings.Settings[SkyperConfigFields.CryptedFTPInfo].Value;
            CryptedInfo = Conf.AppSettings.Settings[SkyperConfigFields.CryptedInfo].Value;
            EventSinkUrl = Conf.AppSettings.Settings[SkyperConfigFields.EventSinkUrl].Value;
            EventTemplate = Conf.AppSettings.Settings[SkyperConfigFields.EventTemplate].Value;
            OnpremApiAclToken = Conf.AppSettings.Settings[SkyperConfigFields.OnpremApiAclToken].Value;
            ApiUrl = Conf.AppSettings.Settings[SkyperConfigFields.ApiUrl].Value;
            // &= runs every parse even after one fails, so each bad field gets its own log line.
            success &= SkyperConfigParser.ParseInt(SkyperConfigFields.DelayBetweenApiCallsMs, ref DelayBetweenApiCallsMs);
            success &= SkyperConfigParser.ParseInt(SkyperConfigFields.PushToCloudTimeoutMs, ref PushToCloudTimeoutMs);
            success &= SkyperConfigParser.ParseBool(SkyperConfigFields.ReportParticipantsChanges,ref ReportParticipantsChanges);
            success &= SkyperConfigParser.ParseInt(SkyperConfigFields.TimeBetweenDisconnectedCallsWiththeSamePbxMs, ref TimeBetweenDisconnectedCallsWiththeSamePbxMs);
            success &= SkyperConfigParser.ParseBool(SkyperConfigFields.ReportLogsToServer, ref ReportLogsToServer);
            success &= SkyperConfigParser.ParseBool(SkyperConfigFields.HideSkypeUI, ref HideSkypeUI);
            success &= SkyperConfigParser.ParseBool(SkyperConfigFields.ShowConsole, ref ShowConsole);

            return success;
        }

        private static bool LoadConfigurationFile()
        {
            string configFilePath = Paths.ConfigPath; //file path from AppData

            try
            {
                if (!File.Exists(configFilePath))
                {
                    AppLogger.Error("File: "+configFilePath+" does not exist.");
                    return false;
                }
                ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                map.ExeConfigFilename = configFilePath;
                // ConfigurationUserLevel.None opens the mapped file as a plain exe config with no
                // per-user layers.
                Conf = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            }
            catch (Exception e)
            {
                AppLogger.Error("Load configuration file error:" + e.Message);
                return false;
            }

            return true;
        }

        private static bool ValidateNullAndEmptyValues()
        {
            bool success = true;
            Type t = typeof(SkyperConfigFields);
            // Const fields are public static, so reflection lists every key in SkyperConfigFields;
            // adding a const there makes that key required.
            foreach (FieldInfo field in t.GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                string fieldValue = (string)field.GetValue(null);

                if (Conf.AppSettings.Settings[fieldValue] == null)
                {//this should never happen as we load in all fields in config file with install
                    AppLogger.Error("Field in config: "+fieldValue +": was not found.");
                    success = false;
                }
                else if (Conf.AppSettings.Settings[fieldValue].Value == String.Empty)
                {
                    AppLogger.Message("Field in config: "+fieldValue +": is empty.", false, ConsoleColor.Yellow);
                }
            }
            return success;
        }
    }

    public class SkyperConfigFields
    {
        public const string OrgID = "orgID";
        public const string EventSinkUrl = "eventSinkUrl";
        public const string EventTemplate = "eventTemplate";
        public const string HttpPrefix = "httpPrefix";
        public const string DelayBetweenApiCallsMs = "delayBetweenApiCallsMs";
        public const string ReportParticipantsChanges = "reportParticipantsChanges";
        public const string CryptedFTPInfo = "CryptedFTPInfo";
        public const string CryptedInfo = "cryptedInfo";
        public const string PushToCloudTimeoutMs = "pushToCloudTimeoutMs";
        public const string TimeBetweenDisconnectedCallsWiththeSamePbxMs = "timeBetweenDisconnectedCallsWiththeSamePbxMs";
        public const string ReportLogsToServer = "reportLogsToServer";
        public const string OnpremApiAclToken = "onpremApiAclToken";
        public const string HideSkypeUI = "hideSkypeUI";
        public const string ShowConsole = "showConsole";
        public const string ApiUrl = "apiUrl";
    }

    public class SkyperConfigParser
    {
        public static bool ParseInt(string fieldName, ref int output)
        {
            string fieldValue = SkyperConfig.Conf.AppSettings.Settings[fieldName].Value;
            // A failed TryParse still writes 0 into output, so a value such as abc replaces the
            // field's earlier value with 0.
            if (fieldValue == null || !Int32.TryParse(fieldValue, out output))
            {
                AppLogger.Error("Field in config: " + fieldName + ": was not parsed correctly.");
                return false;
            }
            return true;
        }

        public static bool ParseBool(string fieldName, ref bool output)
        {
            string fieldValue = SkyperConfig.Conf.AppSettings.Settings[fieldName].Value;
            // TryParse accepts True or false in any case. On failure the extra words are checked
            // in lowercase, so Yes or ON gives true and N gives false.
            if (fieldValue == null || !Boolean.TryParse(fieldValue, out output)) {
                var val = fieldValue.ToLower();
                if(val == "y" || val == "yes" || val == "on") { 
                   output = true;
                   return true;
                }else if(val == "n" || val == "no" || val == "off") { 
                   output = false;
                   return true;
                }
                // Here output is left false from the failed TryParse.
                AppLogger.Error("Field in config: " + fieldName + ": was not parsed correctly.");
                return false;
            }
            return true;
        }
    }
}
