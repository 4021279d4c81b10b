// Stand-in for Mono's xsp4, whose Debian build (4.2) stops at start on Mono 6.8 (it needs TLS types
// that Mono.Security no longer has). Serves one ASP.NET application folder over HTTP on 127.0.0.1
// through System.Web's own hosting (ApplicationHost, HttpRuntime), so .asmx/.aspx run as under xsp4.
//   mono AspNetHost.exe <port> <virtual path> <folder>
// Prints "ready" once listening; stops when its standard input closes or a line is entered.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace AspNetHost
{
    public class Program
    {
        static void Main(string[] args)
        {
            // The arguments are positional and unchecked, so a missing one throws an
            // IndexOutOfRangeException, unlike xsp4, which takes named options and falls back to
            // defaults.
            string dir = Path.GetFullPath(args[2]);
            // The host type is loaded in the application's domain, which looks in its bin folder.
            Directory.CreateDirectory(Path.Combine(dir, "bin"));
            string self = typeof(Program).Assembly.Location;
            File.Copy(self, Path.Combine(dir, "bin", Path.GetFileName(self)), true);
            var host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), args[1], dir);
            host.Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("ready");
            Console.In.ReadLine();
            host.Stop();
        }
    }

    public class Host : MarshalByRefObject
    {
        HttpListener listener;

        public override object InitializeLifetimeService() { return null; }

        public void Start(int port, string vpath)
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + vpath.TrimEnd('/') + "/");
            listener.Prefixes.Add("http://localhost:" + port + vpath.TrimEnd('/') + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                    ThreadPool.QueueUserWorkItem(_ => HttpRuntime.ProcessRequest(new WorkerRequest(ctx)));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { listener.Stop(); }
    }

    class WorkerRequest : SimpleWorkerRequest
    {
        readonly HttpListenerContext ctx;
        readonly byte[] body;

        public WorkerRequest(HttpListenerContext ctx)
            : base(ctx.Request.Url.AbsolutePath.Substring(HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/').Length).TrimStart('/'),
                   ctx.Request.Url.Query.TrimStart('?'), TextWriter.Null)
        {
            this.ctx = ctx;
            var ms = new MemoryStream();
            ctx.Request.InputStream.CopyTo(ms);
            body = ms.ToArray();
        }

        public override string GetHttpVerbName() { return ctx.Request.HttpMethod; }
        public override string GetRemoteAddress() { return ctx.Request.RemoteEndPoint.Address.ToString(); }
        public override string GetKnownRequestHeader(int index) { return ctx.Request.Headers[GetKnownRequestHeaderName(index)]; }
        public override string GetUnknownRequestHeader(string name) { return ctx.Request.Headers[name]; }
        public override string[][] GetUnknownRequestHeaders()
        {
            var list = new System.Collections.Generic.List<string[]>();
            foreach (string name in ctx.Request.Headers)
                if (GetKnownRequestHeaderIndex(name) < 0)
                    list.Add(new[] { name, ctx.Request.Headers[name] });
            return list.ToArray();
        }
        public override byte[] GetPreloadedEntityBody() { return body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override void SendStatus(int statusCode, string statusDescription)
        {
            ctx.Response.StatusCode = statusCode;
            ctx.Response.StatusDescription = statusDescription;
        }
        public override void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); }
        public override void SendUnknownResponseHeader(string name, string value)
        {
            if (name == "Content-Length") return;
            if (name == "Content-Type") ctx.Response.ContentType = value;
            else ctx.Response.AddHeader(name, value);
        }
        public override void SendResponseFromMemory(byte[] data, int length) { ctx.Response.OutputStream.Write(data, 0, length); }
        public override void FlushResponse(bool finalFlush) { ctx.Response.OutputStream.Flush(); }
        public override void EndOfRequest() { ctx.Response.Close(); }
    }
}
