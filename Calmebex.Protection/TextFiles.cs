/*
 * Reads a text file by detecting a BOM, trying strict UTF-8, or falling back to the system ANSI
 * code page. It splits the text into lines and captures the encoding, BOM bytes, newline style and
 * trailing-newline flag as a TextFormat. Serialize uses that format to write lines back. Files
 * with mixed newlines come back with the single style detected.
 */
using System.Text;

namespace Calmebex.Protection;

/// <summary>Leitura/escrita fiel de arquivos texto preservando BOM, newline e a última quebra.</summary>
public static partial class TextFiles
{
    public static Encoding SystemAnsi => Encoding.GetEncoding((int)GetACP());
    /// <summary>
    /// Registering the code-pages provider lets Encoding.GetEncoding resolve legacy ANSI code
    /// pages.
    /// </summary>
    static TextFiles() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern uint GetACP();

    public static (string[] Lines, TextFormat Format) Read(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        Encoding encoding;
        int start = 0;
        if (bytes is [0xEF, 0xBB, 0xBF, ..]) { encoding = new UTF8Encoding(false); start = 3; }
        else if (bytes is [0xFF, 0xFE, ..]) { encoding = new UnicodeEncoding(false, false); start = 2; }
        else if (bytes is [0xFE, 0xFF, ..]) { encoding = new UnicodeEncoding(true, false); start = 2; }
        else
        {
            // The throwing decoder fails on any invalid UTF-8 byte sequence, which selects the
            // ANSI fallback.
            try { _ = new UTF8Encoding(false, true).GetString(bytes); encoding = new UTF8Encoding(false); }
            catch (DecoderFallbackException) { encoding = SystemAnsi; }
        }
        string text = encoding.GetString(bytes, start, bytes.Length - start);
        // CRLF wins if present anywhere, else LF if present. A file with no line breaks defaults
        // to CRLF.
        string newLine = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : text.Contains('\n') ? "\n" : "\r\n";
        // An empty file counts as ending with a newline, and the final CR of a trailing CRLF is
        // stripped before splitting.
        bool trailing = text.Length == 0 || text.EndsWith('\n');
        string body = text.EndsWith('\n') ? text[..^1] : text;
        if (trailing && body.EndsWith('\r')) body = body[..^1];
        return (text.Length == 0 ? Array.Empty<string>() : NewLines().Split(body), new(encoding, bytes[..start], newLine, trailing));
    }

    public static byte[] Serialize(IReadOnlyList<string> lines, TextFormat format)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(format);
        string text = string.Join(format.NewLine, lines);
        // No newline is added for an empty list, so an empty file round-trips to just its BOM
        // bytes.
        if (format.EndsWithNewLine && lines.Count > 0) text += format.NewLine;
        byte[] payload = format.Encoding.GetBytes(text);
        return [.. format.Bom, .. payload];
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"\r?\n")] private static partial System.Text.RegularExpressions.Regex NewLines();
}
