namespace ServerForgeUltimate;
public interface IProductAdapter
{
    string Product { get; }
    string Brand { get; }
    string Tagline { get; }
    string InventoryTitle { get; }
    IReadOnlyList<ToolSpec> Tools { get; }
    Task<ScanSnapshot> ScanAsync(ForgeSettings s, CancellationToken ct = default);
    Task<ToolResult> RunAsync(string id, Finding? t, ForgeSettings s, CancellationToken ct = default);
}
/// <summary>
/// Confirm marks the tools that change the machine, Elevated those that need administrator rights.
/// </summary>
public sealed record ToolSpec(string Id, string Title, string Description, bool Confirm, bool Elevated);
/// <summary>
/// Status is the rating shown; Path is what the tools act on (service name, endpoint string or
/// thumbprint); Severity is Normal, Info, Review or Critical.
/// </summary>
public sealed record Finding(string Category, string Name, string Status, string Value, string Details, string Path, string Severity);
/// <summary>
/// A file-producing tool returns the written path as Output.
/// </summary>
public sealed record ToolResult(bool Success, string Message, string Output);
public sealed class ScanSnapshot
{
    public List<Finding> Findings { get; } = new();
    public string? Error { get; set; }
}
public sealed class ForgeSettings
{
    /// <summary>The backup root searched for manifests.</summary>
    public string Root { get; set; } = "";
    /// <summary>Semicolon-separated endpoints.</summary>
    public string Endpoints { get; set; } = "";
}
