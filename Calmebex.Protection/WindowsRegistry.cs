/*
 * Reads and writes registry keys given as "HIVE\sub\key" strings, always in the 64-bit view. Each
 * call opens the base key anew and disposes every handle before it returns. Reads give null or an
 * empty list for a missing key instead of throwing. SetString and SetDword create any missing keys
 * on the way. EnsureKey returns the key paths it created, and DeleteKeyIfEmpty removes a key only
 * when it holds neither values nor subkeys.
 */
using Microsoft.Win32;

namespace Calmebex.Protection;

/// <summary>
/// The Windows registry, 64-bit view. Paths start with HKLM, HKCU or HKU, as
/// <see cref="ProtectionLayout"/> builds them.
/// </summary>
public sealed class WindowsRegistry : IRegistry
{
    public bool KeyExists(string path)
    {
        // A bare hive such as "HKCU" always exists, because Open returns the base key itself.
        using var key = Open(path, writable: false);
        return key is not null;
    }

    /// <summary>string for REG_SZ, int for REG_DWORD, null when absent.</summary>
    public object? GetValue(string path, string name)
    {
        using var key = Open(path, writable: false);
        // DoNotExpandEnvironmentNames returns REG_EXPAND_SZ text with its %VAR% names as stored. A
        // missing key or value gives null.
        return key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
    }

    public IReadOnlyList<string> GetValueNames(string path)
    {
        using var key = Open(path, writable: false);
        // A missing key gives an empty list.
        return key?.GetValueNames() ?? [];
    }

    /// <summary>Returns the full paths of the keys it had to create, outermost first.</summary>
    public IReadOnlyList<string> EnsureKey(string path)
    {
        var (hive, name, sub) = Split(path);
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        var created = new List<string>();
        var current = string.Empty;
        // Walks the path one segment at a time. Example: for "HKLM\A\B\C" with only A present, it
        // returns "HKLM\A\B" then "HKLM\A\B\C". Empty segments from doubled backslashes are
        // dropped. The hive prefix keeps the caller's spelling.
        foreach (var part in sub.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            current = current.Length == 0 ? part : current + "\\" + part;
            // Opened read-only just to test whether the key exists.
            using var existing = root.OpenSubKey(current);
            if (existing is not null)
            {
                continue;
            }

            root.CreateSubKey(current, writable: true).Dispose();
            created.Add(name + "\\" + current);
        }

        return created;
    }

    public void SetString(string path, string name, string value) => Set(path, name, value, RegistryValueKind.String);

    public void SetDword(string path, string name, int value) => Set(path, name, value, RegistryValueKind.DWord);

    public void DeleteValue(string path, string name)
    {
        using var key = Open(path, writable: true);
        // A missing key or a missing value does nothing.
        key?.DeleteValue(name, throwOnMissingValue: false);
    }

    public void DeleteKeyIfEmpty(string path)
    {
        var (hive, _, sub) = Split(path);
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using (var key = root.OpenSubKey(sub))
        {
            // A missing key, or one with any value or subkey, is left alone.
            if (key is null || key.ValueCount > 0 || key.SubKeyCount > 0)
            {
                return;
            }
        }

        // throwOnMissingSubKey false keeps the call quiet if the key is gone by the time of the
        // delete.
        root.DeleteSubKey(sub, throwOnMissingSubKey: false);
    }

    private static void Set(string path, string name, object value, RegistryValueKind kind)
    {
        var (hive, _, sub) = Split(path);
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        // CreateSubKey opens the key if it exists and creates it along with any missing parents if
        // not.
        using var key = root.CreateSubKey(sub, writable: true);
        key.SetValue(name, value, kind);
    }

    private static RegistryKey? Open(string path, bool writable)
    {
        var (hive, _, sub) = Split(path);
        var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        if (sub.Length == 0)
        {
            // The base key itself is returned for a bare hive; the caller's using disposes it.
            return root;
        }

        using (root)
        {
            // The base key is disposed here; the subkey returned has its own handle.
            return root.OpenSubKey(sub, writable);
        }
    }

    private static (RegistryHive Hive, string Name, string SubKey) Split(string path)
    {
        // The hive name is matched case-insensitively: "hkcu\Software\X" gives CurrentUser and
        // "Software\X". A path without a backslash gives an empty subkey, and any other root, HKCR
        // for instance, throws ArgumentException.
        var slash = path.IndexOf('\\');
        var name = slash < 0 ? path : path[..slash];
        var hive = name.ToUpperInvariant() switch
        {
            "HKLM" => RegistryHive.LocalMachine,
            "HKCU" => RegistryHive.CurrentUser,
            "HKU" => RegistryHive.Users,
            _ => throw new ArgumentException($"Raiz de registro não suportada: {path}", nameof(path)),
        };
        return (hive, name, slash < 0 ? string.Empty : path[(slash + 1)..]);
    }
}
