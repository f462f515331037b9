/*
 * Serves one HTTP request at a time for a local REST API. SetHttpContext supplies the listener
 * context. Execute then collects parameters from the body, query string and a call-id header into
 * a shared bag, maps the raw URL to an action name through the regex table in ActionUrlMap.xml,
 * and calls the ApiOps method of that name by reflection. ApiOps is given this instance, and the
 * public SetReturnBuff methods set the status code and the JSON that FlushExeState writes at the
 * end of every non-OPTIONS request. The bag, the last action name and its time persist between
 * requests, which is how repeated identical calls are throttled.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Text;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using BraleTro;
using s4bCore.PbxClients;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
namespace s4bCore
{
    public class RestApiExeBox
    {
        public RestApiExeBox(IPbxClient pbxClient)
        {
            // Any failure during setup is caught and only logged, so the instance can exist
            // without its collections or URL map.
            try
            {
                this.PbxClient = pbxClient;
                Init();
            }
            catch (Exception ex)
            {
                uint hrez = (uint)ex.HResult;

                // For this source and HResult, nothing is logged when PopMonitorWindow returns
                // true; every other exception is logged with its HResult written in binary.
                if(ex.Source == "Microsoft.Lync.Model" && hrez == HRESULT_NO_OBJECT)
                {
                    SkypeUtils su = new SkypeUtils();

                    if (su.PopMonitorWindow() == false)
                    {
                        AppLogger.Error("\n\t=== Lync: {0} ===".xFormat(ex.Message));
                        AppLogger.Error("\tHResult: {0}\n".xFormat(Convert.ToString(hrez, 2)));
                    }
                }
                else
                {
                    AppLogger.Error("\n\t=== Lync: {0} ===".xFormat(ex.Message));
                    AppLogger.Error(Convert.ToString(hrez, 2));
                }
            }
        }

        private HttpListenerContext cntx = null;
        private StringBuilder exeBuff = null;
        private ApiOps apiOps = null;
        private string callMethod = null;
        private string previousCallMethod = null;
        private string jsonBody = null;
        private Dictionary<string, string> paramBag = null;
        private string queryStr = null;
        private string returnJsonBuff = null;
        /// <summary>
        /// previousCallDateTime and callDateTime hold the start times of the last two non-OPTIONS
        /// requests and drive the throttle in Execute.
        /// </summary>
        private DateTime previousCallDateTime = DateTime.MinValue;
        private DateTime callDateTime = DateTime.MinValue;
        private Dictionary<string, int> opCounter = null;
        private string xmlUrlActMap = "ActionUrlMap.xml";
        private XmlDocument xmlDoc = null;
        private XmlElement xmlDocElmnt = null;

        public const uint HRESULT_NO_OBJECT = 0x80131500;

        public string CallMethod { get { return this.callMethod; } }
        public string ReturnJsonBuff { get { return returnJsonBuff; } }
        public string ParamsBagString { get { return string.Join(Environment.NewLine, this.paramBag.Select(kvp => kvp.Key + ": " + kvp.Value.ToString())); } }
        public Dictionary<string, string> ParamsBag { get { return this.paramBag; } }
        /// <summary>
        /// Unlike ParamsBagString, this prints a null bag value as empty text.
        /// </summary>
        public string DiagnosticInfo { get { return "CallMethod: " + callMethod + Environment.NewLine + "ParamsBag: " + string.Join(Environment.NewLine, this.paramBag.Select(kvp => kvp.Key + ": " + kvp.Value?.ToString())) + Environment.NewLine + "ReturnJson: " + returnJsonBuff; } }
        /// <summary>
        /// Null when no context has been set.
        /// </summary>
        public int? StatusCode { get { return cntx?.Response?.StatusCode; } }
        public IPbxClient PbxClient { get; set; }

        public bool Execute()
        {
            AppLogger.Message($"Requested url: {cntx.Request.RawUrl} with method: {cntx.Request.HttpMethod}", true, ConsoleColor.White);

            // Preflight requests return before the timestamps below change, so they never count
            // towards throttling.
            if (cntx.Request.HttpMethod == "OPTIONS")
            {
                AnswerToOptions();
                return true;
            }

            // previousCallMethod is saved before MapUrlToMethod overwrites callMethod, so it holds
            // the action of the previous request.
            previousCallMethod = callMethod;
            previousCallDateTime = callDateTime;
            callDateTime = DateTime.Now;

            try
            {
                LoadParamsBag();

                // Verify x-ralvirex-pbx-call-id if present
                if (!VerifyPbx())
                {
                    SetReturnBuff(HttpStatusCode.BadRequest, "Pbx call id is in wrong format.");
                    return false;
                }

                // Determina passed URL to call method
                MapUrlToMethod();

                // Prevent massive calls
                if (CallMethod == previousCallMethod &&
                    (callDateTime - previousCallDateTime).TotalMilliseconds < SkyperConfig.DelayBetweenApiCallsMs)
                {
                    SetReturnBuff(CustomHttpCode.TooManyRequests, $"Wait at least {SkyperConfig.DelayBetweenApiCallsMs} milliseconds between the same requests.");
                    return false;
                }

                // Action names from the XML must match public ApiOps method names exactly. Each
                // method is invoked with no arguments and must return a bool.
                MethodInfo doOp = apiOps.GetType().GetMethod(callMethod);

                if (doOp == null)
                    throw new MissingMethodException("MethodNotFound: {0}".xFormat(callMethod));

                // Dial and conference requests are passed with the raw body to GaldeTia before the
                // operation runs.
                if (callMethod == "__act_dial" || callMethod.Contains("__act_conference")) {
                    new GaldeTia().ForwardRequest (cntx.Request, jsonBody);
                }

                // Execute method invoke
                if ((bool)doOp.Invoke(apiOps, null))
                {
                    incOpCounter(doOp.Name);
                }

                // Agent status requests are forwarded only after the operation has set a 200
                // status.
                if (StatusCode == (int)HttpStatusCode.OK && callMethod == "__act_agent_statuses") {
                    new GaldeTia().ForwardRequest (cntx.Request, jsonBody);
                }
            }
            catch (MissingMethodException mmex)
            {
                SetReturnBuff(HttpStatusCode.NotFound, mmex.Message);
                return false;
            }
            catch (Exception ex)
            {
                SetReturnBuff(HttpStatusCode.InternalServerError, ex.Message);
                return false;
            }
            finally
            {
                // Runs on every path, including the early returns above, so each request is
                // answered exactly once.
                FlushExeState();
            }

            return true;
        }
        public bool SetReturnBuff(HttpStatusCode code, string msg = null)
        {
            cntx.Response.StatusCode = (int)code;
            // JsonConvert.ToString quotes and escapes the message. Example: NotFound with msg null
            // gives {"code": "404", "msg": "NotFound"}.
            returnJsonBuff = SysExtensions.xFormat("{{\"code\": \"{0}\", \"msg\": {1}}}", cntx.Response.StatusCode.ToString(), JsonConvert.ToString(msg == null ? code.ToString() : msg));

            return true;
        }
        public bool SetReturnBuff(CustomHttpCode code, string msg = null)
        {
            cntx.Response.StatusCode = (int)code;
            returnJsonBuff = SysExtensions.xFormat("{{\"code\": \"{0}\", \"msg\": {1}}}", cntx.Response.StatusCode.ToString(), JsonConvert.ToString(msg == null ? code.ToString() : msg));

            return true;
        }
        public bool SetReturnBuffSuccess()
        {
            cntx.Response.StatusCode = (int)HttpStatusCode.OK;
            returnJsonBuff = "{\"status\": \"success\"}";

            return true;
        }
        public bool SetReturnBuffJson(string json)
        {
            cntx.Response.StatusCode = (int)HttpStatusCode.OK;
            returnJsonBuff = json;

            return true;
        }
        private bool VerifyPbx() 
        {
            // 40 characters of hyphens or uppercase hex, an underscore, then 16 uppercase hex
            // digits. Lowercase fails because no IgnoreCase is used.
            const string PBX_CALLID_FORMAT = @"^[-A-F0-9]{40}_[A-F0-9]{16}$";

            // The key can come from the JSON body as well as the header. An absent key passes.
            if (paramBag.ContainsKey("x-ralvirex-pbx-call-id"))
                return (new Regex(PBX_CALLID_FORMAT)).IsMatch(paramBag["x-ralvirex-pbx-call-id"]);

            return true;
        }
        // Only the cloud that the connector forwards to (apiUrl) may call it from a browser
        private string AllowedOrigin()
        {
            Uri api;
            string origin = cntx.Request.Headers["Origin"];
            // The match is exact and case-sensitive. Missing Origin headers or an unparsable
            // ApiUrl give null.
            return Uri.TryCreate(SkyperConfig.ApiUrl, UriKind.Absolute, out api) && api.GetLeftPart(UriPartial.Authority) == origin ? origin : null;
        }
        private void MapUrlToMethod()
        {
            // Child nodes are tried in document order and the first match wins, so entry order in
            // the XML matters.
            foreach (XmlNode node in xmlDocElmnt.ChildNodes)
            {
                // Nodes without a URL regex are skipped.
                string urlRgx = node?.xAttrUrlRgx() ?? "";
                if (urlRgx == "")
                    continue;

                if (cntx.Request.RawUrl.xIsUrlPatternMatch(urlRgx))
                {
                    callMethod = node.xAttrAct();

                    // Only the set-status action takes a parameter from the URL itself.
                    if (callMethod == "__act_set_status")
                    {
                        setupStatus(urlRgx);
                    }

                    return;
                }
            }

            // Execute turns this into a 404. The placeholder name then becomes previousCallMethod.
            callMethod = "Unknown call method";
            throw new MissingMethodException("UnknownUrlPattern");
        }
        private void FlushExeState()
        {
            try
            {
                var origin = AllowedOrigin();
                if (origin != null)
                    cntx.Response.AddHeader("Access-Control-Allow-Origin", origin);
                cntx.Response.ContentType = "application/json";

                // Test will raise exception on error
                if (!TestJson())
                    throw new Exception("!this.TestJson()");

                byte[] buff = returnJsonBuff.xToBytes();

                // Content length is set before any bytes are written.
                cntx.Response.ContentLength64 = buff.Length;
                cntx.Response.OutputStream.Write(buff, 0, buff.Length);
                cntx.Response.OutputStream.Flush();
                cntx.Response.OutputStream.Close();
               }
            catch (Exception ex)
            {
                AppLogger.Error("Flush exe state error: " + ex.Message);
                cntx.Response.Abort();
            }
        }
        private bool TestJson()
        {
            JsonConvert.DeserializeObject(returnJsonBuff);
            return true;
        }
        private void LoadParamBagFromJson()
        {
            if (cntx.Request.ContentType == null)
                return;

            // A substring test, so a type like "application/json; charset=utf-8" is accepted.
            if (cntx.Request.ContentType.Contains("json"))
            {
                dynamic postObj = JsonConvert.DeserializeObject(this.jsonBody);

                foreach (dynamic action in postObj)
                {
                    // Only top-level properties holding a string are added. Numbers, booleans,
                    // objects and arrays are skipped.
                    if (action.Value.Value is string)   // method name and anything I don't want to (or don't know how to handle)
                    {
                        paramBag.Add((string)action.Name, action.Value.Value);
                    }
                }

                try
                {
                    // Any missing level or a duplicate "name" key throws here and is swallowed, so
                    // a top-level string "name" takes precedence.
                    this.paramBag.Add("name", postObj.integrationMappings.ToObject<Dictionary<string, object>>()["skype-for-business-v2"].ToObject<Dictionary<string, object>>()["name"]);
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // Execute reports this as a 500.
                throw new Exception("BadPOSTContentTypeExpectedJSON");
            }
        }
        private void LoadParamBagFromGET()
        {
            foreach (string key in cntx.Request.QueryString)
                paramBag.Add(key, cntx.Request.QueryString.Get(key));
            
        }
        private void LoadParamsBag()
        {
            // The same instance serves many requests, so entries from the previous one are removed
            // first.
            if (paramBag.Count > 0)
            {
                Console.WriteLine("Clearing param bag!");
                paramBag.Clear();
            }

            // Methods other than POST, PUT and GET contribute only header parameters.
            switch (cntx.Request.HttpMethod)
            {
                case "POST":
                case "PUT":
                    Byte[] dataBuffer = new Byte[cntx.Request.ContentLength64];
                    if (dataBuffer.Length == 0)
                        break;

                    int read = 0, n;
                    // Read may return fewer bytes than asked, so the loop continues until the
                    // buffer is full or the stream ends.
                    while (read < dataBuffer.Length && (n = cntx.Request.InputStream.Read(dataBuffer, read, dataBuffer.Length - read)) > 0)
                        read += n;
                    jsonBody = Encoding.UTF8.GetString(dataBuffer, 0, read);
                    LoadParamBagFromJson();
                    break;
                case "GET":
                    queryStr = cntx.Request.RawUrl;
                    LoadParamBagFromGET();
                    break;
            }

            // +++ HEADERS PARAMS
            LoadParamsFromHeaders();
        }
        private void LoadParamsFromHeaders()
        {
            string pbxCallId = cntx.Request.Headers["x-ralvirex-pbx-call-id"];
            if (!string.IsNullOrEmpty(pbxCallId))
            {
                paramBag.Add("x-ralvirex-pbx-call-id", pbxCallId);
            }
        }
        private void setupStatus(string urlrgx_setstatus)
        {
            var rx = new Regex(urlrgx_setstatus);
            var m = rx.Matches(cntx.Request.RawUrl);

            // Exactly one match is required, otherwise no statusMsg is added.
            if (m.Count != 1)
                return;

            // A pattern without this group yields an unsuccessful group, so an empty string is
            // stored.
            var grp = m[0].Groups["statusMsg"];
            paramBag.Add("statusMsg", grp?.Value);
        }
        private void incOpCounter(string counterName)
        {
            if (!opCounter.ContainsKey(counterName))
                opCounter.Add(counterName, 0);

            opCounter[counterName]++;
        }
        private void Init()
        {
            paramBag = new Dictionary<string, string>();
            opCounter = new Dictionary<string, int>();
            exeBuff = new StringBuilder();
            xmlDoc = new XmlDocument();
            // The map path is relative, so it resolves against the current working directory.
            if (!File.Exists(xmlUrlActMap))
                throw new FileNotFoundException("xmlUrlActMap not found.");
            xmlDoc.Load(xmlUrlActMap);

            xmlDocElmnt = xmlDoc.DocumentElement;

            // Created last, after the URL map has loaded.
            apiOps = new ApiOps(this);
        }
        private void AnswerToOptions()
        {
            cntx.Response.StatusCode = (int)HttpStatusCode.NoContent;
            cntx.Response.Headers.Add("Access-Control-Allow-Methods", "OPTIONS, GET, POST, PUT");

            var hdrs = cntx.Request.Headers["Access-Control-Request-Headers"];
            var origin = AllowedOrigin();
            if (origin != null)
            {
                // The requested headers are echoed back only for the allowed origin.
                cntx.Response.Headers.Add("Access-Control-Allow-Headers", hdrs);
                cntx.Response.Headers.Add("Access-Control-Allow-Origin", origin);
            }

            cntx.Response.OutputStream.Flush();
            cntx.Response.OutputStream.Close();
        }
        public void SetHttpContext(ref HttpListenerContext cntx)
        {
            // Every other member reads cntx, so this must be called before Execute for each
            // request.
            this.cntx = cntx;
        }
    }
}
