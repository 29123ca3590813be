/*
 * Gathers a one-shot health picture of the local Windows machine and runs the admin tools offered
 * in the tool list. ScanAsync builds a ScanSnapshot of Finding rows from .NET APIs, PowerShell/CIM
 * queries, sc.exe and wevtutil.exe output, certificate stores, the backup root and the configured
 * endpoints. RunAsync takes a tool id and the selected Finding, checks that the finding's Category
 * suits the tool, and reads its Path as the service name, endpoint string or thumbprint.
 * File-producing tools write timestamped files under SettingsStore.DataDirectory and return the
 * written path as the third ToolResult value.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace ServerForgeUltimate;
public sealed class ProductAdapter : IProductAdapter
{
    public string Product => "ServerForge Ultimate";
    public string Brand => "SERVERFORGE";
    public string Tagline => "Local server health, services, disks, logs, certificates, incident evidence and multi-endpoint uptime monitoring";
    public string InventoryTitle => "SERVER & ENDPOINT INVENTORY";
    /// <summary>
    /// A new array is built on each read of this property, and the ids here are the strings
    /// RunAsync switches on.
    /// </summary>
    public IReadOnlyList<ToolSpec> Tools => new ToolSpec[]
    {
        new("health-report","Export full health report","Collects OS, uptime, CPU, memory, disks, network adapters, listeners and hot processes into a dated evidence file.",false,false),
        new("start-service","Start selected service","Starts the selected Windows service through the Service Control Manager.",true,true),
        new("stop-service","Stop selected service","Stops the selected Windows service. Protected/core services are blocked by the adapter.",true,true),
        new("restart-service","Restart selected service","Stops then starts the selected non-protected service.",true,true),
        new("service-config","Export selected service config","Writes configuration, dependencies, failure actions and security descriptor for the selected service.",false,false),
        new("ping","Ping selected endpoint","Runs a four-sample ICMP test against the selected endpoint.",false,false),
        new("trace","Trace selected endpoint","Runs a bounded Windows route trace to the selected endpoint host.",false,false),
        new("tcp-test","Test selected TCP endpoint","Attempts a timed TCP connection to the selected endpoint and reports latency.",false,false),
        new("tls-report","Inspect endpoint TLS certificate","Retrieves the selected HTTPS endpoint certificate, subject, issuer, thumbprint and expiry.",false,false),
        new("open","Open selected web endpoint","Opens an HTTP/HTTPS endpoint in the default browser.",false,false),
        new("collect-logs","Collect System and Application events","Exports the newest 250 System and Application events to the ServerForge data directory.",false,false),
        new("collect-security-log","Collect Security event sample","Exports the newest 250 readable Security events. Administrator access is normally required.",false,true),
        new("network-report","Export network report","Writes adapters, addresses, routes, DNS, listeners and active TCP ownership to evidence.",false,false),
        new("certificate-report","Export certificate report","Writes CurrentUser and LocalMachine personal-certificate metadata without private keys.",false,false),
        new("incident-pack","Build incident evidence pack","Collects health, network and readable event evidence into a timestamped ZIP.",false,false),
        new("schedule-restart","Schedule local restart in 60 seconds","Uses Windows shutdown scheduling with a visible 60-second warning.",true,true),
        new("schedule-shutdown","Schedule local shutdown in 60 seconds","Uses Windows shutdown scheduling with a visible 60-second warning.",true,true),
        new("cancel-shutdown","Cancel scheduled shutdown/restart","Cancels a pending Windows shutdown or restart countdown.",false,true),
        new("open-services","Open Services console","Opens the official Windows Services management console.",false,false),
        new("open-events","Open Event Viewer","Opens the official Windows Event Viewer.",false,false),
        new("open-performance","Open Performance Monitor","Opens the official Windows Performance Monitor.",false,false),
        new("open-resources","Open Resource Monitor","Opens the official Windows Resource Monitor.",false,false)
    };
    /// <summary>
    /// Findings are appended in a fixed order: host, CPU/memory, disks, services, processes,
    /// events, certificates, backup, endpoints. The probes run one after another, never in
    /// parallel.
    /// </summary>
    public async Task<ScanSnapshot> ScanAsync(ForgeSettings s, CancellationToken ct = default)
    {
        var r = new ScanSnapshot();
        // Any exception that escapes a step ends the scan there; the message goes to r.Error and
        // the findings collected so far are still returned.
        try
        {
            r.Findings.Add(new("Host", "Machine", Environment.IsPrivilegedProcess ? "Administrator" : "Standard user", Environment.MachineName, $"Windows {Environment.OSVersion.Version} • {Environment.ProcessorCount} logical processors", "Local host", "Info"));
            // TickCount64 counts milliseconds since boot, so 90061000 ms is shown as 1.01:01:01.
            r.Findings.Add(new("Host", "Uptime", "OK", TimeSpan.FromMilliseconds(Environment.TickCount64).ToString(@"d\.hh\:mm\:ss"), "Measured from Windows tick count.", "Local host", "Normal"));
            // The script prints one compressed JSON object, with memory sizes in kilobytes and CPU
            // as the average LoadPercentage across processors.
            var mem = await Command.Ps("$o=Get-CimInstance Win32_OperatingSystem;$c=Get-CimInstance Win32_Processor|Measure-Object LoadPercentage -Average;[pscustomobject]@{TotalKB=$o.TotalVisibleMemorySize;FreeKB=$o.FreePhysicalMemory;Cpu=$c.Average}|ConvertTo-Json -Compress", ct);
            try
            {
                // If parsing fails or a property is missing, the empty catch drops both the CPU
                // and the memory findings while the rest of the scan goes on.
                using var j = JsonDocument.Parse(mem);
                var total = j.RootElement.GetProperty("TotalKB").GetInt64();
                var free = j.RootElement.GetProperty("FreeKB").GetInt64();
                var cpu = j.RootElement.GetProperty("Cpu").GetDouble();
                // For example, TotalKB 16000000 and FreeKB 4000000 give 75.0% used; the KB values
                // are multiplied by 1024 before Fmt so they are shown in bytes-based units.
                var pct = (total - free) * 100.0 / total;
                r.Findings.Add(new("CPU", "Processor load", cpu > 90 ? "Review" : "OK", $"{cpu:0}%", "Current Win32_Processor average load percentage.", "Local host", cpu > 90 ? "Review" : "Normal"));
                r.Findings.Add(new("Memory", "Physical memory", pct > 90 ? "Review" : "OK", $"{pct:0.0}% used • {Fmt(free * 1024)} free", Fmt(total * 1024) + " total physical memory.", "Local host", pct > 90 ? "Review" : "Normal"));
            }
            catch { }
            // Only ready drives are read, because size properties on a drive that is not ready
            // (such as an empty optical drive) throw.
            foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady))
            {
                // Above 95% used a drive is Critical, above 85% it is Review, otherwise it is OK.
                double pct = (d.TotalSize - d.AvailableFreeSpace) * 100.0 / d.TotalSize;
                r.Findings.Add(new("Disk", d.Name, pct > 95 ? "Critical" : pct > 85 ? "Review" : "OK", $"{pct:0.0}% used • {Fmt(d.AvailableFreeSpace)} free", $"{d.DriveType} • {d.DriveFormat} • {d.VolumeLabel}", d.RootDirectory.FullName, pct > 95 ? "Critical" : pct > 85 ? "Review" : "Normal"));
            }
            var svc = await Command.Run("sc.exe", "query state= all", ct);
            // Each match covers one service block of sc output: group 1 is the service key name,
            // group 2 the display name, and group 3 the state word after the numeric code, such as
            // RUNNING. The lazy gaps stop each match from running into the next service.
            foreach (Match m in Regex.Matches(svc.Output, @"SERVICE_NAME:\s*(\S+)[\s\S]*?DISPLAY_NAME:\s*([^\r\n]+)[\s\S]*?STATE\s*:\s*\d+\s+(\w+)", RegexOptions.IgnoreCase))
            {
                string st = m.Groups[3].Value;
                // The key name goes in Path, so the service tools act on the real service name
                // rather than the display name. Services on the Protected list get Info in the
                // last field.
                r.Findings.Add(new("Services", m.Groups[2].Value.Trim(), st == "RUNNING" ? "OK" : "Info", st, "Windows service state.", m.Groups[1].Value, Protected(m.Groups[1].Value) ? "Info" : "Normal"));
            }
            // Reading WorkingSet64 can throw for processes that have exited or deny access; those
            // sort as 0 so the ordering itself never fails before the top 20 are taken.
            foreach (var p in Process.GetProcesses().OrderByDescending(p => { try { return p.WorkingSet64; } catch { return 0; } }).Take(20))
            {
                // A process that exits or refuses access between sorting and reading is skipped
                // rather than ending the scan.
                try { r.Findings.Add(new("Processes", p.ProcessName, "Running", $"PID {p.Id} • {Fmt(p.WorkingSet64)}", $"{p.Threads.Count} threads", p.Id.ToString(), "Info")); } catch { }
            }
            // /rd:true reads newest-first, so /c:20 takes the 20 most recent System events.
            var ev = await Command.Run("wevtutil.exe", "qe System /c:20 /rd:true /f:text", ct);
            int severe = Regex.Matches(ev.Output, @"Level:\s+(Error|Critical)", RegexOptions.IgnoreCase).Count;
            r.Findings.Add(new("Events", "Recent System errors", "Info", severe.ToString(), "Error/Critical count in newest 20 readable System events.", "System event log", severe > 0 ? "Review" : "Info"));
            foreach (var cert in Certificates()) r.Findings.Add(cert);
            if (!string.IsNullOrWhiteSpace(s.Root) && Directory.Exists(s.Root))
            {
                // The search is recursive, so the newest manifest anywhere below the root wins,
                // judged by last write time.
                var man = Directory.EnumerateFiles(s.Root, "backupforge-manifest.json", SearchOption.AllDirectories).Select(f => new FileInfo(f)).OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
                r.Findings.Add(new("Backup", s.Root, man == null ? "Review" : "OK", man == null ? "No manifest" : man.LastWriteTime.ToString("g"), "Newest BackupForge manifest below configured backup root.", man?.FullName ?? s.Root, man == null ? "Review" : "Normal"));
            }
            // Endpoints come from one semicolon-separated setting; entries are trimmed and empty
            // ones dropped, so "a; ;b" yields two probes.
            foreach (var raw in s.Endpoints.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                r.Findings.Add(await Endpoint(raw, ct));
            }
        }
        catch (Exception ex) { r.Error = ex.Message; }
        return r;
    }
    /// <summary>
    /// t is the selected Finding and may be null; every tool that needs a selection checks its
    /// Category first and returns a failed result instead of throwing.
    /// </summary>
    public async Task<ToolResult> RunAsync(string id, Finding? t, ForgeSettings s, CancellationToken ct = default)
    {
        switch (id)
        {
            case "health-report": return await PsReport("server-health", "Get-ComputerInfo;Get-CimInstance Win32_OperatingSystem;Get-CimInstance Win32_Processor;Get-CimInstance Win32_LogicalDisk;Get-NetIPConfiguration;Get-Process|Sort WorkingSet64 -Descending|Select -First 30 Name,Id,CPU,WorkingSet64,PrivateMemorySize64,Handles", ct);
            case "start-service": return await Service(t, "start", ct);
            case "stop-service": return await Service(t, "stop", ct);
            case "restart-service": return await Restart(t, ct);
            case "service-config": return await ServiceConfig(t, ct);
            // -n 4 sends four echo requests, and the target comes from Host so a URL endpoint is
            // pinged by its host name only.
            case "ping": return t?.Category != "Endpoints" ? new(false, "Select an endpoint first.", "") : await Command.Run("ping.exe", "-n 4 \"" + Host(t.Path) + "\"", ct);
            // -d skips reverse DNS, -h 20 caps hops and -w 1500 waits at most 1500 ms per reply,
            // which bounds the run time.
            case "trace": return t?.Category != "Endpoints" ? new(false, "Select an endpoint first.", "") : await Command.Run("tracert.exe", "-d -h 20 -w 1500 \"" + Host(t.Path) + "\"", ct);
            case "tcp-test": return t?.Category != "Endpoints" ? new(false, "Select an endpoint first.", "") : await TcpTest(t.Path, ct);
            case "tls-report": return await TlsReport(t, ct);
            case "open": return Open(t);
            case "collect-logs": return await Logs(ct);
            case "collect-security-log": return await EventLog("Security", ct);
            case "network-report": return await PsReport("network", "Get-NetIPConfiguration;Get-NetRoute|Sort RouteMetric|Select -First 200;Get-DnsClientServerAddress;Get-NetTCPConnection|Select LocalAddress,LocalPort,RemoteAddress,RemotePort,State,OwningProcess", ct);
            case "certificate-report": return CertificateReport();
            case "incident-pack": return await IncidentPack(ct);
            // /t 60 gives the 60-second countdown and /c sets the message shown to signed-in
            // users; /a in cancel-shutdown aborts that countdown.
            case "schedule-restart": return await Command.Run("shutdown.exe", "/r /t 60 /c \"ServerForge Ultimate scheduled restart\"", ct);
            case "schedule-shutdown": return await Command.Run("shutdown.exe", "/s /t 60 /c \"ServerForge Ultimate scheduled shutdown\"", ct);
            case "cancel-shutdown": return await Command.Run("shutdown.exe", "/a", ct);
            case "open-services": return OpenProcess("services.msc", "Services console opened.");
            case "open-events": return OpenProcess("eventvwr.msc", "Event Viewer opened.");
            case "open-performance": return OpenProcess("perfmon.msc", "Performance Monitor opened.");
            case "open-resources": return OpenProcess("resmon.exe", "Resource Monitor opened.");
            default: return new(false, "Unknown tool.", "");
        }
    }
    /// <summary>
    /// Protected names are refused before sc.exe is called, and the sc result is passed back
    /// whether or not it succeeded.
    /// </summary>
    static async Task<ToolResult> Service(Finding? t, string action, CancellationToken ct) { if (t?.Category != "Services") return new(false, "Select a service first.", ""); if (Protected(t.Path)) return new(false, "Protected/core service action blocked.", ""); return await Command.Run("sc.exe", action + " \"" + t.Path + "\"", ct); }
    /// <summary>
    /// If stop fails, that result is returned and start is never tried; the 1.5-second pause before
    /// start can be cut short by ct.
    /// </summary>
    static async Task<ToolResult> Restart(Finding? t, CancellationToken ct) { var s = await Service(t, "stop", ct); if (!s.Success) return s; await Task.Delay(1500, ct); return await Service(t, "start", ct); }
    /// <summary>
    /// Runs four sc queries (config, failure actions, dependents, security descriptor) and joins
    /// their output in that order. A failed query still adds its output, so the report shows the
    /// error text in place.
    /// </summary>
    static async Task<ToolResult> ServiceConfig(Finding? t, CancellationToken ct)
    {
        if (t?.Category != "Services") return new(false, "Select a service first.", "");
        var parts = new List<string>();
        foreach (var args in new[] { $"qc \"{t.Path}\"", $"qfailure \"{t.Path}\"", $"enumdepend \"{t.Path}\"", $"sdshow \"{t.Path}\"" })
        {
            var r = await Command.Run("sc.exe", args, ct);
            parts.Add(r.Output);
        }
        return WriteReport("service-" + Safe(t.Path), string.Join(Environment.NewLine, parts));
    }

    /// <summary>
    /// Only absolute http or https URIs reach the shell, so an endpoint string of any other form is
    /// never launched.
    /// </summary>
    static ToolResult Open(Finding? t) { if (t?.Category != "Endpoints" || !Uri.TryCreate(t.Path, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https")) return new(false, "Select an HTTP/HTTPS endpoint first.", ""); try { Process.Start(new ProcessStartInfo(t.Path) { UseShellExecute = true }); return new(true, "Endpoint opened.", ""); } catch (Exception ex) { return new(false, ex.Message, ""); } }
    static ToolResult OpenProcess(string target, string message) { try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); return new(true, message, ""); } catch (Exception ex) { return new(false, ex.Message, ""); } }
    /// <summary>
    /// Fails only when both logs are unreadable; if one succeeds, the report holds that log plus
    /// the other's error output.
    /// </summary>
    static async Task<ToolResult> Logs(CancellationToken ct) { var sys = await Command.Run("wevtutil.exe", "qe System /c:250 /rd:true /f:text", ct); var app = await Command.Run("wevtutil.exe", "qe Application /c:250 /rd:true /f:text", ct); if (!sys.Success && !app.Success) return new(false, "Windows event logs were not readable.", sys.Output + app.Output); return WriteReport("system-application-events", sys.Output + Environment.NewLine + app.Output); }
    /// <summary>
    /// A failed read returns wevtutil's own result, so its output reaches the caller instead of an
    /// empty file.
    /// </summary>
    static async Task<ToolResult> EventLog(string log, CancellationToken ct) { var r = await Command.Run("wevtutil.exe", $"qe {log} /c:250 /rd:true /f:text", ct); return r.Success ? WriteReport(Safe(log) + "-events", r.Output) : r; }
    /// <summary>
    /// Empty or whitespace-only PowerShell output is reported as a failure and no file is written.
    /// </summary>
    static async Task<ToolResult> PsReport(string name, string script, CancellationToken ct) { var output = await Command.Ps(script, ct); return string.IsNullOrWhiteSpace(output) ? new(false, "Windows returned no report evidence.", "") : WriteReport(name, output); }
    /// <summary>
    /// Files go to an Evidence folder under the data directory, created on demand; the
    /// second-resolution timestamp keeps repeated exports apart, and the written path is returned
    /// as the third value.
    /// </summary>
    static ToolResult WriteReport(string name, string text)
    {
        var folder = Path.Combine(SettingsStore.DataDirectory, "Evidence"); Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"{Safe(name)}-{DateTime.Now:yyyyMMdd-HHmmss}.txt"); File.WriteAllText(path, text);
        return new(true, "Server evidence report exported.", path);
    }
    static async Task<ToolResult> TcpTest(string raw, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        // The connect is cut off after 10 seconds even if the socket itself would wait longer; the
        // elapsed milliseconds are reported on success and on failure.
        try { using var c = new TcpClient(); await c.ConnectAsync(Host(raw), Port(raw), ct).AsTask().WaitAsync(TimeSpan.FromSeconds(10), ct); return new(true, $"TCP connection succeeded in {sw.ElapsedMilliseconds} ms.", ""); }
        catch (Exception ex) { return new(false, $"TCP connection failed after {sw.ElapsedMilliseconds} ms: {ex.Message}", ""); }
    }
    static async Task<ToolResult> TlsReport(Finding? t, CancellationToken ct)
    {
        // Only absolute https URIs are accepted; uri.Port is 443 when the URI gives no port.
        if (t?.Category != "Endpoints" || !Uri.TryCreate(t.Path, UriKind.Absolute, out var uri) || uri.Scheme != "https") return new(false, "Select an HTTPS endpoint first.", "");
        try
        {
            using var client = new TcpClient(); await client.ConnectAsync(uri.Host, uri.Port, ct);
            // The validation callback returns true for every certificate, so the handshake
            // completes and the certificate can be read even when it is expired, self-signed or
            // for another name.
            using var ssl = new SslStream(client.GetStream(), false, (_, _, _, _) => true);
            // The URI host is passed as the target host name, so the server can pick the
            // certificate for that name.
            await ssl.AuthenticateAsClientAsync(uri.Host);
            if (ssl.RemoteCertificate == null) return new(false, "Endpoint returned no certificate.", "");
            var cert = new X509Certificate2(ssl.RemoteCertificate);
            // Days remaining is NotAfter minus the local now, rounded to whole days, and turns
            // negative once the certificate has expired.
            return new(true, "TLS certificate inspected.", $"Subject: {cert.Subject}\r\nIssuer: {cert.Issuer}\r\nThumbprint: {cert.Thumbprint}\r\nValid from: {cert.NotBefore:u}\r\nValid to: {cert.NotAfter:u}\r\nDays remaining: {(cert.NotAfter - DateTime.Now).TotalDays:0}");
        }
        catch (Exception ex) { return new(false, ex.Message, ""); }
    }
    static ToolResult CertificateReport()
    {
        // Only Name, Status, Value, Details and Path go into the JSON: the display name, rating,
        // expiry date, store and days text, and thumbprint.
        var items = Certificates().Select(x => new { x.Name, x.Status, x.Value, x.Details, x.Path });
        var folder = Path.Combine(SettingsStore.DataDirectory, "Evidence"); Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"certificates-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true }));
        return new(true, "Certificate metadata exported without private keys.", path);
    }
    /// <summary>
    /// Writes health/network output and the newest 250 System events into a timestamped folder,
    /// then zips it beside the folder as a .zip of the same name. The event file is written even if
    /// wevtutil failed, holding whatever it output.
    /// </summary>
    static async Task<ToolResult> IncidentPack(CancellationToken ct)
    {
        var folder = Path.Combine(SettingsStore.DataDirectory, "Incident-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(folder);
        var health = await Command.Ps("Get-ComputerInfo;Get-CimInstance Win32_OperatingSystem;Get-CimInstance Win32_Processor;Get-CimInstance Win32_LogicalDisk;Get-NetIPConfiguration;Get-NetTCPConnection", ct);
        await File.WriteAllTextAsync(Path.Combine(folder, "health-network.txt"), health, ct);
        var ev = await Command.Run("wevtutil.exe", "qe System /c:250 /rd:true /f:text", ct);
        await File.WriteAllTextAsync(Path.Combine(folder, "system-events.txt"), ev.Output, ct);
        var zip = folder + ".zip";
        // includeBaseDirectory false puts the two text files at the root of the archive.
        ZipFile.CreateFromDirectory(folder, zip, CompressionLevel.Optimal, false);
        return new(true, "Incident evidence pack created.", zip);
    }
    /// <summary>
    /// Every character other than letters, digits, dot, underscore and hyphen becomes a hyphen, so
    /// "MSSQL$SQLEXPRESS" becomes "MSSQL-SQLEXPRESS" and is usable in file names.
    /// </summary>
    static string Safe(string value) => Regex.Replace(value, @"[^A-Za-z0-9._-]", "-");
    /// <summary>
    /// The stopwatch starts before the request, so the reported time includes DNS, connect and
    /// waiting for response headers. http and https URIs get an HTTP GET; any other string is tried
    /// as a TCP host and port.
    /// </summary>
    static async Task<Finding> Endpoint(string raw, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        if (Uri.TryCreate(raw, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
        {
            try
            {
                using var h = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                // ResponseHeadersRead completes once headers arrive, so the body is never
                // downloaded. Any status outside 200-299 rates Review, while an exception
                // (timeout, DNS, refused) rates Critical.
                using var r = await h.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
                return new("Endpoints", uri.Host, r.IsSuccessStatusCode ? "OK" : "Review", $"HTTP {(int)r.StatusCode} • {sw.ElapsedMilliseconds} ms", r.ReasonPhrase ?? "", raw, r.IsSuccessStatusCode ? "Normal" : "Review");
            }
            catch (Exception ex) { return new("Endpoints", uri.Host, "Critical", "Unreachable", ex.Message, raw, "Critical"); }
        }
        var host = Host(raw); var port = Port(raw);
        // TCP probes allow 8 seconds, and their Name is the raw endpoint string rather than a
        // host.
        try { using var tcp = new TcpClient(); await tcp.ConnectAsync(host, port, ct).AsTask().WaitAsync(TimeSpan.FromSeconds(8), ct); return new("Endpoints", raw, "OK", $"TCP open • {sw.ElapsedMilliseconds} ms", "Successful TCP connection.", raw, "Normal"); }
        catch (Exception ex) { return new("Endpoints", raw, "Critical", "TCP unavailable", ex.Message, raw, "Critical"); }
    }
    static string Host(string s) => Uri.TryCreate(s, UriKind.Absolute, out var u) && u.Host != "" ? u.Host : s[..(s.LastIndexOf(':') is > 0 and var i ? i : s.Length)];
    static int Port(string s) => Uri.TryCreate(s, UriKind.Absolute, out var u) && u.Host != "" ? u.Port : s.LastIndexOf(':') is > 0 and var i && int.TryParse(s[(i + 1)..], out var p) ? p : 443;
    /// <summary>
    /// The name match ignores case, so "WinDefend" and "windefend" are both blocked.
    /// </summary>
    static bool Protected(string n) => new[] { "rpcss", "dcomlaunch", "samss", "lsass", "winmgmt", "eventlog", "mpssvc", "windefend" }.Contains(n, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Values above 1 GiB are shown in GB, otherwise in MB: 3221225472 gives "3.0 GB" and 524288000
    /// gives "500.0 MB".
    /// </summary>
    static string Fmt(long n) => n > 1024L * 1024 * 1024 ? $"{n / 1024.0 / 1024 / 1024:0.0} GB" : $"{n / 1024.0 / 1024:0.0} MB";
    /// <summary>
    /// Walks the personal store for the current user, then the local machine, yielding rows lazily,
    /// so each store stays open until its certificates have been enumerated.
    /// </summary>
    static IEnumerable<Finding> Certificates()
    {
        foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
        {
            using var store = new X509Store(StoreName.My, location);
            store.Open(OpenFlags.ReadOnly);
            foreach (var cert in store.Certificates)
            {
                var days = (cert.NotAfter - DateTime.Now).TotalDays;
                // Expired certificates rate Critical and those with under 30 days left rate
                // Review, so one with 12 days left is Review.
                yield return new("Certificates", cert.GetNameInfo(X509NameType.SimpleName, false), days < 0 ? "Critical" : days < 30 ? "Review" : "OK", cert.NotAfter.ToString("d"), $"{location} personal certificate • {days:0} days remaining", cert.Thumbprint, days < 0 ? "Critical" : days < 30 ? "Review" : "Normal");
            }
        }
    }
}
