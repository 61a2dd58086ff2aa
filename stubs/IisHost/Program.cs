// Stand-in for IIS and its worker process: serves an ASP.NET application folder (the DataCollector,
// Root/www/ippbxdc) at the virtual path /iwa/ippbxdc on 127.0.0.1 with System.Web hosting.
// Usage: IisHost.exe <application folder> <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace IisHost
{
    public static class Program
    {
        public const string VirtualPath = "/iwa/ippbxdc";

        private static Host _host;

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: IisHost.exe <application folder> <port>");
                return 2;
            }
            string appDir = Path.GetFullPath(args[0]);
            int port = int.Parse(args[1]);

            // An IIS worker process has a TEMP folder, and the service writes its temporary files there.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TEMP")))
                Environment.SetEnvironmentVariable("TEMP", Path.GetTempPath());

            // Mono's ASP.NET maps configuration sections through its own settings map, which fails on
            // the applicationSettings section the program reads; IIS reads it as it is.
            Environment.SetEnvironmentVariable("MONO_ASPNET_INHIBIT_SETTINGSMAP", "1");

            // ASP.NET loads this host, its module and its behaviour from the application's bin folder.
            string self = typeof(Program).Assembly.Location;
            string copy = Path.Combine(appDir, "bin", Path.GetFileName(self));
            if (!File.Exists(copy) || File.GetLastWriteTimeUtc(copy) < File.GetLastWriteTimeUtc(self))
                File.Copy(self, copy, true);
            Registrations.AddTo(Path.Combine(appDir, "web.config"));

            _host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), VirtualPath, appDir);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Serving {0} at http://127.0.0.1:{1}{2}/", appDir, port, VirtualPath);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private static void Serve(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                HttpListenerRequest request = context.Request;
                string path = request.Url.AbsolutePath;
                if (!path.StartsWith(VirtualPath + "/", StringComparison.OrdinalIgnoreCase))
                {
                    response.StatusCode = 404;
                    return;
                }
                var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                // Mono's WCF reads an empty body by its content type and ends the process when that
                // fails; as raw data it is read as the empty message IIS would give.
                string contentType = body.Length == 0 ? "application/octet-stream" : request.ContentType;
                // As IIS, every request header is handed on (SOAPAction and User-Agent among them).
                var headers = new List<string[]>();
                foreach (string name in request.Headers.AllKeys)
                    headers.Add(new[] { name, request.Headers[name] });
                Reply reply = _host.Process(request.HttpMethod, path.Substring(VirtualPath.Length + 1),
                    request.Url.Query.TrimStart('?'), headers, contentType, body.ToArray());

                response.StatusCode = reply.Status;
                response.StatusDescription = reply.StatusText;
                foreach (string[] header in reply.Headers)
                {
                    if (header[0].Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        response.ContentType = header[1];
                    else if (!header[0].Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        response.AppendHeader(header[0], header[1]);
                }
                byte[] data = reply.Body.ToArray();
                response.ContentLength64 = data.Length;
                response.OutputStream.Write(data, 0, data.Length);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }
    }

    /// <summary>The response, carried back across the application domain boundary.</summary>
    [Serializable]
    public class Reply
    {
        public int Status = 200;
        public string StatusText = "OK";
        public List<string[]> Headers = new List<string[]>();
        public MemoryStream Body = new MemoryStream();
    }

    /// <summary>Lives in the application's domain and runs each request through ASP.NET.</summary>
    public class Host : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public Reply Process(string verb, string page, string query, List<string[]> headers, string contentType, byte[] body)
        {
            var request = new Request(verb, page, query, headers, contentType, body);
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne();
            return request.Reply;
        }
    }

    internal class Request : SimpleWorkerRequest
    {
        private readonly string _verb, _contentType;
        private readonly List<string[]> _headers;
        private readonly byte[] _body;
        public readonly Reply Reply = new Reply();
        public readonly ManualResetEvent Done = new ManualResetEvent(false);

        public Request(string verb, string page, string query, List<string[]> headers, string contentType, byte[] body)
            : base(page, query, TextWriter.Null)
        {
            _verb = verb;
            _headers = headers;
            _contentType = contentType;
            _body = body;
        }

        public override string GetHttpVerbName() { return _verb; }

        public override string GetKnownRequestHeader(int index)
        {
            switch (index)
            {
                case HeaderContentType: return _contentType;
                case HeaderContentLength: return _body.Length.ToString();
                default:
                    string[] header = _headers.Find(h => GetKnownRequestHeaderIndex(h[0]) == index);
                    return header == null ? null : header[1];
            }
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            return _headers.FindAll(h => GetKnownRequestHeaderIndex(h[0]) < 0).ToArray();
        }

        public override byte[] GetPreloadedEntityBody() { return _body; }

        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            Reply.Status = statusCode;
            Reply.StatusText = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            Reply.Headers.Add(new[] { GetKnownResponseHeaderName(index), value });
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            Reply.Headers.Add(new[] { name, value });
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            Reply.Body.Write(data, 0, length);
        }

        public override void EndOfRequest()
        {
            Done.Set();
        }
    }
}
