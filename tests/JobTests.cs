using ServerForgeUltimate;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace ServerForgeUltimate.Tests;
/// <summary>
/// Each test gets its own data folder and stand-in state; the process-wide variables are why the
/// tests run one at a time.
/// </summary>
public sealed class JobTests
{
    readonly string data = Temp("XDG_DATA_HOME"), state = Temp("STUBS_STATE");
    static string Temp(string variable) { var path = Directory.CreateTempSubdirectory().FullName; Environment.SetEnvironmentVariable(variable, path); return path; }
    [Fact]
    public async Task Console_start_lists_tools_asks_before_changing_and_reports_failures()
    {
        var output = new StringWriter();
        Console.SetOut(output);
        Console.SetIn(new StringReader("tools\nnonsense\nservice-config 1\nschedule-restart\nn\nquit\nnonsense 2\n"));
        await Program.Main();
        var text = output.ToString();
        Assert.StartsWith("SERVERFORGE", text);
        Assert.Contains("SERVER & ENDPOINT INVENTORY", text);
        Assert.Contains("  1. [Info] Host | Machine", text);
        foreach (var t in new ProductAdapter().Tools) Assert.Contains($"\n{t.Id}", text);
        Assert.Contains("\nstart-service [confirm] [admin]: Start selected service.", text);
        Assert.Contains("\ncancel-shutdown [admin]: Cancel", text);
        Assert.Contains("\nping: Ping", text);
        Assert.Contains("FAILED: Select a service first.", text);
        Assert.Contains("Schedule local restart in 60 seconds? (y/N)", text);
        Assert.False(File.Exists(Path.Combine(state, "shutdown")));
        Assert.Single(text.Split('\n'), l => l.Contains("FAILED: Unknown tool."));
    }
}
