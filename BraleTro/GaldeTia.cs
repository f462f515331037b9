/*
 * Sends call events and relayed API requests to the cloud over HTTP. The constructor copies the
 * org id, event template and sink URL from SkyperConfig, so the config must be loaded first. Push
 * sends a prepared JSON body in the background. InsertExtension builds a synthetic connected
 * inbound event and waits for the reply. ForwardRequest passes a local listener request on to the
 * configured API, and CheckGaldeTiaStatus pings a URL derived from the sink URL.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using BraleTro;
using System.Threading.Tasks;

namespace BraleTro
{
    public class GaldeTia
    {
        /// <summary>
        /// These are copies, so config changes after construction are not seen by this instance.
        /// </summary>
        private readonly string orgID = null;
        private readonly string eventTemplate = null;
        private readonly string eventSinkUrl = null;

        public GaldeTia()
        {
            orgID = SkyperConfig.OrgID;
            eventTemplate = SkyperConfig.EventTemplate;
            eventSinkUrl = SkyperConfig.EventSinkUrl;
        }

        public void Push(string jsonBuff)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("\n\tevent json:\n\t{0}\n".xFormat(jsonBuff));
            Console.ResetColor();

            var data = jsonBuff.xToBytes();
            // The sink URL's {0} placeholder receives the org id.
            var eventurl = eventSinkUrl.xFormat(orgID);

            //Fire and forget
            Task.Run(() =>
            {
                // Runs on a pool thread after Push has returned, so the caller never sees the
                // result; failures, including a timeout from PushToCloudTimeoutMs, are only
                // logged.
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(eventurl);
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    request.ContentLength = data.Length;
                    request.Timeout = SkyperConfig.PushToCloudTimeoutMs;

                    request.GetRequestStream().Write(data, 0, data.Length);
                    request.GetRequestStream().Flush();
                    request.GetRequestStream().Close();

                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                    // Get the response stream 
                    StreamReader reader = new StreamReader(response.GetResponseStream());

                    // The body is read and dropped, only to finish the exchange before closing.
                    reader.ReadToEnd();
                    response.Close();
                }
                catch (Exception e)
                {
                    AppLogger.Error("Sending JSON to server failed: " + e.Message);
                }
            });
        }

        public string InsertExtension(string extension)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;

            // The call id is a new GUID plus an underscore and sixteen zeros, so each call gets a
            // distinct id.
            string pbxCallID = "{0}_0000000000000000".xFormat(Guid.NewGuid().ToString());
            string pbxPhoneNumber = "234562";
            Console.WriteLine("\t--- galdetia fire event --- \n\tpbxCallID: {0}".xFormat(pbxCallID));
            // Fills the template in order: {0} the state Connected, {1} the direction Inbound, {2}
            // the fixed phone number, {3} the extension, {4} the call id.
            string eventstr = eventTemplate?.xFormat(CallState.Connected.ToString(), CallDirection.Inbound.ToString(), pbxPhoneNumber, extension, pbxCallID);
            Console.WriteLine("\n\tevent string:\n\t{0}\n".xFormat(eventstr));
            Console.ResetColor();

            var data = eventstr.xToBytes();
            var eventurl = eventSinkUrl.xFormat(orgID);

            // There is no try here: network and HTTP errors reach the caller, and the request has
            // no Timeout set from config, unlike Push.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(eventurl);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.ContentLength = data.Length;
            request.GetRequestStream().Write(data, 0, data.Length);
            request.GetRequestStream().Flush();
            request.GetRequestStream().Close();

            HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            // Get the response stream 
            StreamReader reader = new StreamReader(response.GetResponseStream());

            string responseText = reader.ReadToEnd();
            response.Close();

            return responseText;
        }

        public void ForwardRequest(HttpListenerRequest originalRequest, string body)
        {
            try
            {
                // RawUrl keeps the path and query, so the target is the API base followed by the
                // same path and query.
                var url = SkyperConfig.ApiUrl + originalRequest.RawUrl;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                request.Method = originalRequest.HttpMethod;
                request.ContentType = "application/json";
                // Only these five headers are copied; the Content-Type is set to JSON whatever the
                // original request sent.
                request.Headers.Add("Authorization", originalRequest.Headers["Authorization"]);
                request.Headers.Add("Origin", originalRequest.Headers["Origin"]);
                request.Headers.Add("Sec-Fetch-Mode", originalRequest.Headers["Sec-Fetch-Mode"]);
                request.Headers.Add("Ralvirex-Application-Platform", originalRequest.Headers["Ralvirex-Application-Platform"]);
                request.Headers.Add("Ralvirex-Application-Version", originalRequest.Headers["Ralvirex-Application-Version"]);
                var data = body.xToBytes();

                request.ContentLength = data.Length;
                request.GetRequestStream().Write(data, 0, data.Length);
                request.GetRequestStream().Flush();
                request.GetRequestStream().Close();

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                StreamReader reader = new StreamReader(response.GetResponseStream());

                // Console application output 
                string responseText = reader.ReadToEnd();
                response.Close();
                // The reply goes only to the console and nothing is returned. Errors are printed
                // rather than passed to AppLogger, so they don't count toward ExceptionCounter.
                Console.WriteLine(responseText);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        public void SpoofElsaLio_hangup(string auth, string cloudID)
        {
            // cloudID fills the call segment of the path, and auth is sent unchanged; there is no
            // catch, so failures reach the caller.
            var url = "https://api.qa.example/v1/calls/{0}/hangupCall".xFormat(cloudID);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.Headers.Add("Ralvirex-Application-Platform", "Desktop/Win32");
            request.Headers.Add("Ralvirex-Application-Version", "4.17.0-skype-experimental");
            request.Headers.Add("Authorization", auth);

            string responseText = null;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    responseText = reader.ReadToEnd();
                }
                response.Close();
            }
            Console.WriteLine(responseText);
        }

        public string CheckGaldeTiaStatus()
        {
            var eventurl = SkyperConfig.EventSinkUrl;

            // A sink URL ending in /receive/{0}/skype-for-business-v2 becomes one ending in /ping;
            // otherwise every occurrence of event in the URL is replaced with ping.
            if (eventurl.Contains("receive"))
            {
                eventurl = SkyperConfig.EventSinkUrl.Replace("receive/{0}/skype-for-business-v2", "ping");
            }
            else
            {
                eventurl = SkyperConfig.EventSinkUrl.Replace("event", "ping");
            }

            string responseText = null;

            // .Result blocks the caller until the ping finishes or times out.
            var result = Task.Run(() =>
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(eventurl);
                    request.Method = "GET";
                    // Doubled timeout: with PushToCloudTimeoutMs at 5000, the ping waits up to
                    // 10000 ms.
                    request.Timeout = 2 * SkyperConfig.PushToCloudTimeoutMs; //Since this is on separate thread, this we can safely increase this timeout.

                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                    // Get the response stream 
                    StreamReader reader = new StreamReader(response.GetResponseStream());
                    
                    responseText = reader.ReadToEnd();
                    response.Close();

                    Console.WriteLine(responseText);

                    // ReadToEnd returns an empty string rather than null, so any successful
                    // response counts as Connected. GetResponse throws on error status codes,
                    // which ends in the catch and returns Disconnected.
                    if (responseText != null)
                    {
                        return "Connected";
                    }
                }
                catch (Exception e)
                {
                    AppLogger.Error("Could not connect to cloud" + e.Message);
                }

                return "Disconnected";
            }).Result;

            return result;
        }
    }
}
