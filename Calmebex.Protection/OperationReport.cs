/*
 * Result of one named action: success flag, step and warning logs, kept third-party values,
 * optional error and two counts.
 */
namespace Calmebex.Protection;

public sealed record OperationReport
{
    public required string Action { get; init; }
    public bool Succeeded { get; init; }
    /// <summary>
    /// Starts empty, so callers can append without null checks.
    /// </summary>
    public List<string> Steps { get; init; } = new();
    public List<string> Warnings { get; init; } = new();
    public List<string> KeptThirdPartyValues { get; init; } = new();
    public string? Error { get; init; }
    public int DomainCount { get; init; }
    public int NativeBlocklistEntries { get; init; }
}
