using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calmebex.Core;

/// <summary>Estado persistido do aplicativo. Versionado para migração segura entre releases.</summary>
public sealed record AppData
{
    /// <summary>
    /// The app has no migration logic, so a file with no version reads as 1.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public string PreferredName { get; init; } = string.Empty;
    public int IntroCompletedVersion { get; init; }
    public JourneyRecord Journey { get; init; } = new();
    public VerificationResult LastVerification { get; init; } = VerificationResult.NotConfigured;
}

/// <summary>
/// Repositório local. A escrita passa por um arquivo temporário, e um arquivo
/// corrompido é preservado em vez de apagado.
/// </summary>
public sealed class AppStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
    private readonly string _path;

    public AppStore(string directory)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        Directory = directory;
        _path = Path.Combine(directory, "app.json");
    }

    public string Directory { get; }
    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calmebex");

    /// <summary>Se houve recuperação de arquivo corrompido, descreve o ocorrido para o diagnóstico.</summary>
    public string? LastLoadProblem { get; private set; }

    public AppData Load()
    {
        LastLoadProblem = null;
        // A missing file is a first run, not a problem, so no backup is made and LastLoadProblem
        // stays null.
        if (!File.Exists(_path)) return new AppData();
        try
        {
            var data = JsonSerializer.Deserialize<AppData>(File.ReadAllText(_path), Options)
                       ?? throw new JsonException("vazio");
            // Deserialization can leave Journey null when the JSON holds an explicit null, and the
            // name is normalized again on every load.
            return data with
            {
                PreferredName = ProfileRules.NormalizeName(data.PreferredName),
                Journey = data.Journey ?? new JourneyRecord(),
            };
        }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException)
        {
            // The UTC timestamp to the second keeps separate failures in separate backups; two
            // failures in the same second overwrite each other.
            var backup = $"{_path}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}";
            // If the move fails, the original is copied to the backup instead; if that fails too,
            // the problem says so. Either way the load still returns defaults, so startup never
            // fails on bad data.
            string? failure = null;
            try { File.Move(_path, backup, overwrite: true); }
            catch (Exception moveError) when (moveError is IOException or UnauthorizedAccessException)
            {
                try { File.Copy(_path, backup, overwrite: true); }
                catch (Exception copyError) when (copyError is IOException or UnauthorizedAccessException)
                {
                    failure = copyError.Message;
                }
            }
            LastLoadProblem = failure is null
                ? "Os dados locais não puderam ser lidos e foram preservados em " + backup + "."
                : "Os dados locais não puderam ser lidos nem preservados em " + backup + ": " + failure;
            return new AppData();
        }
    }

    public void Save(AppData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        System.IO.Directory.CreateDirectory(Directory);
        var temp = _path + ".tmp";
        // The content is written completely to the temporary file first, so an interruption leaves
        // the old app.json intact.
        File.WriteAllText(temp, JsonSerializer.Serialize(data, Options));
        // The replace happens in one move, so readers see either the old file or the new one,
        // never a partial write.
        File.Move(temp, _path, overwrite: true);
    }
}
