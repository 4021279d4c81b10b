/*
 * Exercises the TVAN.Common helpers and the CommonLog NLog wrapper. It reads an .xlsx built on the
 * spot with the Open XML SDK, checks thousands grouping, and logs under each Debug_Mode. Inside
 * real ASP.NET pages served by AspNetSite, it runs the session helper, the alert script from
 * Config.Message, and the executor classes reached through reflection. The web service test points
 * ServiceFromBank at the repository's stubs/WS_BankTransactionsLog site on a free port. Temporary
 * folders come from TestCerts.TempDir and end in a separator, so file names are appended by plain
 * concatenation.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using CommonLog;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using NLog;
using NLog.Targets;
using TVAN.Common;
using Xunit;

public class CommonTests
{
    [Fact]
    public void ExcelUtility_reads_cells_of_the_active_sheet()
    {
        string path = TestCerts.TempDir() + "a.xlsx";
        using (var doc = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
        {
            WorkbookPart wb = doc.AddWorkbookPart();
            // The shared string table holds a single entry, and each A1 refers to it by index 0.
            wb.AddNewPart<SharedStringTablePart>().SharedStringTable = new SharedStringTable(new SharedStringItem(new Text("Mã số thuế")));
            var sheets = new Sheets();
            // ActiveTab = 1 makes the second sheet active, so the reads below must come from S2.
            // Its C1 is "2" + "500000.5" = 2500000.5, whereas S1 would give 1500000.5.
            wb.Workbook = new Workbook(new BookViews(new WorkbookView { ActiveTab = 1 }), sheets);
            foreach (string value in new[] { "1", "2" })
            {
                var ws = wb.AddNewPart<WorksheetPart>();
                ws.Worksheet = new Worksheet(new SheetData(new Row(
                    new Cell { CellReference = "A1", DataType = CellValues.SharedString, CellValue = new CellValue("0") },
                    new Cell { CellReference = "C1", CellValue = new CellValue(value + "500000.5") })));
                sheets.Append(new Sheet { Id = wb.GetIdOfPart(ws), SheetId = uint.Parse(value), Name = "S" + value });
            }
        }
        var excel = new ExcelUtility(path);
        Assert.Equal("Mã số thuế", excel.GetValue(1, 1));
        // C1 has no data type, so its value comes back as a double rather than as text.
        Assert.Equal(2500000.5, excel.GetValue(1, 3));
        // The row has no B1 cell, which reads as null rather than as an empty string.
        Assert.Null(excel.GetValue(1, 2));
        excel.Close();
        // A missing file makes the constructor itself fail.
        Assert.ThrowsAny<Exception>(() => new ExcelUtility(path + ".missing"));
    }

    [Theory]
    [InlineData("1005000", "1.005.000")]
    [InlineData("5", "5")]
    [InlineData("abc", "abc")]
    public void StrHandle_ValueFormat_groups_thousands_with_dots(string value, string expected)
    {
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        // The culture is set to en-US and then restored, so the dots must come from ValueFormat
        // and not from the machine's number format.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
        try { Assert.Equal(expected, StrHandle.ValueFormat(value)); }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
    }

    // Runs the logger in a new application domain whose configuration file sets Debug_Mode, so
    // NLogLogger reads it as it would in a program.
    static string[] LogWithDebugMode(string debugMode)
    {
        string conf = TestCerts.TempDir() + "app.config";
        File.WriteAllText(conf, "<configuration><appSettings><add key=\"Debug_Mode\" value=\"" + debugMode + "\" /></appSettings></configuration>");
        // A new domain is needed because the configuration file is fixed per domain, and
        // NLogLogger reads Debug_Mode from it. ApplicationBase stays the test folder so that the
        // same assemblies load there.
        var domain = AppDomain.CreateDomain("nlog", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = conf });
        // WriteLogs runs inside the new domain and hands its lines back through SetData and
        // GetData; a string array crosses the domain boundary by value.
        domain.DoCallBack(WriteLogs);
        return (string[])domain.GetData("logs");
    }

    static void WriteLogs()
    {
        // MemoryTarget keeps each line as level|message, the same form the expected arrays use.
        var target = new MemoryTarget { Layout = "${level}|${message}" };
        var config = new NLog.Config.LoggingConfiguration();
        config.AddRuleForAllLevels(target);
        // The logger built here replaces NLogLogger.Logger only in the new domain, so the test's
        // own domain is unaffected.
        NLogLogger.Logger = new LogFactory(config).GetLogger("tvan");
        NLogLogger.Info("x");
        NLogLogger.InfoAlways("m {0}");
        NLogLogger.InfoFormat("p {0}");
        NLogLogger.Fatal("f");
        AppDomain.CurrentDomain.SetData("logs", target.Logs.ToArray());
    }

    [Theory]
    [InlineData("debug", true)]
    [InlineData("RELEASE", false)]
    public void NLogLogger_Info_logs_only_in_debug_mode(string debugMode, bool logged)
    {
        // The InfoAlways, InfoFormat and Fatal lines appear under either mode.
        var expected = new[] { "Info|m {0}", "Info|p 1", "Fatal|f" };
        if (logged)
            expected = new[] { "Info|CommonTests.WriteLogs:\tx" }.Concat(expected).ToArray();
        Assert.Equal(expected, LogWithDebugMode(debugMode));
    }

    [Fact]
    public void SessionUtility_and_Config_Message_work_in_a_page()
    {
        string site = TestCerts.TempDir();
        Directory.CreateDirectory(site + "bin");
        File.Copy(typeof(SessionUtility).Assembly.Location, site + "bin/TVAN.dll");
        // The host compiles the page from source and finds TVAN.dll in its bin folder. Calling
        // SetValue twice on one key must keep the last value, and after Remove the key reads back
        // as nothing.
        File.WriteAllText(site + "Default.aspx", @"<%@ Page Language=""C#"" %>
<script runat=""server"">
protected void Page_Load(object sender, EventArgs e) {
    var s = new TVAN.Common.SessionUtility();
    s.SetValue(""k"", ""v1""); s.SetValue(""k"", ""v2"");
    string v = s.GetValue(""k""); s.Remove(""k"");
    Response.Write(""["" + v + ""|"" + s.GetValue(""k"") + ""]"");
    TVAN.Common.Config.Message(this, ""Sai mật khẩu 'x'"", ""Lỗi"");
    TVAN.Common.Config.Message(this, ""second"", """");
}
</script>
<html><body><form runat=""server""><asp:ScriptManager runat=""server"" /></form></body></html>", Encoding.UTF8);
        int port = AspNetSite.FreePort();
        using (new AspNetSite(port, "/", site))
        {
            string page = new WebClient { Encoding = Encoding.UTF8 }.DownloadString($"http://127.0.0.1:{port}/Default.aspx");
            // StartsWith works because Response.Write output comes before the page markup.
            Assert.StartsWith("[v2|]", page);
            Assert.Contains("alert('Sai mật khẩu \\u0027x\\u0027', 'Lỗi');", page);
            // Only the first Message reaches the page; the second one, with an empty third
            // argument, is not rendered.
            Assert.DoesNotContain("second", page);
        }
    }

    // A failing page event handler, or traced procedure, throws to its caller, also outside debug mode.
    [Fact]
    public void Executor_and_tracer_pass_failures_on_in_a_page()
    {
        string site = TestCerts.TempDir();
        Directory.CreateDirectory(site + "bin");
        foreach (string dll in new[] { typeof(SessionUtility).Assembly.Location, typeof(Logger).Assembly.Location })
            File.Copy(dll, site + "bin/" + Path.GetFileName(dll));
        File.WriteAllText(site + "web.config", "<configuration><appSettings><add key=\"Debug_Mode\" value=\"RELEASE\" /></appSettings></configuration>");
        // The executor types are not public, so the page builds them through reflection with
        // non-public constructors. The executor gets the failing procedure; the tracer gets it
        // plus a null second argument. A TargetInvocationException that carries the original
        // message shows the failure reached the caller.
        File.WriteAllText(site + "Default.aspx", @"<%@ Page Language=""C#"" %>
<script runat=""server"">
protected void Page_Load(object sender, EventArgs e) {
    TVAN.Common.Procedure fail = () => { throw new InvalidOperationException(""lỗi""); };
    var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
    foreach (var run in new[] { new object[] { ""WebFormEventHandlerExecutor"", ""ExecuteWebFormEventHandler"", fail }, new object[] { ""InOutTracer"", ""TraceInOut"", fail, null } }) {
        Type type = typeof(TVAN.Common.Procedure).Assembly.GetType(""TVAN.Common."" + run[0]);
        object executor = Activator.CreateInstance(type, flags, null, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Skip(run, 2)), null);
        try { type.GetMethod((string)run[1], flags).Invoke(executor, null); Response.Write(""[ok]""); }
        catch (System.Reflection.TargetInvocationException ex) { Response.Write(""["" + ex.InnerException.Message + ""]""); }
    }
}
</script>", Encoding.UTF8);
        int port = AspNetSite.FreePort();
        using (new AspNetSite(port, "/", site))
            Assert.StartsWith("[lỗi][lỗi]", new WebClient { Encoding = Encoding.UTF8 }.DownloadString($"http://127.0.0.1:{port}/Default.aspx"));
    }

    [Fact]
    public void ServiceFromBank_gets_transactions_between_dates()
    {
        int port = AspNetSite.FreePort();
        using (new AspNetSite(port, "/WS_BankTransactionsLog", AspNetSite.RepoFolder("stubs/WS_BankTransactionsLog")))
        {
            var service = new ServiceFromBank { Timeout = 60000 };
            // The generated proxy's default URL uses port 52346; only the port is swapped, so the
            // service path stays as generated.
            service.Url = service.Url.Replace(":52346/", $":{port}/");
            // The two date arguments are written in different formats and must both be accepted;
            // this range returns the first two transactions.
            DataSet ds = service.GetTransaction("2024-03-01", "31/03/2024");
            Assert.Equal(new[] { "GD0001", "GD0002" }, ds.Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["TransactionId"]));

            DataSet async = null;
            Exception error = null;
            var done = new ManualResetEventSlim();
            // The handler reads Error before Result, since reading Result when Error is set
            // throws. done is set in every case so that the wait below ends.
            service.GetTransactionCompleted += (s, e) => { error = e.Error; if (e.Error == null) async = e.Result; done.Set(); };
            // This range overlaps the first one by its later transaction, so the result is GD0002
            // and GD0003.
            service.GetTransactionAsync("2024-03-02", "2024-04-30");
            Assert.True(done.Wait(60000));
            Assert.Null(error);
            Assert.Equal(new[] { "GD0002", "GD0003" }, async.Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["TransactionId"]));
        }
    }
}
