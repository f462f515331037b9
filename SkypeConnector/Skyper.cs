/*
 * Prepares logging, configuration and the PBX client, then starts the REST API. The constructor's
 * order matters: the base logger comes first, then config and client setup, then config-based
 * loggers. A failed config load throws only after those loggers exist.
 */
using System;
using s4bCore;
using s4bCore.PbxClients;
using BraleTro;

namespace SkypeConnector
{
    public class Skyper
    {
        IRestApiServer restApi;
        public Skyper(IPbxClient pbxClient)
        {
            AppLogger.LoadAppLogger();
            // The result is checked only after the config-based loggers load, so the failure is
            // logged through them too.
            bool isLoadConfig = SkyperConfig.Load();

            try
            {
                pbxClient.Reload();
                ExtensionData.SetExtensionData(pbxClient.Uri);
            }
            catch (Exception ex)
            {
                // A client that fails to reload is only logged; construction goes on without
                // extension data set from its Uri.
                AppLogger.Error("Skype is not running (" + ex.GetType() + "): " + ex.Message);
            }
            
            AppLogger.LoadConfigBasedLoggers();
            
            if (!isLoadConfig)
            {
                string text = "Loading config failed.";
                AppLogger.Error(text);
                // Caught by the caller's handler; with a failed config, Run is never reached.
                throw new Exception(text);
            }
            else
            {
                AppLogger.Message("Event: AppStart\norgID: {0}\nralvirexExt: {1}".xFormat(
                    SkyperConfig.OrgID, ExtensionData.RalvirexExt), false, ConsoleColor.White);
            }
        }

        public void Run(IRestApiServer restApi)
        {
            // The server is kept in a field so the instance holds a reference to it after start.
            this.restApi = restApi;
            this.restApi.Start();
        }
    }
}
