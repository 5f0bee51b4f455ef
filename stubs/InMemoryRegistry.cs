// Stand-in for the Windows registry (what WindowsRegistry reaches through Microsoft.Win32.Registry),
// which does not exist off Windows: keys and values kept in memory, paths compared without case.
using Calmebex.Protection;

namespace Calmebex.Stubs;

public sealed class InMemoryRegistry : IRegistry
{
    private readonly Dictionary<string, Dictionary<string, object>> _keys = new(StringComparer.OrdinalIgnoreCase);

    public bool KeyExists(string path) => _keys.ContainsKey(path);

    public object? GetValue(string path, string name) =>
        _keys.TryGetValue(path, out var values) && values.TryGetValue(name, out var value) ? value : null;

    public IReadOnlyList<string> GetValueNames(string path) =>
        _keys.TryGetValue(path, out var values) ? [.. values.Keys] : [];

    /// <summary>The hive itself always exists; every missing key below it is created and returned, outermost first.</summary>
    public IReadOnlyList<string> EnsureKey(string path)
    {
        var parts = path.Split('\\');
        var created = new List<string>();
        for (var depth = 2; depth <= parts.Length; depth++)
        {
            var key = string.Join('\\', parts[..depth]);
            if (_keys.TryAdd(key, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)))
            {
                created.Add(key);
            }
        }

        return created;
    }

    public void SetString(string path, string name, string value) => Set(path, name, value);

    public void SetDword(string path, string name, int value) => Set(path, name, value);

    public void DeleteValue(string path, string name)
    {
        if (_keys.TryGetValue(path, out var values))
        {
            values.Remove(name);
        }
    }

    public void DeleteKeyIfEmpty(string path)
    {
        if (_keys.TryGetValue(path, out var values) && values.Count == 0
            && !_keys.Keys.Any(key => key.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)))
        {
            _keys.Remove(path);
        }
    }

    private void Set(string path, string name, object value)
    {
        EnsureKey(path);
        _keys[path][name] = value;
    }
}
