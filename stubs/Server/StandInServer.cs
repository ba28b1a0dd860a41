// Stand-in for the company servers the add-in talks to: the real-time SignalR 2 hub "OfficeHub"
// (long polling only) and the ASMX mobile web service (SOAP 1.1). One HttpListener on 127.0.0.1
// serves both; what it receives is kept in memory and under the data folder.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace ServerStandIn
{
    public class StandInServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Hub _hub;
        private readonly MobileService _service;

        public string DataDirectory { get; }
        /// <summary>When set, one line per request is written here.</summary>
        public TextWriter Log { get; set; }

        public StandInServer(int port, string dataDirectory)
        {
            DataDirectory = Path.GetFullPath(dataDirectory);
            Directory.CreateDirectory(DataDirectory);
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _hub = new Hub(Path.Combine(DataDirectory, "hub"));
            _service = new MobileService(DataDirectory);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Accept);
        }

        private async Task Accept()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private async Task Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            Log?.WriteLine("{0} {1} {2}", request.HttpMethod, request.Url.PathAndQuery, body.Length > 300 ? body.Substring(0, 300) + "..." : body);
            int status = 200;
            string contentType = "application/json; charset=UTF-8", answer;
            try
            {
                if (path.StartsWith("/signalr/", StringComparison.OrdinalIgnoreCase))
                {
                    // Every /signalr/ path goes to the hub as a command, so /signalr/hubs, where
                    // SignalR serves its generated JavaScript proxy, ends in a 500 here for lack
                    // of a connection token.
                    answer = await _hub.Handle(path.Substring(9).ToLowerInvariant(), request.QueryString, body);
                }
                else if (path.EndsWith("/" + MobileService.Path, StringComparison.OrdinalIgnoreCase) && request.HttpMethod == "POST")
                {
                    contentType = "text/xml; charset=utf-8";
                    answer = _service.Handle(body, out status);
                }
                else
                {
                    status = 404;
                    answer = "";
                }
            }
            catch (Exception ex)
            {
                status = 500;
                answer = ex.Message;
                Log?.WriteLine(ex);
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(answer ?? "");
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (HttpListenerException)
            {
                // the client went away (an aborted poll)
            }
        }
    }
}
