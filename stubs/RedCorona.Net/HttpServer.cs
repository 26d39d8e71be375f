// Stand-in for the RedCorona.Net HTTP server (no package registry serves it): only the members
// that the program's HTTP handler and its start call. System.Net.HttpListener does the
// listening; each request runs on a thread of its own, so a handler may block for minutes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace RedCorona.Net
{
    public class HttpRequest
    {
        /// <summary>
        /// The path with its query, as sent: "/autodialrequest?mobileno=1".
        /// </summary>
        public string Url { get; internal set; }

        /// <summary>
        /// The query's values by name; null for a name that is not there.
        /// </summary>
        public Hashtable Query { get; } = new Hashtable();
    }

    public class HttpResponse
    {
        public string Content { get; set; } = "";

        public string ContentType { get; set; } = "text/html";

        public int StatusCode { get; set; } = 200;
    }

    /// <summary>
    /// A handler of the server. Process answers a request and returns true, or returns false to
    /// leave it to the next handler.
    /// </summary>
    public class SubstitutingFileReader
    {
        public virtual bool Process(HttpServer server, HttpRequest request, HttpResponse response)
        {
            return false;
        }
    }

    public class HttpServer
    {
        private readonly HttpListener m_pListener = new HttpListener();

        public HttpServer(int port)
        {
            m_pListener.Prefixes.Add("http://*:" + port + "/");
        }

        public List<SubstitutingFileReader> Handlers { get; } = new List<SubstitutingFileReader>();

        public void Start()
        {
            m_pListener.Start();
            new Thread(delegate ()
            {
                while (true)
                {
                    HttpListenerContext context = m_pListener.GetContext();
                    new Thread(delegate ()
                    {
                        try
                        {
                            Serve(context);
                        }
                        catch (Exception)
                        {
                            // The client went away before the answer.
                        }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true, Name = "HTTP listener" }.Start();
        }

        private void Serve(HttpListenerContext context)
        {
            HttpRequest request = new HttpRequest();
            request.Url = context.Request.RawUrl;
            foreach (string name in context.Request.QueryString.AllKeys)
            {
                if (name != null)
                {
                    request.Query[name] = context.Request.QueryString[name];
                }
            }
            HttpResponse response = new HttpResponse();
            bool processed = Handlers.Exists(h => h.Process(this, request, response));
            byte[] body = Encoding.UTF8.GetBytes(response.Content);
            context.Response.StatusCode = processed ? response.StatusCode : 404;
            context.Response.ContentType = response.ContentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
