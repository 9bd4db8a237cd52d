// Stand-in for the network between the plug-in and its outside servers: one HttpListener on
// 127.0.0.1 that hands each request, by the first segment of its path, to the class standing in
// for that outside system (for example /eas/... to EasShareCenterService), and keeps every request
// with the reply it got.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ServiceStandIns
{
    /// <summary>One outside system: answers the requests sent to its route.</summary>
    public interface IOutsideSystem
    {
        string Name { get; }

        /// <summary>Reads the request's fields and fills in Status, ReplyContentType and Reply.</summary>
        void Answer(ServiceRequest request);
    }

    /// <summary>A request as received, and the reply sent for it.</summary>
    public class ServiceRequest
    {
        public string System { get; set; }
        public string HttpMethod { get; set; }
        /// <summary>Path after the route, e.g. "/WSCostSharingFacadeSrvProxy" for "/eas/WSCostSharingFacadeSrvProxy".</summary>
        public string Path { get; set; }
        /// <summary>Query string with its leading '?', or "".</summary>
        public string Query { get; set; }
        public NameValueCollection Headers { get; set; }
        public string SoapAction { get; set; }
        public string ContentType { get; set; }
        public string Body { get; set; }

        public int Status { get; set; } = 200;
        public string ReplyContentType { get; set; } = "text/xml; charset=utf-8";
        public string Reply { get; set; } = "";
    }

    public class ServiceHost : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, IOutsideSystem> systems = new Dictionary<string, IOutsideSystem>(StringComparer.OrdinalIgnoreCase);

        public int Port { get; private set; }
        public string BaseUrl { get { return "http://127.0.0.1:" + Port + "/"; } }

        /// <summary>Every request, in arrival order. Lock the list to read it while requests may arrive.</summary>
        public List<ServiceRequest> Requests { get; } = new List<ServiceRequest>();

        /// <summary>Listens on 127.0.0.1:port; port 0 takes a free port.</summary>
        public ServiceHost(int port)
        {
            if (port == 0)
            {
                // HttpListener cannot bind port 0, so a free port is found first.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>Sends requests whose path starts with /route/ to system.</summary>
        public void Add(string route, IOutsideSystem system)
        {
            lock (systems) systems[route.Trim('/')] = system;
        }

        void Accept()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                catch (InvalidOperationException) { return; }
                new Thread(() => Serve(ctx)) { IsBackground = true }.Start();
            }
        }

        void Serve(HttpListenerContext ctx)
        {
            HttpListenerRequest http = ctx.Request;
            string body;
            // UTF-8 unless the request names another charset; a byte-order mark is dropped.
            using (StreamReader reader = new StreamReader(http.InputStream, http.ContentEncoding ?? Encoding.UTF8, true))
                body = reader.ReadToEnd();

            string path = http.Url.AbsolutePath;
            string[] parts = path.TrimStart('/').Split(new[] { '/' }, 2);
            ServiceRequest request = new ServiceRequest
            {
                HttpMethod = http.HttpMethod,
                Path = parts.Length > 1 ? "/" + parts[1] : "/",
                Query = http.Url.Query,
                Headers = http.Headers,
                SoapAction = http.Headers["SOAPAction"],
                ContentType = http.ContentType,
                Body = body,
            };

            IOutsideSystem system;
            lock (systems) systems.TryGetValue(parts[0], out system);
            try
            {
                if (system == null)
                {
                    request.System = "";
                    request.Status = 404;
                    request.ReplyContentType = "text/plain; charset=utf-8";
                    request.Reply = "no outside system at " + path;
                }
                else
                {
                    request.System = system.Name;
                    system.Answer(request);
                }
            }
            catch (Exception ex)
            {
                request.Status = 500;
                request.ReplyContentType = "text/plain; charset=utf-8";
                request.Reply = ex.ToString();
            }
            lock (Requests) Requests.Add(request);

            try
            {
                byte[] reply = Encoding.UTF8.GetBytes(request.Reply ?? "");
                ctx.Response.StatusCode = request.Status;
                ctx.Response.ContentType = request.ReplyContentType;
                ctx.Response.ContentLength64 = reply.Length;
                ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                ctx.Response.Close();
            }
            catch (HttpListenerException) { }
            catch (IOException) { }
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); }
            catch (ObjectDisposedException) { }
        }
    }
}
