/*
 * Sends domain reports to one fixed API origin and reads back the status of the last report of
 * each kind. Both public calls take one semaphore and then go through AuthorizedAsync, which gets
 * a bearer token from TokenAsync. TokenAsync either registers the installation or asks for a
 * token; both paths fetch a server challenge, check its text and return a signature from the
 * identity object. The token is cached in two fields and dropped after a 401, which triggers one
 * retry. Every request passes through SendAsync's path and redirect checks, and every body passes
 * through ParseAsync's size cap.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Calmebex.Desktop.Services;

public sealed class FeedbackApiClient : IDisposable
{
    public const string Origin = "https://feedback-api.example";
    private static readonly Uri Api = new(Origin);
    /// <summary>
    /// Needs at least two dot-separated labels of 1 to 63 lower-case ASCII letters, digits or
    /// hyphens, with no hyphen at either end of a label. Input must already be lower-cased and
    /// converted to ASCII, because the pattern has no upper-case or non-ASCII ranges.
    /// </summary>
    private static readonly Regex Hostname = new(
        @"^(?=.{1,253}$)(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Limit in bytes, checked against the declared Content-Length and again against the bytes
    /// actually read.
    /// </summary>
    private const int MaxResponseBytes = 32_768;
    /// <summary>
    /// Keeps the token fields and the identity's stored ids to one call at a time; the private
    /// helpers take no lock and rely on the public callers holding it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HttpClient _http;
    private readonly FeedbackIdentity _identity;
    /// <summary>
    /// True only when the constructor built the client, so Dispose leaves a caller's HttpClient
    /// alone.
    /// </summary>
    private readonly bool _ownsHttp;
    /// <summary>
    /// Null with a default expiry means no token is cached; TokenAsync fetches one on the next
    /// call.
    /// </summary>
    private string? _accessToken;
    private DateTimeOffset _expiresAt;

    public FeedbackApiClient(FeedbackIdentity? identity = null, HttpClient? http = null)
    {
        _identity = identity ?? new FeedbackIdentity();
        _ownsHttp = http is null;
        // Automatic redirects are off so SendAsync sees any 3xx response and can refuse it.
        _http = http ?? new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
        });
        // The timeout is also set on a supplied client.
        _http.Timeout = TimeSpan.FromSeconds(12);
    }

    public static string? NormalizeHostname(string? raw)
    {
        // The raw length cap bounds the work done before trimming.
        if (string.IsNullOrWhiteSpace(raw) || raw.Length > 512) return null;
        string value = raw.Trim().TrimEnd('.').ToLowerInvariant();
        // These characters belong to URLs, ports, credentials, queries, wildcards or
        // percent-encoding, none of which a bare hostname may contain.
        if (value.Any(ch => char.IsWhiteSpace(ch) || "/\\:@?#%*".Contains(ch))) return null;
        // Four characters is the shortest form that can pass, such as "a.bc". Dotted IPv4 literals
        // are rejected here; IPv6 literals already failed on ':'.
        if (value.Length is < 4 or > 253 || IPAddress.TryParse(value, out _)) return null;
        // IdnMapping turns Unicode labels into "xn--" form and throws ArgumentException on invalid
        // labels, which becomes null.
        try { value = new IdnMapping().GetAscii(value); } catch (ArgumentException) { return null; }
        value = value.ToLowerInvariant();
        if (!Hostname.IsMatch(value) || value.EndsWith(".local", StringComparison.Ordinal) ||
            value.EndsWith(".localhost", StringComparison.Ordinal) ||
            value.EndsWith(".internal", StringComparison.Ordinal) ||
            value.EndsWith(".test", StringComparison.Ordinal) ||
            value.EndsWith(".invalid", StringComparison.Ordinal) ||
            value.EndsWith(".example", StringComparison.Ordinal))
        {
            return null;
        }
        return value;
    }

    /// <summary>
    /// Input is checked before taking the lock, so bad arguments throw ArgumentException with no
    /// network traffic. The allowed reasons depend on the report kind. Either 201 or 200 counts as
    /// success.
    /// </summary>
    public async Task<FeedbackTicket> SubmitAsync(string domain, bool falsePositive, string reason,
        CancellationToken cancellationToken = default)
    {
        string hostname = NormalizeHostname(domain) ??
            throw new ArgumentException("Informe somente o domínio, sem URL, porta ou caminho.", nameof(domain));
        string[] allowed = falsePositive
            ? ["LEGITIMATE_SITE", "SHARED_INFRASTRUCTURE", "INCORRECT_DOMAIN", "OTHER"]
            : ["BETTING", "CASINO", "LOTTERY", "OTHER"];
        // The comparison is ordinal and case-sensitive, so "betting" is rejected.
        if (Array.IndexOf(allowed, reason) < 0)
            throw new ArgumentException("Motivo inválido.", nameof(reason));

        // WaitAsync sits outside the try, so a cancelled wait never reaches the Release in
        // finally.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            using HttpResponseMessage response = await AuthorizedAsync(HttpMethod.Post,
                falsePositive ? "/v1/feedback/false-positives" : "/v1/feedback/domains",
                new { domain = hostname, reason }, cancellationToken);
            using JsonDocument json = await ParseAsync(response, cancellationToken);
            if (response.StatusCode is not (HttpStatusCode.Created or HttpStatusCode.OK))
                throw ApiError(json, response.StatusCode);
            FeedbackTicket ticket = Ticket(json);
            // The id is kept per report kind only after the response parsed as a valid ticket, and
            // CheckLastAsync reads it back.
            _identity.SetTicketId(falsePositive, ticket.Id);
            return ticket;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns null with no network traffic when no ticket of that kind was stored. The stored id
    /// becomes part of the path, so SendAsync's path rules apply to it.
    /// </summary>
    public async Task<FeedbackTicket?> CheckLastAsync(bool falsePositive,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            string? ticketId = _identity.LastTicketId(falsePositive);
            if (ticketId is null) return null;
            using HttpResponseMessage response = await AuthorizedAsync(HttpMethod.Get,
                (falsePositive ? "/v1/feedback/false-positives/" : "/v1/feedback/domains/") + ticketId,
                null, cancellationToken);
            using JsonDocument json = await ParseAsync(response, cancellationToken);
            if (response.StatusCode is not HttpStatusCode.OK)
                throw ApiError(json, response.StatusCode);
            return Ticket(json);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Retries at most once. Clearing both token fields makes TokenAsync skip its cache. A second
    /// 401 is returned as is, and the caller turns it into ApiError.
    /// </summary>
    private async Task<HttpResponseMessage> AuthorizedAsync(HttpMethod method, string path, object? body,
        CancellationToken cancellationToken)
    {
        string jwt = await TokenAsync(cancellationToken);
        HttpResponseMessage response = await SendAsync(method, path, body, jwt, cancellationToken);
        if (response.StatusCode != HttpStatusCode.Unauthorized) return response;
        response.Dispose();
        _accessToken = null;
        _expiresAt = default;
        jwt = await TokenAsync(cancellationToken);
        return await SendAsync(method, path, body, jwt, cancellationToken);
    }

    private async Task<string> TokenAsync(CancellationToken cancellationToken)
    {
        // A cached token is reused until 30 seconds before expiry; with expiresIn 300 received at
        // T, reuse stops at T+270.
        if (_accessToken is not null && _expiresAt > DateTimeOffset.UtcNow.AddSeconds(30)) return _accessToken;
        string? installationId = _identity.InstallationId;
        if (installationId is null)
        {
            string publicKey = _identity.PublicKeyBase64();
            string appVersion = typeof(FeedbackApiClient).Assembly.GetName().Version?.ToString() ?? "0.1.0";
            // The device fingerprint is the lower-case hex SHA-256 of the decoded public key, 64
            // characters, and it becomes the challenge subject.
            string deviceFingerprint = Convert.ToHexString(SHA256.HashData(
                Convert.FromBase64String(publicKey))).ToLowerInvariant();
            Challenge challenge = await ChallengeAsync(new
            {
                purpose = "register",
                clientPlatform = "windows",
                appVersion,
                publicKey,
            }, "REGISTER", deviceFingerprint, cancellationToken);
            using HttpResponseMessage registered = await SendAsync(HttpMethod.Post, "/v1/installations",
                Proof(challenge), null, cancellationToken);
            using JsonDocument json = await ParseAsync(registered, cancellationToken);
            if (registered.StatusCode != HttpStatusCode.Created) throw ApiError(json, registered.StatusCode);
            // The registration reply carries both the installation id and the first token. The id
            // is saved before StoreToken, so it is kept even if the token is rejected.
            string newId = json.RootElement.GetProperty("installation").GetProperty("id").GetString()!;
            _identity.SetInstallationId(newId);
            StoreToken(json.RootElement);
        }
        else
        {
            // Once registered, the installation id itself is the challenge subject.
            Challenge challenge = await ChallengeAsync(new
            {
                purpose = "token",
                installationId,
            }, "TOKEN", installationId, cancellationToken);
            using HttpResponseMessage authenticated = await SendAsync(HttpMethod.Post, "/v1/auth/token",
                Proof(challenge), null, cancellationToken);
            using JsonDocument json = await ParseAsync(authenticated, cancellationToken);
            if (authenticated.StatusCode != HttpStatusCode.OK) throw ApiError(json, authenticated.StatusCode);
            StoreToken(json.RootElement);
        }
        // Not null here, because both branches end in StoreToken, which either sets the token or
        // throws.
        return _accessToken!;
    }

    /// <summary>
    /// Sent without a bearer token. The id must be a hyphenated GUID and the nonce 20 to 128
    /// characters long. The server's message must equal the local newline-joined text, for example
    /// "calmebex-auth-v1\nTOKEN\n&lt;id&gt;\n&lt;nonce&gt;\n&lt;installationId&gt;", so only text
    /// of this fixed layout is ever signed.
    /// </summary>
    private async Task<Challenge> ChallengeAsync(object payload, string purpose, string subject,
        CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await SendAsync(HttpMethod.Post, "/v1/auth/challenge", payload,
            null, cancellationToken);
        using JsonDocument json = await ParseAsync(response, cancellationToken);
        if (response.StatusCode != HttpStatusCode.Created) throw ApiError(json, response.StatusCode);
        JsonElement root = json.RootElement;
        string id = root.GetProperty("challengeId").GetString()!;
        string nonce = root.GetProperty("nonce").GetString()!;
        if (!Guid.TryParseExact(id, "D", out _) || nonce.Length is < 20 or > 128)
            throw new InvalidDataException("Challenge inválido.");
        string expected = string.Join('\n', "calmebex-auth-v1", purpose, id, nonce, subject);
        if (root.GetProperty("message").GetString() != expected)
            throw new InvalidDataException("Mensagem de autenticação não corresponde ao protocolo.");
        return new Challenge(id, nonce, expected);
    }

    /// <summary>
    /// Echoes the challenge id and nonce alongside a signature over the locally built message.
    /// </summary>
    private object Proof(Challenge challenge) => new
    {
        challengeId = challenge.Id,
        nonce = challenge.Nonce,
        signature = _identity.Sign(challenge.ExpectedMessage),
    };

    private void StoreToken(JsonElement json)
    {
        string token = json.GetProperty("accessToken").GetString()!;
        int expiresIn = json.GetProperty("expiresIn").GetInt32();
        // expiresIn must lie between 1 and 600 seconds; GetInt32 throws first if the value is not
        // an integer.
        if (string.IsNullOrEmpty(token) || token.Length > 8192 || expiresIn is < 1 or > 600)
            throw new InvalidDataException("Token inválido.");
        _accessToken = token;
        // The expiry is counted from the local clock at receipt, not from any server time.
        _expiresAt = DateTimeOffset.UtcNow.AddSeconds(expiresIn);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, string? jwt,
        CancellationToken cancellationToken)
    {
        // A path must start with "/v1/" and hold no "//", '?' or '#', so resolving it against the
        // fixed base keeps every request a plain path on that origin.
        if (!path.StartsWith("/v1/", StringComparison.Ordinal) || path.Contains("//", StringComparison.Ordinal) ||
            path.Contains('?', StringComparison.Ordinal) || path.Contains('#', StringComparison.Ordinal))
        {
            throw new ArgumentException("Caminho de API inválido.", nameof(path));
        }
        // The request is disposed after sending; the response is not, and the caller owns it.
        using var request = new HttpRequestMessage(method, new Uri(Api, path));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
        if (jwt is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
        if (body is not null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }
        // ResponseHeadersRead returns once headers arrive, so ParseAsync enforces the size cap
        // while streaming instead of after full buffering.
        HttpResponseMessage response = await _http.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        int code = (int)response.StatusCode;
        // Since redirects are not followed, any 3xx response is disposed here and reported as an
        // error.
        if (code is >= 300 and <= 399)
        {
            response.Dispose();
            throw new HttpRequestException("Redirecionamento da API recusado.");
        }
        return response;
    }

    private static async Task<JsonDocument> ParseAsync(HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        long? declaredLength = response.Content.Headers.ContentLength;
        // Without a Content-Length header the lifted comparison is false, and only the read loop's
        // check applies.
        if (declaredLength > MaxResponseBytes) throw new InvalidDataException("Resposta da API excede limite.");
        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var output = new MemoryStream();
        byte[] chunk = new byte[4096];
        while (true)
        {
            int count = await stream.ReadAsync(chunk, cancellationToken);
            if (count == 0) break;
            // Checked before writing; 32,000 bytes held plus a 4,096-byte chunk gives 36,096,
            // which throws.
            if (output.Length + count > MaxResponseBytes) throw new InvalidDataException("Resposta da API excede limite.");
            output.Write(chunk, 0, count);
        }
        // An error body that is not JSON, such as a gateway's HTML page, reads as an empty object,
        // so ApiError falls back to the message with the HTTP status.
        try { return JsonDocument.Parse(output.ToArray()); }
        catch (JsonException) when (!response.IsSuccessStatusCode) { return JsonDocument.Parse("{}"); }
    }

    /// <summary>
    /// The id must be a hyphenated GUID; the domain, kind and status strings are copied unchecked.
    /// GetProperty throws if any of them is missing.
    /// </summary>
    private static FeedbackTicket Ticket(JsonDocument doc)
    {
        JsonElement root = doc.RootElement;
        string id = root.GetProperty("id").GetString()!;
        if (!Guid.TryParseExact(id, "D", out _)) throw new InvalidDataException("Ticket inválido.");
        return new FeedbackTicket(id, root.GetProperty("domain").GetString()!,
            root.GetProperty("kind").GetString()!, root.GetProperty("status").GetString()!);
    }

    /// <summary>
    /// Returns rather than throws, so callers write "throw ApiError(...)".
    /// </summary>
    private static InvalidOperationException ApiError(JsonDocument json, HttpStatusCode status)
    {
        // Unknown, missing or non-text error codes, and bodies that are not objects, fall back to a
        // generic message that shows the HTTP status, so the user sees one of a fixed set of texts.
        JsonElement root = json.RootElement;
        string code = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out JsonElement value) &&
            value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
        string message = code switch
        {
            "already_in_reviewed_catalog" => "O domínio já faz parte do catálogo revisado.",
            "domain_not_in_public_blocklist" => "O domínio não corresponde à lista pública assinada.",
            "rate_limited" => "Limite de envios alcançado. Tente novamente mais tarde.",
            "installation_unavailable" => "Instalação indisponível. Revise a identidade local.",
            _ => string.Create(CultureInfo.InvariantCulture, $"API indisponível (HTTP {(int)status})."),
        };
        return new InvalidOperationException(message);
    }

    /// <summary>
    /// Disposes the HttpClient only when this instance created it.
    /// </summary>
    public void Dispose()
    {
        _gate.Dispose();
        if (_ownsHttp) _http.Dispose();
    }

    /// <summary>
    /// ExpectedMessage is the locally built text, which Proof signs in place of the server's copy.
    /// </summary>
    private sealed record Challenge(string Id, string Nonce, string ExpectedMessage);
}
