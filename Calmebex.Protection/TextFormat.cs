namespace Calmebex.Protection;

/// <summary>
/// Represents text formatting information to preserve file encoding and line endings.
/// </summary>
public sealed record TextFormat(System.Text.Encoding Encoding, byte[] Bom, string NewLine, bool EndsWithNewLine);
