using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using BraleTro;
using Microsoft.Lync.Model;
using Newtonsoft.Json.Linq;
using RalvirexCloud;
using SkypeConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    [CollectionDefinition("Backend")]
    public class BackendCollection : ICollectionFixture<Backend>
    {
    }

    // The cloud stand-in, and the connector started by its own Main, with the shipped Skyper.config at Paths.ConfigPath,
    // in a time zone other than UTC and with a call already ringing in Skype when it starts.
    public class Backend
    {
        public readonly Cloud Cloud = new Cloud("http://localhost:8124/");
        private readonly HttpClient http = new HttpClient();

        public Backend()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N")));
            Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata");
            TimeZoneInfo.ClearCachedData();
            Start();
        }

        // Apart from the constructor, so that Paths is first read after XDG_DATA_HOME is set.
        private void Start()
        {
            Directory.CreateDirectory(Paths.AppPath);
            File.Copy("Skyper.config", Paths.ConfigPath);
            Cloud.Start();
            LyncClient.GetClient(false).Ring("sip:early@example.com");

            MethodInfo main = typeof(Skyper).Assembly.GetType("EntryPoint.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            new Thread(() => main.Invoke(null, null)) { IsBackground = true }.Start();
            WaitUntil(() =>
            {
                try
                {
                    return SkyperConfig.HttpPrefix != null && http.GetAsync(SkyperConfig.HttpPrefix + "get/status").Result.IsSuccessStatusCode;
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        public static void WaitUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            for (int waited = 0; !condition(); waited += 50)
            {
                Assert.True(waited < timeoutMs, "timed out");
                Thread.Sleep(50);
            }
        }

        public (int Code, string Body) Call(string path, string pbx = null, string json = null)
        {
            Thread.Sleep(SkyperConfig.DelayBetweenApiCallsMs);
            var request = new HttpRequestMessage(json == null ? HttpMethod.Get : HttpMethod.Post, SkyperConfig.HttpPrefix + path);
            if (pbx != null)
                request.Headers.Add(ApiParameters.PbxCallId, pbx);
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            HttpResponseMessage response = http.SendAsync(request).Result;
            return ((int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        public List<CloudRequest> Received(string pathStart)
        {
            lock (Cloud.Requests)
                return Cloud.Requests.Where(r => r.Path.StartsWith(pathStart)).ToList();
        }

        public List<JObject> Events(string type)
        {
            return Received("/receive/").Select(r => JObject.Parse(r.Body)).Where(e => (string)e["event"]["type"] == type).ToList();
        }

        public List<JObject> WaitForEvents(string type, Func<JObject, bool> match, int count = 1)
        {
            List<JObject> found = null;
            WaitUntil(() => (found = Events(type).Where(match).ToList()).Count >= count);
            return found;
        }

        public static bool Has(JObject e, string farEnd)
        {
            return e.SelectToken("event.payload.contextData.participantsURIs").Any(u => (string)u == farEnd);
        }

        public static bool Changed(JObject e, string oldState, string newState)
        {
            return (string)e.SelectToken("event.payload.currentStateChange.oldState") == oldState
                && (string)e.SelectToken("event.payload.currentStateChange.newState") == newState;
        }

        // The pbx call id of the call with this far end, once its audio has changed from oldState to newState.
        public string WaitState(string farEnd, string oldState, string newState)
        {
            JObject e = WaitForEvents("AVModalityChange", ev => Has(ev, farEnd) && Changed(ev, oldState, newState)).Last();
            return (string)e.SelectToken("event.payload.contextData.pbxCallID");
        }
    }
}
