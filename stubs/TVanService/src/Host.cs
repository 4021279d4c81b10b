// Stand-in T-VAN service: starts its site (Service.asmx, web.config, bin/) under Mono's ASP.NET
// (System.Web) on an HttpListener. xsp4 4.2, the packaged host, no longer starts on Mono 6.8: its
// classes use Mono.Security.Protocol.Tls, which that Mono.Security no longer has.
// Usage: mono bin/TVanService.exe --port N [--address 127.0.0.1] [--root DIR]   (DIR defaults to bin/..)
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace TVanService
{
    public class Host : MarshalByRefObject
    {
        static void Main(string[] args)
        {
            Func<string, string, string> arg = (name, dflt) =>
            {
                int i = Array.IndexOf(args, name);
                return i >= 0 && i + 1 < args.Length ? args[i + 1] : dflt;
            };
            string root = Path.GetFullPath(arg("--root", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..")));
            string prefix = "http://" + arg("--address", "127.0.0.1") + ":" + arg("--port", "8080") + "/";
            var host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", root);
            host.Start(prefix);
            Console.WriteLine("Listening on " + prefix + "Service.asmx");
            Thread.Sleep(Timeout.Infinite);
        }

        HttpListener listener;

        public override object InitializeLifetimeService() { return null; }

        public void Start(string prefix)
        {
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => HttpRuntime.ProcessRequest(new Request(ctx)));
                }
            }) { IsBackground = true }.Start();
        }
    }

    // One HttpListener request handed to ASP.NET; the response is buffered and sent at the end.
    class Request : HttpWorkerRequest
    {
        readonly HttpListenerContext ctx;
        readonly byte[] body;
        readonly MemoryStream output = new MemoryStream();

        public Request(HttpListenerContext ctx)
        {
            this.ctx = ctx;
            var ms = new MemoryStream();
            ctx.Request.InputStream.CopyTo(ms);
            body = ms.ToArray();
        }

        public override string GetUriPath() { return ctx.Request.Url.AbsolutePath; }
        public override string GetQueryString() { return ctx.Request.Url.Query.TrimStart('?'); }
        public override string GetRawUrl() { return ctx.Request.RawUrl; }
        public override string GetHttpVerbName() { return ctx.Request.HttpMethod; }
        public override string GetHttpVersion() { return "HTTP/" + ctx.Request.ProtocolVersion; }
        public override string GetRemoteAddress() { return ctx.Request.RemoteEndPoint.Address.ToString(); }
        public override int GetRemotePort() { return ctx.Request.RemoteEndPoint.Port; }
        public override string GetLocalAddress() { return ctx.Request.LocalEndPoint.Address.ToString(); }
        public override int GetLocalPort() { return ctx.Request.LocalEndPoint.Port; }
        public override string GetAppPath() { return HttpRuntime.AppDomainAppVirtualPath; }
        public override string GetAppPathTranslated() { return HttpRuntime.AppDomainAppPath; }
        public override string GetFilePath() { return GetUriPath(); }
        public override string GetFilePathTranslated() { return MapPath(GetUriPath()); }
        public override string GetPathInfo() { return ""; }
        public override string MapPath(string path) { return Path.Combine(HttpRuntime.AppDomainAppPath, path.TrimStart('/')); }
        public override string GetKnownRequestHeader(int index) { return ctx.Request.Headers[GetKnownRequestHeaderName(index)]; }
        public override string GetUnknownRequestHeader(string name) { return ctx.Request.Headers[name]; }
        public override string[][] GetUnknownRequestHeaders()
        {
            return ctx.Request.Headers.AllKeys.Where(k => GetKnownRequestHeaderIndex(k) < 0)
                .Select(k => new[] { k, ctx.Request.Headers[k] }).ToArray();
        }
        public override byte[] GetPreloadedEntityBody() { return body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

        public override void SendStatus(int statusCode, string statusDescription) { ctx.Response.StatusCode = statusCode; }
        public override void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); }
        public override void SendUnknownResponseHeader(string name, string value)
        {
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) ctx.Response.ContentType = value;
            else if (!name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) && !name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                ctx.Response.AddHeader(name, value);
        }
        public override void SendResponseFromMemory(byte[] data, int length) { output.Write(data, 0, length); }
        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var f = File.OpenRead(filename))
            {
                f.Seek(offset, SeekOrigin.Begin);
                var buf = new byte[length < 0 ? f.Length - offset : length];
                output.Write(buf, 0, f.Read(buf, 0, buf.Length));
            }
        }
        public override void SendResponseFromFile(IntPtr handle, long offset, long length) { throw new NotSupportedException(); }
        public override void FlushResponse(bool finalFlush) { }
        public override void EndOfRequest()
        {
            ctx.Response.ContentLength64 = output.Length;
            output.WriteTo(ctx.Response.OutputStream);
            ctx.Response.Close();
        }
    }
}
