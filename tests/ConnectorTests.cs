using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BraleTro;
using Microsoft.Lync.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    [Collection("Backend")]
    public class ConnectorTests
    {
        private const string Success = "{\"status\": \"success\"}";
        private readonly Backend backend;

        public ConnectorTests(Backend backend)
        {
            this.backend = backend;
        }

        private string Dialled(string number)
        {
            Assert.Equal((200, Success), backend.Call("dial", json: "{\"phoneNumber\": \"" + number + "\"}"));
            return backend.WaitState(number, "Connecting", "Connected");
        }

        private string Answered(string caller)
        {
            LyncClient.GetClient(false).Ring("sip:" + caller);
            string pbx = backend.WaitState(caller, "Disconnected", "Notified");
            Assert.Equal((200, Success), backend.Call("answer", pbx));
            backend.WaitState(caller, "Notified", "Connected");
            return pbx;
        }

        private JObject Ping()
        {
            return JObject.Parse(backend.Call("ping").Body);
        }

        [Fact]
        public void StartLogsAppStartPushesTheStatusAndAnswers()
        {
            JObject status = backend.WaitForEvents("AgentStatusChange", e => (string)e.SelectToken("event.payload.skypeStatus") == "Free").First();
            Assert.InRange(DateTime.UtcNow - (DateTime)status["producerTimestamp"], TimeSpan.Zero, TimeSpan.FromMinutes(5));
            Assert.Contains(backend.Received("/fs/write"), r => r.Headers["RALVIREX-FN"] == "info.txt" && r.Body.Contains("Event: AppStart"));
            Assert.Equal(200, backend.Call("get/status").Code);
        }

        [Fact]
        public void DialCallsTheNumberAndForwardsTheRequest()
        {
            string pbx = Dialled("5550101");
            Assert.Contains(backend.Received("/api/dial"), r => r.Body.Contains("5550101"));
            Assert.Equal(backend.WaitState("5550101", "Disconnected", "Connecting"), pbx);
            Assert.Equal("Outbound", (string)backend.Events("AVModalityChange").Last(e => Backend.Has(e, "5550101")).SelectToken("event.payload.contextData.DirectionHint"));
            Assert.Equal(400, backend.Call("dial?phoneNumber=5550101").Code);
            backend.Call("hangup", pbx);
        }

        [Fact]
        public void DialBodyArrivingInTwoPartsIsReadWholeAndForwardedAsUtf8()
        {
            string json = "{\"phoneNumber\": \"5550103\", \"note\": \"Zoë\"}";
            byte[] body = Encoding.UTF8.GetBytes(json);
            byte[] head = Encoding.ASCII.GetBytes("POST /dial HTTP/1.1\r\nHost: localhost\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\n\r\n");
            Thread.Sleep(SkyperConfig.DelayBetweenApiCallsMs);
            using (var tcp = new TcpClient("localhost", new Uri(SkyperConfig.HttpPrefix).Port) { ReceiveTimeout = 10000 })
            {
                NetworkStream stream = tcp.GetStream();
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, 10);
                Thread.Sleep(300);
                stream.Write(body, 10, body.Length - 10);
                Assert.StartsWith("HTTP/1.1 200", new StreamReader(stream).ReadLine());
            }
            Backend.WaitUntil(() => backend.Received("/api/dial").Any(r => r.Body == json));
            backend.Call("hangup", backend.WaitState("5550103", "Connecting", "Connected"));
        }

        [Fact]
        public void RingingCallIsAnswered()
        {
            string pbx = Answered("caller1@example.com");
            Assert.Contains(Ping()["pingData"], c => (string)c["URIs"] == "sip:agent@localhost;sip:caller1@example.com" && (string)c["ConversationState"] == "Connected" && ((string)c["ConversationID"]).Length == 36);
            Assert.Equal((200, Success), backend.Call("hangup", pbx));
            backend.WaitState("caller1@example.com", "Connected", "Disconnected");
        }

        [Fact]
        public void HoldAndRetrieve()
        {
            string pbx = Answered("caller2@example.com");
            Assert.Equal((200, Success), backend.Call("hold", pbx));
            backend.WaitState("caller2@example.com", "Connected", "OnHold");
            Assert.Equal((200, Success), backend.Call("retrieve", pbx));
            backend.WaitState("caller2@example.com", "OnHold", "Connected");
            backend.Call("hangup", pbx);
        }

        [Fact]
        public void MuteAndUnmute()
        {
            string pbx = Answered("caller3@example.com");
            Assert.Equal((200, Success), backend.Call("mute", pbx));
            Assert.Contains(Ping()["pingData"], c => ((string)c["URIs"]).EndsWith("caller3@example.com") && (string)c["IsSelfMuted"] == "YES");
            Assert.Equal((200, Success), backend.Call("unmute", pbx));
            Assert.Contains(Ping()["pingData"], c => ((string)c["URIs"]).EndsWith("caller3@example.com") && (string)c["IsSelfMuted"] == "NO");
            backend.Call("hangup", pbx);
        }

        [Theory]
        [InlineData("blindTransfer?extension=6001", "caller4@example.com")]
        [InlineData("blindTransferV2?destination=6002", "caller5@example.com")]
        public void BlindTransfer(string path, string caller)
        {
            string pbx = Answered(caller);
            Assert.Equal((200, Success), backend.Call(path, pbx));
            backend.WaitState(caller, "Connected", "Transferring");
            JObject e = backend.WaitForEvents("AVModalityChange", ev => Backend.Has(ev, caller) && Backend.Changed(ev, "Transferring", "Disconnected")).Single();
            Assert.Equal(path.Split('=')[1], (string)e.SelectToken("event.payload.contextData.ReferrersToUri[0]"));
        }

        [Theory]
        [InlineData("conference", "extension", "6003", "6003", "caller6@example.com")]
        [InlineData("conferenceV2", "destination", "sip:agent2@example.com", "agent2@example.com", "caller7@example.com")]
        public void ConsultCallThenCompleteTransfer(string path, string parameter, string destination, string consulted, string caller)
        {
            string pbx = Answered(caller);
            string json = "{\"x-ralvirex-pbx-call-id\": \"" + pbx + "\", \"" + parameter + "\": \"" + destination + "\"}";
            Assert.Equal((200, Success), backend.Call(path, json: json));
            Assert.Contains(backend.Received("/api/" + path), r => r.Body == json);
            string consultPbx = backend.WaitState(consulted, "Connecting", "Connected");
            Assert.Equal(pbx, (string)backend.Events("AVModalityChange").Last(e => Backend.Has(e, consulted)).SelectToken("event.payload.contextData.ParentPbxCallId"));

            Assert.Equal((200, Success), backend.Call("completeTransfer?extension=" + destination, consultPbx));
            backend.WaitState(caller, "Transferring", "Disconnected");
            backend.WaitState(consulted, "Connected", "Disconnected");
            Assert.DoesNotContain(Ping()["pingData"], c => ((string)c["URIs"]).Contains(caller));
        }

        [Fact]
        public void ConsultCallThenCompleteConference()
        {
            string pbx = Answered("caller8@example.com");
            backend.Call("conference?extension=6004", pbx);
            string consultPbx = backend.WaitState("6004", "Connecting", "Connected");
            Assert.Equal((200, Success), backend.Call("completeConference?extension=6004", consultPbx));

            JObject participants = backend.WaitForEvents("ParticipantsStateChange", e => Backend.Has(e, "6004")).Single();
            Assert.Equal(pbx, (string)participants.SelectToken("event.payload.contextData.pbxCallID"));
            Assert.True(Backend.Has(participants, "caller8@example.com"));
            backend.WaitState("6004", "Connected", "Disconnected");
            Assert.Contains(Ping()["pingData"], c => (string)c["URIs"] == "sip:agent@localhost;sip:caller8@example.com;tel:6004");
            backend.Call("hangup", pbx);
        }

        [Fact]
        public void CancelConferenceHangsUpTheConsultCall()
        {
            string pbx = Answered("caller9@example.com");
            backend.Call("conference?extension=6005", pbx);
            string consultPbx = backend.WaitState("6005", "Connecting", "Connected");
            Assert.Equal((400, "{\"code\": \"400\", \"msg\": \"There exist a conversation with the same participants.\"}"), backend.Call("conference?extension=6005", pbx));
            Assert.Equal(400, backend.Call("conferenceV2?destination=tel:6005", pbx).Code);
            Assert.Equal((200, Success), backend.Call("cancel/conference", consultPbx));
            backend.WaitState("6005", "Connected", "Disconnected");
            Assert.Contains(Ping()["pingData"], c => ((string)c["URIs"]).EndsWith("caller9@example.com"));
            backend.Call("hangup", pbx);
        }

        [Fact]
        public void HangupWhileRingingPushesTheDelayedDisconnect()
        {
            backend.Call("dial", json: "{\"phoneNumber\": \"5550102\"}");
            string pbx = backend.WaitState("5550102", "Disconnected", "Connecting");
            Assert.Equal((200, Success), backend.Call("hangup", pbx));
            backend.WaitForEvents("AVModalityChange", e => Backend.Has(e, "5550102") && Backend.Changed(e, "Connecting", "Disconnected"), 2);
            Assert.DoesNotContain(backend.Events("AVModalityChange"), e => Backend.Has(e, "5550102") && Backend.Changed(e, "Connecting", "Connected"));
        }

        [Fact]
        public void ParkAndUnparkAreNotImplemented()
        {
            Assert.Equal(501, backend.Call("park").Code);
            Assert.Equal(501, backend.Call("unpark").Code);
        }

        [Fact]
        public void SetStatusPublishesItAndPushesTheChange()
        {
            Assert.Equal((200, Success), backend.Call("set/status/DoNotDisturb"));
            backend.WaitForEvents("AgentStatusChange", e => (string)e.SelectToken("event.payload.skypeStatus") == "DoNotDisturb");
            Assert.Equal("DoNotDisturb", (string)JObject.Parse(backend.Call("get/status").Body).SelectToken("Lync.contactStatus"));
        }

        [Fact]
        public void AgentStatusesSetsTheMappedStatusAndForwardsIt()
        {
            string json = "{\"type\": \"away\", \"integrationMappings\": {\"skype-for-business-v2\": {\"name\": \"Away\"}}}";
            Assert.Equal((200, Success), backend.Call("agent/statuses", json: json));
            Backend.WaitUntil(() => backend.Received("/api/agent/statuses").Any(r => r.Body == json));
            Assert.Equal("Away", (string)JObject.Parse(backend.Call("get/status").Body).SelectToken("Lync.contactStatus"));
            Assert.DoesNotContain(backend.Events("AgentStatusChange"), e => (string)e.SelectToken("event.payload.skypeStatus") == "Away");
        }

        [Fact]
        public void GetStatusReadsSkypeAndTheConnector()
        {
            JObject status = JObject.Parse(backend.Call("get/status").Body);
            Assert.Equal("SignedIn", (string)status.SelectToken("Lync.lyncObjectState"));
            Assert.Equal("agent@localhost", (string)status.SelectToken("Lync.userUri"));
            Assert.Equal(ExtensionData.UserUriHash, (string)status.SelectToken("Connector.userUriHash"));
        }

        [Fact]
        public void InsertExtensionPushesTheTemplateEvent()
        {
            Assert.Equal((200, Success), backend.Call("insert/extension?extension=agent9"));
            JObject e = backend.WaitForEvents("AVModalityChange", ev => (string)ev["extension"] == "agent9").Single();
            Assert.Equal("Connected", (string)e.SelectToken("event.payload.currentStateChange.newState"));
        }

        [Fact]
        public void GetUserDataDumpsTheSkypeClient()
        {
            JObject data = JObject.Parse(backend.Call("get/user/data").Body);
            Assert.Equal("sip:agent@localhost", (string)data.SelectToken("Self.Contact.Uri"));
        }

        private static Task<HttpResponseMessage> Preflight(string origin)
        {
            var request = new HttpRequestMessage(new HttpMethod("OPTIONS"), SkyperConfig.HttpPrefix + "dial");
            request.Headers.Add("Access-Control-Request-Headers", ApiParameters.PbxCallId);
            request.Headers.Add("Origin", origin);
            return new HttpClient().SendAsync(request);
        }

        [Fact]
        public async Task OptionsPreflightAnswersWithCorsForTheCloudOnly()
        {
            var response = await Preflight("http://localhost:8124");
            Assert.Equal(204, (int)response.StatusCode);
            Assert.Equal(ApiParameters.PbxCallId, response.Headers.GetValues("Access-Control-Allow-Headers").Single());
            Assert.Equal("http://localhost:8124", response.Headers.GetValues("Access-Control-Allow-Origin").Single());

            var foreign = await Preflight("http://elsewhere.example");
            Assert.Equal(204, (int)foreign.StatusCode);
            Assert.False(foreign.Headers.Contains("Access-Control-Allow-Origin"));
        }

        [Fact]
        public async Task ErrorAnswers()
        {
            Assert.Equal((404, "{\"code\": \"404\", \"msg\": \"UnknownUrlPattern\"}"), backend.Call("conferenceV3"));
            Assert.Equal((400, "{\"code\": \"400\", \"msg\": \"x-ralvirex-pbx-call-id not found.\"}"), backend.Call("hold"));
            Assert.Equal((400, "{\"code\": \"400\", \"msg\": \"destination not found.\"}"), backend.Call("blindTransferV2?extension=6001", ExtensionData.UserUriHash + "_0000000000000001"));
            Assert.Equal((400, "{\"code\": \"400\", \"msg\": \"statusMsg is empty.\"}"), backend.Call("set/status/"));
            Assert.Equal((400, "{\"code\": \"400\", \"msg\": \"Pbx call id is in wrong format.\"}"), backend.Call("hold", "not-a-pbx-id"));
            string unknown = ExtensionData.UserUriHash + "_0000000000000002";
            Assert.Equal((400, "{\"code\": \"400\", \"msg\": \"Pbx: " + unknown + " not found in tracker.\"}"), backend.Call("retrieve", unknown));
            Assert.Equal((400, "{\"code\": \"400\", \"msg\": \"name not found.\"}"), backend.Call("agent/statuses", json: "{\"type\": \"away\"}"));
            var (code, body) = backend.Call("dial", json: "{\"phoneNumber\": \"1");
            Assert.Equal(500, code);
            Assert.StartsWith("Unterminated string. Expected delimiter: \"", (string)JObject.Parse(body)["msg"]);

            backend.Call("park");
            var again = await new HttpClient().GetAsync(SkyperConfig.HttpPrefix + "park");
            Assert.Equal((int)CustomHttpCode.TooManyRequests, (int)again.StatusCode);
            Backend.WaitUntil(() => backend.Received("/fs/write").Any(r => r.Headers["RALVIREX-FN"] == "error.txt" && r.Body.Contains("UnknownUrlPattern")));
        }
    }
}
