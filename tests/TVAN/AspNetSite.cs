// Runs the xsp4 stand-in (stubs/AspNetHost) on 127.0.0.1 for a test and stops it on Dispose.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

sealed class AspNetSite : IDisposable
{
    /// <summary>
    /// The host process; Dispose closes its standard input and then waits for it to exit.
    /// </summary>
    readonly Process process;

    public AspNetSite(int port, string vpath, string folder)
    {
        string host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AspNetHost.exe");
        process = Process.Start(new ProcessStartInfo("mono", $"\"{host}\" {port} {vpath} \"{folder}\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
        });
        // The host must print 'ready' as its first line. Any other first line, or none within 60
        // seconds, stops the host and throws.
        Task<string> ready = process.StandardOutput.ReadLineAsync();
        if (!ready.Wait(TimeSpan.FromSeconds(60)) || ready.Result != "ready")
        {
            Dispose();
            throw new TimeoutException("AspNetHost did not start");
        }
    }

    public static int FreePort()
    {
        // Binding to port 0 lets the system pick a free loopback port. The listener is stopped
        // straight away so that the host can bind the same port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // The repository's folder of that name (tests run from tests/bin/...).
    public static string RepoFolder(string relative)
    {
        // Walks up from the base directory to the file system root; the first ancestor that
        // contains relative is used.
        for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, relative)))
                return Path.Combine(dir.FullName, relative);
        throw new DirectoryNotFoundException(relative);
    }

    public void Dispose()
    {
        // An IOException from closing, such as when the pipe is already broken, is ignored, and
        // the 10-second wait still runs.
        try { process.StandardInput.Close(); } catch (IOException) { }
        if (!process.WaitForExit(10000))
            process.Kill();
        process.Dispose();
    }
}
