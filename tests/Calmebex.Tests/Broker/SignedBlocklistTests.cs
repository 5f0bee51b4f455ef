/*
 * Checks that SignedBlocklist refuses lists not signed by its key. Envelope builds a payload whose
 * digest and key id are right, so each case fails only at the check it aims at. Verify is expected
 * to name that check in its exception message. RefreshAsync runs over a fixed-answer HTTP handler
 * and must return false or throw, and must cache nothing.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Calmebex.Protection;

namespace Calmebex.Tests;

public class SignedBlocklistTests
{
    /// <summary>
    /// The key id the verifier expects; with it, envelopes get past the key check and reach the
    /// signature check.
    /// </summary>
    private const string KeyId = "56bc3c4428f6b68bd6309b2b7c163efe";

    /// <summary>An envelope whose digest and key id are right and whose signature is zeros.</summary>
    private static JsonObject Envelope(params string[] domains)
    {
        // The digest is computed over this exact string; domains are inserted between quotes
        // without escaping.
        var canonical = "{\"schema\":1,\"version\":\"2026-12-01.1\",\"sequence\":1,\"createdAt\":\"2026-12-01T10:00:00.000Z\",\"domains\":["
            + string.Join(',', domains.Select(d => "\"" + d + "\"")) + "]}";
        return new JsonObject
        {
            ["payload"] = JsonNode.Parse(canonical),
            ["sha256"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant(),
            ["signature"] = Convert.ToBase64String(new byte[64]),
            ["keyId"] = KeyId,
        };
    }

    /// <summary>
    /// Fails the test unless Verify throws InvalidDataException; returns its message for the checks
    /// below.
    /// </summary>
    private static string Refusal(JsonObject envelope) =>
        Assert.Throws<InvalidDataException>(() => SignedBlocklist.Verify(Encoding.UTF8.GetBytes(envelope.ToJsonString()))).Message;

    [Fact]
    public void Verify_refuses_what_the_signing_key_did_not_sign()
    {
        var extra = Envelope("bet.com");
        extra["more"] = 1;
        // One extra top-level field is enough for the envelope to be refused.
        Assert.Contains("Envelope", Refusal(extra));

        var otherKey = Envelope("bet.com");
        otherKey["keyId"] = new string('0', 32);
        // A key id of 32 zeros is refused as an unknown key.
        Assert.Contains("Chave", Refusal(otherKey));

        // With the right digest and key id, the all-zero signature is what gets refused.
        Assert.Contains("Ed25519", Refusal(Envelope("bet.com")));
        Assert.Contains("repetido", Refusal(Envelope("bet.com", "bet.com")));
    }

    /// <summary>
    /// Answers every request with the same status and body.
    /// </summary>
    private sealed class Answer(HttpStatusCode status, byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new ByteArrayContent(body) });
    }

    [Fact]
    public async Task Refresh_refuses_a_missing_an_oversized_and_an_unsigned_list_without_caching()
    {
        using var m = new TempMachine();
        async Task<bool> Refresh(HttpStatusCode status, byte[] body)
        {
            // A fresh client per call over the fixed answer; disposing it also disposes the
            // handler.
            using var client = new HttpClient(new Answer(status, body));
            return await SignedBlocklist.RefreshAsync(m.Layout, client);
        }

        // A 404 returns false instead of throwing.
        Assert.False(await Refresh(HttpStatusCode.NotFound, []));
        // A body of 4,000,001 bytes returns false, so the size limit lies below that.
        Assert.False(await Refresh(HttpStatusCode.OK, new byte[4_000_001]));
        // A well-formed but unsigned list throws instead of returning false.
        await Assert.ThrowsAsync<InvalidDataException>(() => Refresh(HttpStatusCode.OK, Encoding.UTF8.GetBytes(Envelope("bet.com").ToJsonString())));
        // None of the refusals created the state directory or left a cached list.
        Assert.False(Directory.Exists(m.Layout.StateDirectory));
        Assert.Null(SignedBlocklist.ReadCache(m.Layout));
    }
}
