/*
 * Loads, checks and caches a signed domain blocklist. Verify parses the JSON envelope, checks
 * every field strictly, rebuilds a canonical payload string, then checks its SHA-256 and an
 * Ed25519 signature made with the embedded public key. RefreshAsync downloads a bounded response
 * and verifies it. It writes it only when its sequence beats both the cache and the recorded
 * highest sequence. ReadCache re-verifies the cached file and refuses anything below that recorded
 * highest, so the sequence marker on disk acts as a rollback floor. ReadBest falls back to the
 * bundled list whenever no cached list is returned.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
namespace Calmebex.Protection;

public static class SignedBlocklist
{
    private const string PublicSpkiBase64 = "MCowBQYDK2VwAyEALi3Slls4WxH2X0PBjO34aryEcbv6YuVyiRyOONdRh4U=";
    private const string KeyId = "56bc3c4428f6b68bd6309b2b7c163efe";
    private const string ApiUrl = "https://blocklist.example/v1/blocklists/latest";
    /// <summary>
    /// Bounds both the input accepted by Verify and the number of bytes RefreshAsync will buffer.
    /// </summary>
    private const int MaxBytes = 4_000_000;
    private static readonly byte[] SpkiPrefix = [0x30, 0x2A, 0x30, 0x05, 0x06, 0x03, 0x2B, 0x65, 0x70, 0x03, 0x21, 0x00];
    /// <summary>
    /// Version needs four, two and two digits joined by hyphens, then a dot and one to six digits.
    /// Timestamp needs exact millisecond precision and a literal Z.
    /// </summary>
    private static readonly Regex Version = new("^[0-9]{4}-[0-9]{2}-[0-9]{2}\\.[0-9]{1,6}$", RegexOptions.CultureInvariant), Timestamp = new(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}Z$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Sha256 is the lowercase hex digest of the canonical payload, and Domains keeps the input
    /// order.
    /// </summary>
    public sealed record Verified(string Version, int Sequence, string Sha256, IReadOnlyList<string> Domains)
    {
        public Blocklist AsBlocklist() => new(Domains, [], 0);
    }

    public static Verified Verify(ReadOnlySpan<byte> json)
    {
        // Empty or oversized input is rejected before any parsing.
        if (json.Length is < 1 or > MaxBytes) throw new InvalidDataException("Tamanho inválido da lista assinada.");
        using var document = JsonDocument.Parse(json.ToArray());
        var root = document.RootElement;
        // Any missing or extra envelope key fails here.
        if (root.ValueKind != JsonValueKind.Object || !ExactKeys(root, "payload", "sha256", "signature", "keyId")) throw new InvalidDataException("Envelope inválido.");
        var payload = root.GetProperty("payload");
        // The raw-text comparison means only the literal 1 is accepted, so 1.0 or 1e0 is rejected.
        if (payload.ValueKind != JsonValueKind.Object || !ExactKeys(payload, "schema", "version", "sequence", "createdAt", "domains") || payload.GetProperty("schema").ValueKind != JsonValueKind.Number || payload.GetProperty("schema").GetRawText() != "1") throw new InvalidDataException("Schema não suportado.");
        string version = payload.GetProperty("version").GetString() ?? "", created = payload.GetProperty("createdAt").GetString() ?? "";
        // The regex checks the shape and TryParseExact rejects impossible values such as month 13
        // or hour 25.
        if (!Version.IsMatch(version) || !Timestamp.IsMatch(created) || !DateTimeOffset.TryParseExact(created, "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _)) throw new InvalidDataException("Versão ou timestamp inválido.");
        var sequenceElement = payload.GetProperty("sequence");
        // Raw text must round-trip through the parsed int, so 5.0 or 5e0 fail even though they are
        // numerically valid; zero and negatives fail too.
        if (sequenceElement.ValueKind != JsonValueKind.Number || !sequenceElement.TryGetInt32(out int sequence) || sequence < 1 || sequenceElement.GetRawText() != sequence.ToString(CultureInfo.InvariantCulture)) throw new InvalidDataException("Sequência inválida.");
        var domainsElement = payload.GetProperty("domains");
        if (domainsElement.ValueKind != JsonValueKind.Array || domainsElement.GetArrayLength() is < 1 or > 100_000) throw new InvalidDataException("Lista vazia ou grande demais.");
        var domains = new List<string>(domainsElement.GetArrayLength());
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var element in domainsElement.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.String) throw new InvalidDataException("Domínio inválido.");
            // Uniqueness uses ordinal comparison, so only byte-identical repeats are caught here;
            // any all-digit dotted quad is refused as well.
            var domain = element.GetString()!; if (!DomainName.IsValid(domain) || Regex.IsMatch(domain, @"^\d+\.\d+\.\d+\.\d+$", RegexOptions.CultureInvariant) || !seen.Add(domain)) throw new InvalidDataException("Domínio repetido ou inválido.");
            domains.Add(domain);
        }
        // The payload is rebuilt from the validated fields in fixed key order, so whitespace or
        // key order in the received JSON never affects the hash or signature. Domain order does
        // affect them.
        string canonical = "{\"schema\":1,\"version\":\"" + version + "\",\"sequence\":" + sequence.ToString(CultureInfo.InvariantCulture) + ",\"createdAt\":\"" + created + "\",\"domains\":[" + string.Join(',', domains.Select(d => "\"" + d + "\"")) + "]}";
        byte[] message = Encoding.UTF8.GetBytes(canonical); string digest = Convert.ToHexString(SHA256.HashData(message)).ToLowerInvariant();
        // The declared digest must be exactly 64 characters and match the lowercase form, so an
        // uppercase hex digest fails.
        if (root.GetProperty("sha256").GetString() is not string declared || declared.Length != 64 || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(digest), Encoding.ASCII.GetBytes(declared))) throw new InvalidDataException("SHA-256 divergente.");
        // The key id is the first 32 hex characters, that is 16 bytes, of the SHA-256 of the
        // embedded key bytes.
        byte[] spki = Convert.FromBase64String(PublicSpkiBase64); string actualKeyId = Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant()[..32];
        // Both the embedded key's computed id and the envelope's keyId must equal KeyId, and the
        // key must be the prefix plus exactly 32 bytes.
        if (!spki.AsSpan(0, SpkiPrefix.Length).SequenceEqual(SpkiPrefix) || spki.Length != SpkiPrefix.Length + 32 || actualKeyId != KeyId || root.GetProperty("keyId").GetString() != KeyId) throw new InvalidDataException("Chave de assinatura não reconhecida.");
        string encodedSignature = root.GetProperty("signature").GetString() ?? ""; byte[] signature = Convert.FromBase64String(encodedSignature);
        // Re-encoding and comparing rejects non-canonical Base64 such as extra whitespace or
        // altered padding.
        if (signature.Length != 64 || Convert.ToBase64String(signature) != encodedSignature) throw new InvalidDataException("Assinatura malformada.");
        // The raw 32-byte public key starts right after the prefix.
        var verifier = new Ed25519Signer(); verifier.Init(false, new Ed25519PublicKeyParameters(spki, SpkiPrefix.Length));
        verifier.BlockUpdate(message, 0, message.Length);
        if (!verifier.VerifySignature(signature)) throw new InvalidDataException("Assinatura Ed25519 inválida.");
        return new(version, sequence, digest, domains);
    }

    /// <summary>
    /// The count check also rejects duplicate keys. For example, payload given twice with all four
    /// names present counts five, not four.
    /// </summary>
    private static bool ExactKeys(JsonElement obj, params string[] expected) => obj.EnumerateObject().Count() == expected.Length && expected.All(key => obj.TryGetProperty(key, out _));

    /// <summary>
    /// Returns null when the file is absent, when its sequence is below the recorded highest, or on
    /// the listed exception types.
    /// </summary>
    public static Verified? ReadCache(ProtectionLayout layout)
    {
        try
        {
            string path = CachePath(layout);
            if (!File.Exists(path)) return null;
            var result = Verify(File.ReadAllBytes(path));
            // For example, a cached sequence 5 with a recorded highest of 7 yields null, while 7
            // or above is accepted.
            return result.Sequence >= ReadHighestSequence(layout) ? result : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or CryptographicException or FormatException or ArgumentException or InvalidOperationException) { return null; }
    }

    public static Blocklist ReadBest(ProtectionLayout layout, string bundledSites, string terms) => ReadCache(layout)?.AsBlocklist() ?? Blocklist.Load(bundledSites, terms);

    public static async Task<bool> RefreshAsync(ProtectionLayout layout, HttpClient client, CancellationToken cancellationToken = default)
    {
        using var response = await client.GetAsync(ApiUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (response.StatusCode != HttpStatusCode.OK) return false;
        // ContentLength may be absent, so the read loop enforces the same limit.
        if (response.Content.Headers.ContentLength is > MaxBytes) return false;
        await using var remote = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var bounded = new MemoryStream(); var buffer = new byte[8192];
        // Stops before writing a chunk that would cross the limit. For example, at 3,995,000 bytes
        // a full 8192-byte read returns false.
        while (true) { int read = await remote.ReadAsync(buffer, cancellationToken); if (read == 0) break; if (bounded.Length + read > MaxBytes) return false; bounded.Write(buffer, 0, read); }
        byte[] bytes = bounded.ToArray();
        var candidate = Verify(bytes);
        var current = ReadCache(layout); int high = ReadHighestSequence(layout);
        // With highest 7 and cache 7, a candidate 7 is refused and 8 is stored. With no cache, a
        // candidate equal to highest is accepted, since comparing with a null sequence is false.
        if (candidate.Sequence < high || (current is not null && candidate.Sequence < current.Sequence) || candidate.Sequence == current?.Sequence) return false;
        // The cache file is written before the highest-sequence marker.
        new StateStore(layout).EnsureDirectory(); AtomicFile.Write(CachePath(layout), bytes); AtomicFile.Write(HighestPath(layout), Encoding.ASCII.GetBytes(candidate.Sequence.ToString(CultureInfo.InvariantCulture)));
        return true;
    }

    /// <summary>
    /// Redirects and cookies are off and the system proxy is used. Passing true lets the client
    /// dispose the handler.
    /// </summary>
    public static HttpClient CreateClient() => new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = true }, true) { Timeout = TimeSpan.FromSeconds(10) };

    private static int ReadHighestSequence(ProtectionLayout layout)
    {
        // A missing, unparsable or at most 1 value gives 1. NumberStyles.None rejects signs and
        // whitespace. An access denial returns int.MaxValue, so ReadCache then refuses any cached
        // list below that.
        try { return File.Exists(HighestPath(layout)) && int.TryParse(File.ReadAllText(HighestPath(layout), Encoding.ASCII), NumberStyles.None, CultureInfo.InvariantCulture, out int value) && value > 1 ? value : 1; }
        catch (IOException) { return 1; } catch (UnauthorizedAccessException) { return int.MaxValue; }
    }
    private static string CachePath(ProtectionLayout layout) => Path.Combine(layout.StateDirectory, "blocklist-signed-v1.json");
    private static string HighestPath(ProtectionLayout layout) => Path.Combine(layout.StateDirectory, "blocklist-highest-sequence.txt");
}
