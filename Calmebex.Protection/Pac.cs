using System.Text;
using System.Text.Json;

namespace Calmebex.Protection;

/// <summary>
/// O PAC do projeto: os domínios da lista e seus subdomínios vão para um proxy sem ouvinte,
/// todo o resto sai direto.
/// </summary>
public static class Pac
{
    public static string Build(IReadOnlyList<string> domains, string proxy)
    {
        ArgumentNullException.ThrowIfNull(domains);
        var listed = string.Join(",", domains.Select(d => JsonSerializer.Serialize(d) + ":1"));
        // Plain JavaScript only: the host and each parent name are looked up in the table.
        return Marks.PacSignature + "\n"
            + "var blocked = {" + listed + "};\n"
            + "function FindProxyForURL(url, host) {\n"
            + "  var name = String(host).toLowerCase().replace(/\\.$/, \"\");\n"
            + "  while (true) {\n"
            + "    if (Object.prototype.hasOwnProperty.call(blocked, name)) return " + JsonSerializer.Serialize("PROXY " + proxy) + ";\n"
            + "    var dot = name.indexOf(\".\");\n"
            + "    if (dot < 0) return \"DIRECT\";\n"
            + "    name = name.substring(dot + 1);\n"
            + "  }\n"
            + "}\n";
    }

    /// <summary>The Chromium ProxySettings policy value that carries the PAC inline.</summary>
    public static string ProxySettingsJson(string pac) =>
        "{\"ProxyMode\":\"pac_script\",\"ProxyPacUrl\":\"" + Marks.PacDataUriPrefix
        + Convert.ToBase64String(Encoding.UTF8.GetBytes(pac)) + "\"}";

    public static string FileUrl(string path) => new Uri(Path.GetFullPath(path)).AbsoluteUri;

    /// <summary>True only for a file URL of runtime/proxy.pac under a state directory.</summary>
    public static bool IsOwnAutoConfigUrl(object? value) =>
        value is string text
        && Uri.TryCreate(text, UriKind.Absolute, out var uri)
        && uri.IsFile
        && uri.AbsoluteUri == text
        && uri.Segments is [_, _, .., var folder, var file]
        && folder.Equals("runtime/", StringComparison.OrdinalIgnoreCase)
        && file.Equals("proxy.pac", StringComparison.OrdinalIgnoreCase);

    /// <summary>True only for a policy value whose PAC data URI holds a PAC this project made.</summary>
    public static bool IsOwnProxySettings(object? value)
    {
        if (value is not string text)
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("ProxyPacUrl", out var url)
                && url.GetString() is { } dataUri
                && dataUri.StartsWith(Marks.PacDataUriPrefix, StringComparison.Ordinal)
                && Encoding.UTF8.GetString(Convert.FromBase64String(dataUri[Marks.PacDataUriPrefix.Length..]))
                    .StartsWith(Marks.PacSignature, StringComparison.Ordinal);
        }
        catch (Exception error) when (error is JsonException or FormatException or InvalidOperationException)
        {
            return false;
        }
    }
}
