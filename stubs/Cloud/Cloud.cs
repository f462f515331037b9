// Stand-in for the Ralvirex cloud: the event sink (/receive/...), the cloud ping (/ping), the cloud API that the
// connector forwards requests to (/api/...) and the on-prem file API (/fs/write), at the address that the shipped
// configs name (http://localhost:8124/, or the first argument). It prints each request it receives and keeps them.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace RalvirexCloud
{
    public class CloudRequest
    {
        public string Method;
        public string Path;
        public string Body;
        public NameValueCollection Headers;
    }

    public class Cloud
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly List<CloudRequest> Requests = new List<CloudRequest>();
        public readonly Dictionary<string, string> Files = new Dictionary<string, string>();

        public Cloud(string prefix)
        {
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext cntx;
                try
                {
                    cntx = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(cntx));
            }
        }

        private void Answer(HttpListenerContext cntx)
        {
            var request = cntx.Request;
            string body = new StreamReader(request.InputStream).ReadToEnd();
            string path = request.Url.AbsolutePath;
            lock (Requests)
                Requests.Add(new CloudRequest { Method = request.HttpMethod, Path = request.RawUrl, Body = body, Headers = request.Headers });
            Console.WriteLine("{0} {1}\n{2}\n", request.HttpMethod, request.RawUrl, body);

            int code = 200;
            string answer;
            if (path == "/ping")
                answer = "{\"status\": \"ok\", \"dtsUtc\": \"" + DateTime.UtcNow.ToString("o") + "\"}";
            else if (path.StartsWith("/receive/"))
                answer = "{\"received\": \"" + path + "\"}";
            else if (path.StartsWith("/api/"))
                answer = "{\"forwarded\": \"" + path.Substring(4) + "\"}";
            else if (path == "/fs/write" && request.Headers["RALVIREX-FN"] != null)
            {
                string fn = request.Headers["RALVIREX-FN"];
                lock (Files)
                    Files[fn] = body;
                answer = "OK: [" + fn + ", " + body.Length + " bytes]\nERROR: null";
            }
            else
            {
                code = 404;
                answer = "ERROR: [not found: " + request.HttpMethod + " " + path + "]";
            }

            byte[] buff = Encoding.UTF8.GetBytes(answer);
            cntx.Response.StatusCode = code;
            cntx.Response.ContentLength64 = buff.Length;
            cntx.Response.OutputStream.Write(buff, 0, buff.Length);
            cntx.Response.OutputStream.Close();
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://localhost:8124/";
            new Cloud(prefix).Start();
            Console.WriteLine("Ralvirex cloud stand-in listening at " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
