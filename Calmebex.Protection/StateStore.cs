using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace Calmebex.Protection;

/// <summary>
/// O estado da proteção em state.json. Um arquivo ilegível é preservado ao lado, nunca apagado.
/// </summary>
public sealed class StateStore(ProtectionLayout layout)
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>Where the last Load moved an unreadable state file, or null.</summary>
    public string? PreservedCorruptFile { get; private set; }

    public ProtectionState? Load()
    {
        PreservedCorruptFile = null;
        if (!File.Exists(layout.StateFile))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ProtectionState>(File.ReadAllBytes(layout.StateFile), Options)
                ?? throw new JsonException("vazio");
        }
        catch (JsonException)
        {
            var preserved = $"{layout.StateFile}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}";
            File.Move(layout.StateFile, preserved, overwrite: true);
            PreservedCorruptFile = preserved;
            return null;
        }
    }

    public void Save(ProtectionState state)
    {
        EnsureDirectory();
        AtomicFile.Write(layout.StateFile, JsonSerializer.SerializeToUtf8Bytes(state, Options));
    }

    public void Delete()
    {
        if (File.Exists(layout.StateFile))
        {
            File.Delete(layout.StateFile);
        }
    }

    /// <summary>
    /// In production the folder is writable only by Administrators and SYSTEM, readable by Users,
    /// and a folder that is a link is refused, so nobody can redirect the broker's writes.
    /// </summary>
    public void EnsureDirectory()
    {
        var directory = Directory.CreateDirectory(layout.StateDirectory);
        if (!layout.SecureStateDirectory)
        {
            return;
        }

        if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new ProtectionRefusedException($"A pasta de estado {layout.StateDirectory} é um link. Nada foi alterado.");
        }

        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        Allow(security, WellKnownSidType.BuiltinAdministratorsSid, FileSystemRights.FullControl);
        Allow(security, WellKnownSidType.LocalSystemSid, FileSystemRights.FullControl);
        Allow(security, WellKnownSidType.BuiltinUsersSid, FileSystemRights.ReadAndExecute);
        directory.SetAccessControl(security);
    }

    private static void Allow(DirectorySecurity security, WellKnownSidType sid, FileSystemRights rights) =>
        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), rights,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
            AccessControlType.Allow));
}
