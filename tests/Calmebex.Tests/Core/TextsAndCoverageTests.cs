/*
 * Covers the small text and input helpers: coverage lookup for a typed address, duration wording,
 * name cleaning, the address allow-list and the message rotation. Each helper is called directly
 * with literal input, so every assertion is a worked example of its rules.
 */
using Calmebex.Core;

namespace Calmebex.Tests;

public class TextsAndCoverageTests
{
    [Fact]
    public void Coverage_strips_a_url_down_to_its_host_and_finds_the_parent()
    {
        // Scheme, credentials, port, path and query are dropped and the host is lowercased. The
        // match is the parent domain, and Position is 1-based, so example.com, second in the list,
        // is 2. The hosts file covers only a domain and its www form, so sub.example.com is not
        // covered there.
        var answer = Coverage.Check("https://user:pw@Sub.Example.COM:8443/path?q=1", ["other.com", "example.com"]);
        Assert.Equal("sub.example.com", answer.Host);
        Assert.Equal("example.com", answer.MatchedDomain);
        Assert.Equal(2, answer.Position);
        Assert.True(answer.InNativePolicy);
        Assert.False(answer.CoveredByHosts);
        Assert.True(Coverage.Check("www.example.com", ["example.com"]).CoveredByHosts);
    }

    [Fact]
    public void Coverage_reports_the_native_limit_an_uncovered_host_and_invalid_input()
    {
        // c.com is third, past a native limit of 2. It is still covered by the list but not by the
        // browsers' native policy.
        var past = Coverage.Check("c.com", ["a.com", "b.com", "c.com"], nativeLimit: 2);
        Assert.True(past.Covered);
        Assert.False(past.InNativePolicy);

        Assert.False(Coverage.Check("bet.com", ["example.com"]).Covered);
        // A single-label host, blank input and a space inside the host are all rejected as
        // invalid, not merely reported as uncovered.
        Assert.False(Coverage.Check("localhost", ["example.com"]).Valid);
        Assert.False(Coverage.Check("  ", ["example.com"]).Valid);
        Assert.False(Coverage.Check("a b.com", ["example.com"]).Valid);
    }

    [Fact]
    public void Duration_text_rounds_up_to_the_minute()
    {
        // 59 s rounds up to 1 min. One second past an hour shows the minutes padded to two digits.
        // 1501 min is 25 h 1 min, and the day form drops the minute.
        Assert.Equal("0 min", DurationText.Of(TimeSpan.Zero));
        Assert.Equal("1 min", DurationText.Of(TimeSpan.FromSeconds(59)));
        Assert.Equal("1 h 01 min", DurationText.Of(new TimeSpan(1, 0, 1)));
        Assert.Equal("2 h", DurationText.Of(TimeSpan.FromHours(2)));
        Assert.Equal("1 dia e 1 h", DurationText.Of(TimeSpan.FromMinutes(1501)));
        Assert.Equal("2 dias", DurationText.Of(TimeSpan.FromDays(2)));
        Assert.Equal("48 horas", DurationText.Hours(TimeSpan.FromHours(48)));
    }

    [Fact]
    public void Names_are_cleaned_and_capped_at_forty_characters()
    {
        // Zero-width and direction-control characters are removed, and whitespace is collapsed and
        // trimmed.
        Assert.Equal("Ana Maria", ProfileRules.NormalizeName("  Ana \u200B\u202E  Maria\t"));
        Assert.Equal(string.Empty, ProfileRules.NormalizeName(null));
        Assert.Equal(new string('a', 40), ProfileRules.NormalizeName(new string('a', 45)));
        // 39 letters plus " b" is 41 characters. Cutting at 40 leaves a trailing space, which is
        // trimmed, giving 39.
        Assert.Equal(new string('a', 39), ProfileRules.NormalizeName(new string('a', 39) + " b"));
    }

    [Fact]
    public void Only_listed_https_addresses_are_allowed()
    {
        Assert.True(Links.IsAllowed(Links.Cvv));
        // The same host over http is refused, as is any host that is not listed.
        Assert.False(Links.IsAllowed(new Uri("http://cvv.org.br/quero-conversar/")));
        Assert.False(Links.IsAllowed(new Uri("https://bet.example/")));
        Assert.False(Links.IsAllowed(null));
    }

    [Fact]
    public void Next_message_is_never_the_current_one()
    {
        // A fixed seed makes the 50 draws for each index repeatable.
        var random = new Random(7);
        for (var current = 0; current < Motivation.Messages.Count; current++)
        {
            for (var draw = 0; draw < 50; draw++)
            {
                var next = Motivation.Next(current, random);
                Assert.NotEqual(current, next);
                Assert.InRange(next, 0, Motivation.Messages.Count - 1);
            }
        }
    }
}
