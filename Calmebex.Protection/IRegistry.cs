/*
 * Registry operations addressed by key path and value name: checking keys, reading and listing
 * values, creating keys, writing string or DWORD values, and deleting.
 */
namespace Calmebex.Protection;

public interface IRegistry
{
    bool KeyExists(string path);

    object? GetValue(string path, string name);

    IReadOnlyList<string> GetValueNames(string path);

    IReadOnlyList<string> EnsureKey(string path);

    void SetString(string path, string name, string value);

    void SetDword(string path, string name, int value);

    void DeleteValue(string path, string name);

    void DeleteKeyIfEmpty(string path);
}
