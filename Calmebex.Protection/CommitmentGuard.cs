using System.Text.Json;
using Calmebex.Core;

namespace Calmebex.Protection;

/// <summary>
/// Guarda o compromisso em lock.json. Sem lock.json legível, vale o EnabledAt do estado:
/// apagar o arquivo não encerra a espera.
/// </summary>
public sealed class CommitmentGuard(ProtectionLayout layout)
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>The lock in force, or null when protection was never enabled.</summary>
    public CommitmentLock? Current
    {
        get
        {
            try
            {
                if (File.Exists(layout.LockFile)
                    && JsonSerializer.Deserialize<CommitmentLock>(File.ReadAllBytes(layout.LockFile), Options) is { } saved)
                {
                    return saved;
                }
            }
            catch (JsonException)
            {
                // An unreadable lock falls back to the state below.
            }

            return new StateStore(layout).Load()?.EnabledAt is { } enabledAt ? CommitmentLock.FromEnabledAt(enabledAt) : null;
        }
    }

    public CommitmentLock AfterEnable()
    {
        var now = ClockReading.Now();
        return Save(Current?.Renew(now) ?? CommitmentLock.Start(now));
    }

    /// <summary>A partial enable most likely applied the block, so the wait starts all the same.</summary>
    public void AfterPartialEnable() => AfterEnable();

    public CommitmentLock Extend()
    {
        var now = ClockReading.Now();
        return Save(Current?.Extend(now) ?? CommitmentLock.Start(now));
    }

    public TimeSpan RemainingBeforeDisable() => Current?.Remaining(ClockReading.Now()) ?? TimeSpan.Zero;

    public void AfterDisable()
    {
        if (File.Exists(layout.LockFile))
        {
            File.Delete(layout.LockFile);
        }
    }

    private CommitmentLock Save(CommitmentLock value)
    {
        new StateStore(layout).EnsureDirectory();
        AtomicFile.Write(layout.LockFile, JsonSerializer.SerializeToUtf8Bytes(value, Options));
        return value;
    }
}
