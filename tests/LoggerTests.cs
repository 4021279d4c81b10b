/*
 * Tests of TELLAREX.LOGGER's Logger with log4net. Each case copies the logger, log4net and test
 * DLLs into a fresh temp folder, optionally seeds a log4netConf.xml there, and runs WriteLogs in a
 * new application domain based on that folder. It then checks the files left behind. With no
 * configuration, a default one and the VNLogs files must appear and no event may stay in memory;
 * an existing configuration must be used as written.
 */
using System;
using System.IO;
using System.Linq;
using log4net;
using log4net.Appender;
using TELLAREX.LOGGER;
using Xunit;

public class LoggerTests
{
    // Each case runs the logger in a new application domain based in its own folder, so its static
    // constructor runs again and writes beside that copy of the DLL.
    private static string RunLogger(string existingConf)
    {
        int held;
        return RunLogger(existingConf, out held);
    }

    private static string RunLogger(string existingConf, out int held)
    {
        var dir = TestCerts.TempDir();
        // Tests.dll is copied as well, because the new domain must load the type that holds
        // WriteLogs.
        foreach (var dll in new[] { "TELLAREX.LOGGER.dll", "log4net.dll", "Tests.dll" })
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dll), Path.Combine(dir, dll));
        if (existingConf != null)
            File.WriteAllText(Path.Combine(dir, "log4netConf.xml"), existingConf);
        var domain = AppDomain.CreateDomain("logger", null, new AppDomainSetup { ApplicationBase = dir });
        // WriteLogs runs inside the new domain, so its count comes back through SetData/GetData
        // under "held" before the domain is unloaded.
        domain.DoCallBack(WriteLogs);
        held = (int)domain.GetData("held");
        AppDomain.Unload(domain);
        return dir;
    }

    private static void WriteLogs()
    {
        Logger.LogInfo("thông tin 1");
        Logger.LogErr("lỗi 2");
        var root = ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository(typeof(Logger).Assembly)).Root;
        // held is the total number of events kept by all MemoryAppenders on the root logger of the
        // Logger assembly's repository.
        AppDomain.CurrentDomain.SetData("held", root.Appenders.OfType<MemoryAppender>().Sum(m => m.GetEvents().Length));
    }

    [Fact]
    public void LogInfoLogErr_WriteConfAndLogFiles()
    {
        int held;
        var dir = RunLogger(null, out held);
        Assert.Contains("VNLogError", File.ReadAllText(Path.Combine(dir, "log4netConf.xml")));
        var info = File.ReadAllText(Path.Combine(dir, "VNLogs", "VNLog.txt"));
        Assert.Contains("INFO  VNLog - thông tin 1", info);
        Assert.Contains("ERROR VNLog - lỗi 2", info);
        Assert.Contains("[" + Environment.MachineName + "]", info);
        var err = File.ReadAllText(Path.Combine(dir, "VNLogs", "VNLogError.txt"));
        Assert.Contains("ERROR VNLogError - lỗi 2", err);
        Assert.DoesNotContain("thông tin 1", err);
        // ConfigMyLog's code configuration adds a rolling file on the root.
        Assert.Contains("INFO  VNLog - thông tin 1", File.ReadAllText(Path.Combine(dir, "VNLogs", "Log.txt")));
        // and keeps no event in memory, where nothing would read or clear it
        Assert.Equal(0, held);
    }

    [Fact]
    public void ExistingConf_LeftAlone()
    {
        const string conf = "<log4net><appender name=\"A\" type=\"log4net.Appender.FileAppender\"><file value=\"own.txt\" />"
            + "<layout type=\"log4net.Layout.PatternLayout\"><conversionPattern value=\"%logger %message%newline\" /></layout></appender>"
            + "<logger name=\"VNLogError\"><appender-ref ref=\"A\" /></logger></log4net>";
        var dir = RunLogger(conf);
        Assert.Equal(conf, File.ReadAllText(Path.Combine(dir, "log4netConf.xml")));
        // The own configuration routes only the VNLogError logger to own.txt with the pattern
        // "%logger %message", so the error call gives exactly one line and the info message leaves
        // no trace there.
        Assert.Equal("VNLogError lỗi 2" + Environment.NewLine, File.ReadAllText(Path.Combine(dir, "own.txt")));
        // No default VNLogs file is created when a configuration already exists.
        Assert.False(File.Exists(Path.Combine(dir, "VNLogs", "VNLog.txt")));
    }
}
