/*
 * Drives ProductAdapter end to end: each test scans, picks findings by Category or Path, runs
 * tools by id, and checks results, written files, or files the tests read from the STUBS_STATE
 * folder. Every instance points XDG_DATA_HOME and STUBS_STATE at fresh temporary folders, and the
 * static constructor points HOME at one for the whole run, so reports land in a per-test data
 * folder and certificates added to CurrentUser stores stay out of the real profile. Loopback TCP
 * listeners on OS-chosen ports serve as the endpoints that the scan and network tools probe.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ServerForgeUltimate;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace Tests;
/// <summary>
/// Each test gets its own data folder and stand-in state, and the run its own certificate stores
/// under HOME; the process-wide variables are why the tests run one at a time.
/// </summary>
public sealed class JobTests
{
    /// <summary>
    /// xUnit creates one instance per test, so these initializers give every test new folders, and
    /// they set the variables before any adapter call can read them.
    /// </summary>
    readonly string data = Temp("XDG_DATA_HOME"), state = Temp("STUBS_STATE");
    readonly ProductAdapter adapter = new();
    readonly ForgeSettings settings = new();
    /// <summary>
    /// Runs once, before any instance exists, so the CurrentUser certificate stores are shared by
    /// all tests in the run; tests use distinct subject names to tell their certificates apart.
    /// </summary>
    static JobTests() => Temp("HOME");
    /// <summary>
    /// The variable is process-wide, so it stays set for all later code in this process.
    /// </summary>
    static string Temp(string variable) { var path = Directory.CreateTempSubdirectory().FullName; Environment.SetEnvironmentVariable(variable, path); return path; }
    /// <summary>
    /// Port 0 lets the OS pick a free port, which is returned for building endpoint strings. The
    /// accept loop keeps running in the background and serves each client on its own task,
    /// disposing the client when serve finishes.
    /// </summary>
    static int Listen(Func<Stream, Task> serve)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () => { while (true) { var client = await listener.AcceptTcpClientAsync(); _ = Task.Run(async () => { using (client) await serve(client.GetStream()); }); } });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
    /// <summary>Answers 200 on "/" and 404 on any other path.</summary>
    static int Http() => Listen(async stream =>
    {
        var reader = new StreamReader(stream);
        var request = await reader.ReadLineAsync();
        // Discards header lines up to the blank line that ends them, or end of stream where null
        // fails the pattern, so the reply goes out only after the whole request is read.
        while (await reader.ReadLineAsync() is { Length: > 0 }) { }
        // Only the request line decides: " / " with spaces on both sides matches "GET / HTTP/1.1"
        // but not "GET /missing HTTP/1.1". An empty body with Connection: close lets the client
        // finish when the stream closes.
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {(request!.Contains(" / ") ? "200 OK" : "404 Not Found")}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
    });
    /// <summary>
    /// Gets a port from the OS and releases it at once, so a connection to it is expected to be
    /// refused.
    /// </summary>
    static int Refused() { var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port; }
    static X509Certificate2 Certificate(string name, int days)
    {
        using var key = RSA.Create(2048);
        // Validity starts one day before the earlier of now and the expiry, so the start always
        // precedes the end: days = -1 gives now-2 to now-1, already expired; days = 12 gives now-1
        // to now+12.
        return new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(Math.Min(days, 0) - 1), DateTimeOffset.Now.AddDays(days));
    }
    static X509Certificate2 AddCertificate(string store, string name, int days)
    {
        // Fully qualified because both imported namespaces declare an X509Store; this opens the
        // framework store by name directly, without the LocalMachine mapping, and ReadWrite is
        // required for Add.
        using var s = new System.Security.Cryptography.X509Certificates.X509Store(store, StoreLocation.CurrentUser);
        s.Open(OpenFlags.ReadWrite);
        var cert = Certificate(name, days);
        s.Add(cert);
        return cert;
    }
    /// <summary>
    /// Endpoints is set on the same settings object that Run passes, so it holds for every later
    /// tool call in the test; a call with no argument clears it. Any scan error fails the test.
    /// </summary>
    async Task<List<Finding>> Scan(string endpoints = "") { settings.Endpoints = endpoints; var snapshot = await adapter.ScanAsync(settings); Assert.Null(snapshot.Error); return snapshot.Findings; }
    /// <summary>
    /// Keeps scan order, so index 0 is the first endpoint in the string.
    /// </summary>
    async Task<Finding[]> Endpoints(string endpoints) => (await Scan(endpoints)).Where(f => f.Category == "Endpoints").ToArray();
    Task<ToolResult> Run(string id, Finding? selected = null) => adapter.RunAsync(id, selected, settings);
    /// <summary>
    /// Writes a one-line, pipe-separated log file named after the channel into the state folder;
    /// the tests expect one System entry of level Error to count as one Review event.
    /// </summary>
    void Log(string name, string level) => File.WriteAllText(Path.Combine(state, name + ".log"), $"2026-12-18T02:00:00|{level}|Disk|7|The device has a bad block.\n");
    async Task<bool> Opened(string what)
    {
        var path = Path.Combine(state, "opened");
        // Polls up to 50 times at 100 ms, about five seconds, since the record may appear after
        // the tool returns; the final read throws if the file never appeared.
        for (var i = 0; i < 50 && !(File.Exists(path) && File.ReadAllText(path).Contains(what)); i++) await Task.Delay(100);
        return File.ReadAllText(path).Contains(what);
    }
    [Fact]
    public async Task Console_start_lists_tools_asks_before_changing_and_reports_failures()
    {
        // FindIndex gives -1 when no row matches, so +1 yields the one-based number the console
        // expects, and a missing Spooler row becomes 0, which the console treats as no selection.
        var spooler = (await Scan()).FindIndex(f => f.Path == "Spooler") + 1;
        var output = new StringWriter();
        Console.SetOut(output);
        // Exercises each branch in turn: the tool list, an unknown id, a service tool given row 1
        // (the Host row, not a service), a confirming tool answered n, and a confirmed stop of
        // Spooler. Input after quit is never read, so "nonsense 2" must not add a second Unknown
        // tool failure.
        Console.SetIn(new StringReader($"tools\nnonsense\nservice-config 1\nschedule-restart\nn\nstop-service {spooler}\ny\nquit\nnonsense 2\n"));
        await Program.Main();
        var text = output.ToString();
        Assert.StartsWith(adapter.Brand, text);
        Assert.Contains(adapter.InventoryTitle, text);
        Assert.Contains("  1. [Info] Host | Machine", text);
        foreach (var t in adapter.Tools) Assert.Contains($"\n{t.Id}", text);
        Assert.Contains("\nstart-service [confirm] [admin]: Start selected service.", text);
        Assert.Contains("\ncancel-shutdown [admin]: Cancel", text);
        Assert.Contains("FAILED: Select a service first.", text);
        Assert.Contains("Schedule local restart in 60 seconds? (y/N)", text);
        // The declined schedule-restart must leave no shutdown file in the state folder.
        Assert.False(File.Exists(Path.Combine(state, "shutdown")));
        Assert.Contains("Stop selected service? (y/N) OK: sc.exe completed.\nSERVICE_NAME: Spooler", text);
        Assert.Single(text.Split('\n'), l => l.Contains("FAILED: Unknown tool."));
    }
    [Fact]
    public async Task Scan_rates_each_part()
    {
        Log("System", "Error");
        // soon.test expires in 12 days and is expected as Review; gone.test expired a day ago in
        // the store used for LocalMachine My and is expected as Critical.
        AddCertificate("My", "soon.test", 12);
        AddCertificate("LocalMachine.My", "gone.test", -1);
        settings.Root = Directory.CreateTempSubdirectory().FullName;
        // The manifest sits two folders below Root, so the scan is expected to search subfolders;
        // deleting it later turns the Backup row from OK to Review.
        var manifest = Directory.CreateDirectory(Path.Combine(settings.Root, "2026", "12")).FullName + "/backupforge-manifest.json";
        File.WriteAllText(manifest, "{}");
        int http = Http(), refused = Refused();
        // Semicolon-separated with spaces; the expected ratings in order are OK for the root URL,
        // Review for the 404 path, Critical for the refused URL, OK for the listening host:port
        // and Critical for the refused one.
        var rows = await Scan($"http://127.0.0.1:{http}/; http://127.0.0.1:{http}/missing; http://127.0.0.1:{refused}/; localhost:{http}; 127.0.0.1:{refused}");
        Assert.Contains(rows, f => f.Category == "CPU" && f.Value.EndsWith('%'));
        Assert.Contains(rows, f => f.Category == "Memory" && f.Value.Contains("% used"));
        Assert.Contains(rows, f => f.Path == "Spooler" && f.Status == "OK" && f.Severity == "Normal");
        Assert.Contains(rows, f => f.Path == "EventLog" && f.Severity == "Info");
        Assert.Contains(rows, f => f.Category == "Events" && f.Value == "1" && f.Severity == "Review");
        Assert.Contains(rows, f => f.Name == "soon.test" && f.Status == "Review" && f.Details.StartsWith("CurrentUser"));
        Assert.Contains(rows, f => f.Name == "gone.test" && f.Status == "Critical" && f.Details.StartsWith("LocalMachine"));
        Assert.Contains(rows, f => f.Category == "Backup" && f.Status == "OK" && f.Path == manifest);
        Assert.Equal(["OK", "Review", "Critical", "OK", "Critical"], rows.Where(f => f.Category == "Endpoints").Select(f => f.Status));
        File.Delete(manifest);
        Assert.Contains(await Scan(), f => f.Category == "Backup" && f.Status == "Review");
    }
    [Fact]
    public async Task Service_tools_change_the_state_and_refuse_protected_services_and_other_selections()
    {
        var rows = await Scan();
        Finding Service(string name) => rows.Single(f => f.Category == "Services" && f.Path == name);
        // Start and restart must leave RUNNING and stop STOPPED; the restart of wuauserv reports
        // 1062, the stop of EventLog is blocked, and the rescan at the end confirms each final
        // state.
        Assert.True((await Run("start-service", Service("MSSQLSERVER"))).Success);
        Assert.True((await Run("stop-service", Service("Spooler"))).Success);
        Assert.Contains("RUNNING", (await Run("restart-service", Service("W3SVC"))).Output);
        Assert.Contains("1062", (await Run("restart-service", Service("wuauserv"))).Output);
        Assert.Equal("Protected/core service action blocked.", (await Run("stop-service", Service("EventLog"))).Message);
        Assert.Equal("Select a service first.", (await Run("start-service")).Message);
        // rows[0] is the Host row, so a finding from another category counts as no service
        // selection.
        Assert.Equal("Select a service first.", (await Run("stop-service", rows[0])).Message);
        rows = await Scan();
        Assert.Equal(["RUNNING", "STOPPED", "RUNNING", "STOPPED", "RUNNING"], new[] { "MSSQLSERVER", "Spooler", "W3SVC", "wuauserv", "EventLog" }.Select(n => Service(n).Value));
    }
    [Fact]
    public async Task Service_config_writes_configuration_failure_actions_dependents_and_security()
    {
        var result = await Run("service-config", (await Scan()).First(f => f.Path == "Spooler"));
        var text = File.ReadAllText(result.Output);
        Assert.Contains("BINARY_PATH_NAME", text);
        Assert.Contains("FAILURE_ACTIONS", text);
        Assert.Contains("EnumDependentServices", text);
        Assert.Contains("D:(A;", text);
    }
    [Fact]
    public async Task Ping_trace_and_tcp_test_reach_an_endpoint_by_host_name()
    {
        // endpoints[0] listens and endpoints[1] is refused; both use a host name, and the trace is
        // expected to show the resolved 127.0.0.1.
        var endpoints = await Endpoints($"localhost:{Http()}; localhost:{Refused()}");
        Assert.Contains("4 received", (await Run("ping", endpoints[0])).Output);
        Assert.Contains(" 127.0.0.1 ", (await Run("trace", endpoints[0])).Output);
        Assert.True((await Run("tcp-test", endpoints[0])).Success);
        Assert.StartsWith("TCP connection failed", (await Run("tcp-test", endpoints[1])).Message);
        Assert.Equal("Select an endpoint first.", (await Run("ping")).Message);
    }
    [Fact]
    public async Task Tls_report_reads_the_endpoint_certificate()
    {
        var cert = Certificate("localhost", 30);
        // The server only completes the handshake with the self-signed certificate and closes,
        // which is enough for the report to read the certificate.
        var port = Listen(async stream => { using var tls = new SslStream(stream); await tls.AuthenticateAsServerAsync(cert); });
        var endpoints = await Endpoints($"https://localhost:{port}/; http://127.0.0.1:{port}/");
        var result = await Run("tls-report", endpoints[0]);
        Assert.Contains("Subject: CN=localhost", result.Output);
        Assert.Contains("Thumbprint: " + cert.Thumbprint, result.Output);
        Assert.Contains("Days remaining: 30", result.Output);
        // The same TLS port given with http is still rejected: only an https endpoint qualifies.
        Assert.Equal("Select an HTTPS endpoint first.", (await Run("tls-report", endpoints[1])).Message);
    }
    [Fact]
    public async Task Open_starts_the_browser_on_a_web_endpoint_only()
    {
        var endpoints = await Endpoints($"http://127.0.0.1:{Http()}/; localhost:{Http()}");
        Assert.True((await Run("open", endpoints[0])).Success);
        // The endpoint's Path is the URL the browser is expected to receive and record.
        Assert.True(await Opened(endpoints[0].Path));
        Assert.Equal("Select an HTTP/HTTPS endpoint first.", (await Run("open", endpoints[1])).Message);
    }
    [Theory]
    [InlineData("health-report", "server-health-")]
    [InlineData("network-report", "network-")]
    public async Task Reports_write_this_machines_evidence(string id, string prefix)
    {
        // Both reports must be written under the per-test data folder and named with the report's
        // prefix; the health report names this machine, and the network report mentions loopback.
        var result = await Run(id);
        Assert.StartsWith(data, result.Output);
        Assert.StartsWith(prefix, Path.GetFileName(result.Output));
        Assert.Contains(id == "health-report" ? Environment.MachineName : "127.0.0.1", File.ReadAllText(result.Output));
    }
    [Fact]
    public async Task Event_log_tools_export_what_is_readable()
    {
        // With both channel files present the export holds both logs; removing one keeps the other
        // and records the channel error in its place; removing both makes the tool fail with a
        // message.
        Log("System", "Error");
        Log("Application", "Warning");
        var text = File.ReadAllText((await Run("collect-logs")).Output);
        Assert.Contains("Log Name: System", text);
        Assert.Contains("Log Name: Application", text);
        File.Delete(Path.Combine(state, "Application.log"));
        text = File.ReadAllText((await Run("collect-logs")).Output);
        Assert.Contains("Log Name: System", text);
        Assert.Contains("channel could not be found", text);
        File.Delete(Path.Combine(state, "System.log"));
        Assert.Equal("Windows event logs were not readable.", (await Run("collect-logs")).Message);
        // Fails while Security.log is absent yet still returns the error text as Output, then
        // succeeds once the file exists.
        var failed = await Run("collect-security-log");
        Assert.False(failed.Success);
        Assert.Contains("channel could not be found", failed.Output);
        Log("Security", "Information");
        Assert.Contains("Log Name: Security", File.ReadAllText((await Run("collect-security-log")).Output));
    }
    [Fact]
    public async Task Certificate_report_lists_the_stores_certificates()
    {
        // Added to the store used for LocalMachine My, the certificate must appear in the JSON
        // report by name and thumbprint.
        var cert = AddCertificate("LocalMachine.My", "report.test", 90);
        var json = File.ReadAllText((await Run("certificate-report")).Output);
        Assert.Contains("\"Name\": \"report.test\"", json);
        Assert.Contains(cert.Thumbprint, json);
    }
    [Fact]
    public async Task Incident_pack_zips_health_network_and_events()
    {
        Log("System", "Error");
        using var zip = ZipFile.OpenRead((await Run("incident-pack")).Output);
        // Order sorts the entry names, so the check does not depend on write order; exactly these
        // two entries are expected.
        Assert.Equal(["health-network.txt", "system-events.txt"], zip.Entries.Select(e => e.FullName).Order());
        Assert.Contains("Level: Error", new StreamReader(zip.GetEntry("system-events.txt")!.Open()).ReadToEnd());
    }
    [Fact]
    public async Task Shutdown_tools_schedule_once_and_cancel_what_is_pending()
    {
        // After a successful schedule a second one must not go through, and its output carries
        // (1190); cancel then succeeds once, and with nothing left the next cancel's output
        // carries (1116).
        Assert.True((await Run("schedule-restart")).Success);
        Assert.Contains("(1190)", (await Run("schedule-shutdown")).Output);
        Assert.True((await Run("cancel-shutdown")).Success);
        Assert.Contains("(1116)", (await Run("cancel-shutdown")).Output);
    }
    [Theory]
    [InlineData("open-services", "services.msc")]
    [InlineData("open-events", "eventvwr.msc")]
    [InlineData("open-performance", "perfmon.msc")]
    [InlineData("open-resources", "resmon.exe")]
    public async Task Console_tools_open_their_console(string id, string console)
    {
        // Each console tool must succeed and leave its console's file name in the opened record.
        Assert.True((await Run(id)).Success);
        Assert.True(await Opened(console));
    }
}
