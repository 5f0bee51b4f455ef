using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calmebex.Protection;

/// Operation requested from the broker.
public enum BrokerAction
{
    Enable,
    Disable,
    Extend,
}

/// Exit codes of the broker.
public enum BrokerExitCode
{
    Success = 0,
    InvalidArguments = 2,
    PartialFailure = 3,
    Refused = 4,
    UnexpectedError = 5,
    /// Another operation holds the lock.
    Busy = 6,
    /// The session lacks administrative rights.
    NotElevated = 7,
    /// A resource was locked.
    Locked = 8,
    /// Operator cancelled the Windows elevation prompt.
    ElevationCancelled = 1223,
}

/// <summary>What the broker wrote to last-result.json when it finished.</summary>
public sealed record BrokerResult(BrokerExitCode Code, DateTimeOffset FinishedAt, OperationReport? Report, string? Message)
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public byte[] Serialize() => JsonSerializer.SerializeToUtf8Bytes(this, Options);

    /// <summary>The result in <paramref name="path"/>, or null when there is none.</summary>
    public static BrokerResult? Read(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<BrokerResult>(File.ReadAllBytes(path), Options) : null;
}
