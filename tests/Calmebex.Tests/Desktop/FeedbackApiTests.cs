/*
 * Runs FeedbackApiClient against an in-process HTTP handler that logs each request as its method
 * and path. Every test gets its own temporary identity directory. FeedbackIdentity keeps what the
 * client registers there, so a second client built over the same directory signs in instead of
 * registering. All clients of a test share the one handler.
 */
using Calmebex.Desktop.Services;
using Calmebex.Stubs;

namespace Calmebex.Tests;

/// <summary>FeedbackApiClient and FeedbackIdentity against the stand-in of the feedback API.</summary>
public sealed class FeedbackApiTests : IDisposable
{
    private readonly string _identity = Directory.CreateTempSubdirectory("calmebex-identity-").FullName;
    private readonly FeedbackApiStandIn _api = new();

    /// <summary>
    /// xUnit builds a fresh instance for each test and disposes it afterwards, which removes the
    /// identity files.
    /// </summary>
    public void Dispose() => Directory.Delete(_identity, recursive: true);

    /// <summary>
    /// disposeHandler: false lets each client be disposed without disposing the shared handler.
    /// </summary>
    private FeedbackApiClient Client() => new(new FeedbackIdentity(_identity), new HttpClient(_api, disposeHandler: false));

    [Fact]
    public async Task A_suggestion_is_pending_and_kept_apart_from_false_positives()
    {
        using var client = Client();
        // The domain is lowercased on the way. Suggestions and false-positive reports keep
        // separate last tickets, so after the first submit only the suggestion slot has one.
        var suggestion = await client.SubmitAsync("Apostas-Novas.com", false, "BETTING");
        Assert.Equal(("apostas-novas.com", "Aguardando análise"), (suggestion.Domain, suggestion.StatusLabel));
        Assert.Equal(suggestion.Id, (await client.CheckLastAsync(false))!.Id);
        Assert.Null(await client.CheckLastAsync(true));

        var report = await client.SubmitAsync("banco-legitimo.com.br", true, "LEGITIMATE_SITE");
        Assert.Equal(report.Id, (await client.CheckLastAsync(true))!.Id);
        Assert.Equal(suggestion.Id, (await client.CheckLastAsync(false))!.Id);
        // First use runs the challenge, then installation registration, then the submit.
        Assert.Equal(["POST /v1/auth/challenge", "POST /v1/installations", "POST /v1/feedback/domains"], _api.Requests[..3]);
    }

    [Fact]
    public async Task A_second_client_signs_in_without_registering_again()
    {
        using (var first = Client())
        {
            await first.SubmitAsync("apostas-novas.com", false, "CASINO");
        }

        // Clearing the log isolates the second client's calls.
        _api.Requests.Clear();
        using var second = Client();
        Assert.Equal("apostas-novas.com", (await second.CheckLastAsync(false))!.Domain);
        Assert.Equal(["POST /v1/auth/challenge", "POST /v1/auth/token"], _api.Requests[..2]);
        Assert.DoesNotContain("POST /v1/installations", _api.Requests);
    }

    [Fact]
    public async Task Bad_input_is_refused_before_any_request_and_an_unknown_ticket_is_an_error()
    {
        using var client = Client();
        // A full URL instead of a bare domain, and a false-positive category on a suggestion, both
        // throw before any request is sent.
        await Assert.ThrowsAsync<ArgumentException>(() => client.SubmitAsync("https://apostas-novas.com/entrar", false, "BETTING"));
        await Assert.ThrowsAsync<ArgumentException>(() => client.SubmitAsync("apostas-novas.com", false, "LEGITIMATE_SITE"));
        Assert.Empty(_api.Requests);

        // A random ticket stored in the identity directory is unknown to the API, and its 404
        // becomes an InvalidOperationException.
        new FeedbackIdentity(_identity).SetTicketId(true, Guid.NewGuid().ToString("D"));
        using var reader = Client();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => reader.CheckLastAsync(true));
        Assert.Equal("API indisponível (HTTP 404).", error.Message);
    }
}
