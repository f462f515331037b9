/*
 * Starts the connector: one SkypeClient is shared by Skyper, the initial status sync and the REST
 * API server. Skyper's constructor must run first, since it loads config and reloads the client.
 * Any startup exception is logged, and the process is then kept alive in an endless sleep loop.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Lync.Model;
using s4bCore;
using s4bCore.PbxClients;
using SkypeConnector;
using BraleTro;

namespace EntryPoint
{
    class Program
    {
        [ExcludeFromCodeCoverage]
        static void Main()
        {
            try
            {
                IPbxClient pbxClient = new SkypeClient();
                var skyper = new Skyper(pbxClient);
                // Any failure here is swallowed inside SynchronizeStatus, so it never stops the
                // server from starting.
                SynchronizeStatus(pbxClient);
                skyper.Run(new RestApiServer(pbxClient));
            }
            catch (Exception e)
            {
                AppLogger.Error("Main error (" + e.GetType() + "): " + e.Message);
            }

            // Reached after a successful start or a logged failure, so the process never exits on
            // its own.
            while (true)
            {
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Setting initial availability status
        /// </summary>
        private static void SynchronizeStatus(IPbxClient pbxClient)
        {
            try
            {
                // Reports the client's current availability as a change event, so listeners start
                // from the real status.
                pbxClient.LyncEventsProxy.AvailabilityChanged((ContactAvailability)pbxClient.GetContactInformation(ContactInformationType.Availability));
            }
            catch (Exception)
            {
            }
        }
    }
}
