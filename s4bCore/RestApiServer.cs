/*
 * Serves the REST API over HttpListener. Start blocks the calling thread forever, accepting one
 * request at a time and handing each to its own thread. Request threads serialize on a lock
 * because they share one RestApiExeBox. That object holds the current HTTP context, executes the
 * request and exposes its status code and diagnostics.
 */
using System;
using System.Net;
using System.Threading;
using BraleTro;
using s4bCore.PbxClients;

namespace s4bCore
{
    public interface IRestApiServer
    {
        void Start();
    }


    public class RestApiServer : IRestApiServer
    {
        private IPbxClient pbxClient;
        private readonly string httpPrefix;

        private readonly RestApiExeBox exeBox;
        public HttpListener HttpListener;
        private readonly object apiLock = new object();

        public RestApiServer(IPbxClient pbxClient)
        {
            this.pbxClient = pbxClient;
            // The listener prefix is read from configuration once, at construction.
            this.httpPrefix = SkyperConfig.HttpPrefix;
            this.exeBox = new RestApiExeBox( this.pbxClient);
        }

        public void Start()
        {
            this.HttpListener = new HttpListener();

            this.HttpListener.Prefixes.Add(httpPrefix);
            this.HttpListener.Start();

            while (true) // main server loop
            {
                Console.WriteLine("\n\tawaiting request at: {0}".xFormat(httpPrefix));
                // Waiting on the handle keeps a single accept pending; the next loop iteration
                // starts only after a connection has been accepted.
                var result = this.HttpListener.BeginGetContext(ProcessRequest, HttpListener);
                result.AsyncWaitHandle.WaitOne();
            }
        }


        private void ProcessRequest(IAsyncResult result)
        {
            var context = this.HttpListener.EndGetContext(result);


            var thread = new Thread(RequestThread);
            thread.Start(context);
        }

        public void RequestThread(object cntxobj)
        {
            // The lock is needed because SetHttpContext and Execute change the single shared
            // exeBox; concurrent requests wait here in turn.
            lock (this.apiLock)
            {
                try
                {
                    var cntx = cntxobj as HttpListenerContext;
                    if (cntx == null)
                        throw new NullReferenceException("cntx_object_is_null");

                    this.exeBox.SetHttpContext(ref cntx);
                    this.exeBox.Execute();

                    // A 200 status logs the diagnostics and a 204 logs the URL as success; any
                    // other status is logged as an error.
                    if (this.exeBox.StatusCode== (int)HttpStatusCode.OK)
                        AppLogger.Message(exeBox.DiagnosticInfo, true, ConsoleColor.Green);
                    else
                        if (this.exeBox.StatusCode == (int)HttpStatusCode.NoContent)
                        AppLogger.Message(cntx.Request.RawUrl+ ", response code: 204", true, ConsoleColor.Green);
                    else
                        AppLogger.Error(this.exeBox.DiagnosticInfo);

                }
                catch (Exception ex)
                {
                    AppLogger.Error("Request thread error: " + ex.Message);
                }
            }


        }

    }

}
