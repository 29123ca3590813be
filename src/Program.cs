/*
 * Runs the console front end over one IProductAdapter: it prints the brand header, loads settings
 * and scans, then reads standard input line by line until end of input or a line "quit". The
 * finding list from the latest scan is the state that numbered selections index into. "scan"
 * reloads settings.json before rescanning, so edits take effect without a restart. Any other line
 * is taken as a tool id, optionally followed by a one-based finding number, and a confirming tool
 * first asks y/N.
 */
namespace ServerForgeUltimate;
/// <summary>
/// The console start: prints the header, scans, then reads typed commands until end of input or
/// quit: scan, tools, or a tool id with the number of a finding from the last scan.
/// </summary>
public static class Program
{
    public static async Task Main()
    {
        IProductAdapter adapter = new ProductAdapter();
        Console.WriteLine($"{adapter.Brand} | {adapter.Product}");
        Console.WriteLine(adapter.Tagline);
        var settings = SettingsStore.Load();
        var findings = await Scan(adapter, settings);
        // Trim runs before the quit test, so " quit " also ends the loop; null from ReadLine at
        // end of input fails the pattern and ends it too.
        while (Console.ReadLine()?.Trim() is { } line && line != "quit")
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            if (line == "scan") { settings = SettingsStore.Load(); findings = await Scan(adapter, settings); continue; }
            if (line == "tools")
            {
                foreach (var t in adapter.Tools) Console.WriteLine($"{t.Id}{(t.Confirm ? " [confirm]" : "")}{(t.Elevated ? " [admin]" : "")}: {t.Title}. {t.Description}");
                continue;
            }
            // A missing, non-numeric or out-of-range number gives no selection rather than an
            // error: with 3 findings, "ping 0" and "ping 9" both pass null, and the tool decides
            // whether it needs one.
            var selected = words.Length > 1 && int.TryParse(words[1], out var n) && n >= 1 && n <= findings.Count ? findings[n - 1] : null;
            var tool = adapter.Tools.FirstOrDefault(t => t.Id == words[0]);
            // Only an exact "y" after trimming goes on, so "Y" or "yes" cancels; unknown ids skip
            // the prompt and go to RunAsync, whose result is printed.
            if (tool is { Confirm: true })
            {
                Console.Write($"{tool.Title}? (y/N) ");
                if (Console.ReadLine()?.Trim() != "y") continue;
            }
            try
            {
                var r = await adapter.RunAsync(words[0], selected, settings);
                Console.WriteLine($"{(r.Success ? "OK" : "FAILED")}: {r.Message}");
                if (r.Output != "") Console.WriteLine(r.Output);
            }
            catch (Exception ex) { Console.WriteLine($"FAILED: {ex.Message}"); }
        }
    }
    static async Task<List<Finding>> Scan(IProductAdapter adapter, ForgeSettings settings)
    {
        var snapshot = await adapter.ScanAsync(settings);
        Console.WriteLine(adapter.InventoryTitle);
        var i = 0;
        foreach (var f in snapshot.Findings) Console.WriteLine($"{++i,3}. [{f.Severity}] {f.Category} | {f.Name} | {f.Status} | {f.Value} | {f.Details}");
        if (snapshot.Error != null) Console.WriteLine("Error: " + snapshot.Error);
        return snapshot.Findings;
    }
}
