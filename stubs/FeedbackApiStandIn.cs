// Stand-in for the feedback API server that FeedbackApiClient talks to, which cannot be had here:
// an in-process HttpMessageHandler with the calls the client makes (challenge, registration,
// token, and the suggested-domain and false-positive tickets), checking each signature for real.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Calmebex.Stubs;

public sealed class FeedbackApiStandIn : HttpMessageHandler
{
    private const int TokenSeconds = 600;

    private sealed record Challenge(string Purpose, string Nonce, string Message, string PublicKey, string? InstallationId);

    private readonly Dictionary<string, Challenge> _challenges = [];
    private readonly Dictionary<string, string> _installations = [];
    private readonly Dictionary<string, DateTimeOffset> _tokens = [];
    private readonly Dictionary<string, Dictionary<string, JsonObject>> _tickets = new()
    {
        ["domains"] = [],
        ["false-positives"] = [],
    };

    /// <summary>Method and path of every request received, in order.</summary>
    public List<string> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var path = request.RequestUri!.AbsolutePath;
        Requests.Add($"{request.Method} {path}");
        var body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(cancellationToken)) as JsonObject;
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return (request.Method.Method, path) switch
        {
            ("POST", "/v1/auth/challenge") => NewChallenge(body),
            ("POST", "/v1/installations") => Register(body),
            ("POST", "/v1/auth/token") => Token(body),
            (_, _) when parts is ["v1", "feedback", var kind, ..] && _tickets.ContainsKey(kind) => Feedback(request, kind, parts, body),
            _ => Error(HttpStatusCode.NotFound, "not_found"),
        };
    }

    private HttpResponseMessage NewChallenge(JsonObject? body)
    {
        string purpose, subject, publicKey;
        string? installationId = null;
        switch ((string?)body?["purpose"])
        {
            case "register" when (string?)body!["publicKey"] is { } key:
                purpose = "REGISTER";
                publicKey = key;
                subject = Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(key))).ToLowerInvariant();
                break;
            case "token" when (string?)body!["installationId"] is { } id && _installations.TryGetValue(id, out var known):
                purpose = "TOKEN";
                publicKey = known;
                subject = installationId = id;
                break;
            default:
                return Error(HttpStatusCode.BadRequest, "invalid_challenge_request");
        }

        var challengeId = Guid.NewGuid().ToString("D");
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var message = string.Join('\n', "calmebex-auth-v1", purpose, challengeId, nonce, subject);
        _challenges[challengeId] = new Challenge(purpose, nonce, message, publicKey, installationId);
        return Json(HttpStatusCode.Created, new JsonObject { ["challengeId"] = challengeId, ["nonce"] = nonce, ["message"] = message });
    }

    private HttpResponseMessage Register(JsonObject? body)
    {
        if (Redeem(body, "REGISTER") is not { } challenge)
        {
            return Error(HttpStatusCode.Unauthorized, "invalid_proof");
        }

        var id = Guid.NewGuid().ToString("D");
        _installations[id] = challenge.PublicKey;
        var answer = NewToken();
        answer["installation"] = new JsonObject { ["id"] = id };
        return Json(HttpStatusCode.Created, answer);
    }

    private HttpResponseMessage Token(JsonObject? body) =>
        Redeem(body, "TOKEN") is null ? Error(HttpStatusCode.Unauthorized, "invalid_proof") : Json(HttpStatusCode.OK, NewToken());

    /// <summary>The challenge, used once, when the nonce and the signature over its message are right.</summary>
    private Challenge? Redeem(JsonObject? body, string purpose)
    {
        if ((string?)body?["challengeId"] is not { } id || !_challenges.Remove(id, out var challenge)
            || challenge.Purpose != purpose || (string?)body["nonce"] != challenge.Nonce
            || (string?)body["signature"] is not { } signature)
        {
            return null;
        }

        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(challenge.PublicKey), out _);
        return key.VerifyData(Encoding.UTF8.GetBytes(challenge.Message), Convert.FromBase64String(signature), HashAlgorithmName.SHA256)
            ? challenge
            : null;
    }

    private JsonObject NewToken()
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        _tokens[token] = DateTimeOffset.UtcNow.AddSeconds(TokenSeconds);
        return new JsonObject { ["accessToken"] = token, ["expiresIn"] = TokenSeconds };
    }

    private HttpResponseMessage Feedback(HttpRequestMessage request, string kind, string[] parts, JsonObject? body)
    {
        if (request.Headers.Authorization is not { Scheme: "Bearer", Parameter: { } token }
            || !_tokens.TryGetValue(token, out var expires) || expires < DateTimeOffset.UtcNow)
        {
            return Error(HttpStatusCode.Unauthorized, "unauthorized");
        }

        var tickets = _tickets[kind];
        if (request.Method == HttpMethod.Get && parts.Length == 4)
        {
            return tickets.TryGetValue(parts[3], out var found)
                ? Json(HttpStatusCode.OK, (JsonObject)found.DeepClone())
                : Error(HttpStatusCode.NotFound, "ticket_not_found");
        }

        if (request.Method != HttpMethod.Post || parts.Length != 3 || (string?)body?["domain"] is not { } domain)
        {
            return Error(HttpStatusCode.BadRequest, "invalid_request");
        }

        var ticket = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString("D"),
            ["domain"] = domain,
            ["kind"] = kind == "domains" ? "suggestion" : "false_positive",
            ["status"] = "pending",
        };
        tickets[(string)ticket["id"]!] = ticket;
        return Json(HttpStatusCode.Created, (JsonObject)ticket.DeepClone());
    }

    private static HttpResponseMessage Error(HttpStatusCode status, string code) =>
        Json(status, new JsonObject { ["error"] = code });

    private static HttpResponseMessage Json(HttpStatusCode status, JsonObject body) =>
        new(status) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
}
