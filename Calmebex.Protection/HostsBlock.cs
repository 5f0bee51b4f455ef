namespace Calmebex.Protection;

/// <summary>
/// O bloco do projeto no arquivo hosts, entre <see cref="Marks.HostsStart"/> e
/// <see cref="Marks.HostsEnd"/>. Tudo fora dele é do usuário e fica byte a byte como estava.
/// </summary>
public static class HostsBlock
{
    /// <summary>
    /// The lines without the project's block. A block that is not exactly one start followed by
    /// one end is refused, since guessing its edges could delete the user's own lines.
    /// </summary>
    public static string[] RemoveOwn(IReadOnlyList<string> lines)
    {
        var kept = new List<string>(lines.Count);
        var inside = false;
        var blocks = 0;
        foreach (var line in lines)
        {
            var marker = line.Trim();
            if (marker == Marks.HostsStart)
            {
                if (inside || ++blocks > 1) throw Damaged();
                inside = true;
            }
            else if (marker == Marks.HostsEnd)
            {
                if (!inside) throw Damaged();
                inside = false;
            }
            else if (!inside)
            {
                kept.Add(line);
            }
        }

        if (inside) throw Damaged();
        return [.. kept];
    }

    /// <summary>
    /// Replaces the block with one for <paramref name="domains"/>, or only removes it when null.
    /// Returns whether the file was written.
    /// </summary>
    public static bool Update(string path, IReadOnlyList<string>? domains)
    {
        var (lines, format) = TextFiles.Read(path);
        var result = RemoveOwn(lines).ToList();
        if (domains is not null)
        {
            result.Add(Marks.HostsStart);
            foreach (var domain in domains)
            {
                result.Add("0.0.0.0 " + domain);
                result.Add("0.0.0.0 www." + domain);
            }

            result.Add(Marks.HostsEnd);
        }

        var bytes = TextFiles.Serialize(result, format);
        if (bytes.AsSpan().SequenceEqual(File.ReadAllBytes(path)))
        {
            return false;
        }

        AtomicFile.Write(path, bytes);
        return true;
    }

    private static ProtectionRefusedException Damaged() => new(
        "O arquivo hosts tem um bloco do projeto incompleto ou repetido. Nada foi alterado; corrija o arquivo antes de continuar.");
}
