using System.Diagnostics;
namespace ServerForgeUltimate;
public static class Command
{
    /// <summary>
    /// Starts the program without a shell and waits for it; Output holds what it wrote to standard
    /// output, then standard error. A program that cannot be started gives a failed result.
    /// </summary>
    public static async Task<ToolResult> Run(string file, string arguments, CancellationToken ct)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true })!;
            var output = p.StandardOutput.ReadToEndAsync(ct);
            var error = p.StandardError.ReadToEndAsync(ct);
            await p.WaitForExitAsync(ct);
            var text = await output + await error;
            return p.ExitCode == 0 ? new(true, $"{file} completed.", text) : new(false, $"{file} failed with exit code {p.ExitCode}.", text);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return new(false, ex.Message, ""); }
    }
    public static async Task<string> Ps(string script, CancellationToken ct) => (await Run("powershell.exe", $"-NoProfile -NonInteractive -Command \"{script}\"", ct)).Output;
}
