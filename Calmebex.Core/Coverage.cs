namespace Calmebex.Core;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>Resposta à pergunta operacional "meu domínio está coberto?".</summary>
public sealed record CoverageAnswer(
    string Input,
    /// <summary>Host normalizado. Null quando a entrada não é um host válido.</summary>
    string? Host,
    /// <summary>Domínio que cobre o host, como o usuário o cadastrou. Null quando não há cobertura.</summary>
    string? MatchedDomain,
    /// <summary>Posição do domínio correspondente na ordem da lista, 1-based. Null quando não há cobertura.</summary>
    int? Position,
    /// <summary>Se a política NATIVA do navegador enxerga esse bloqueio (os primeiros domínios, até o
    /// limite nativo).</summary>
    bool InNativePolicy)
{
    public bool Valid => Host is not null;

    /// <summary>Coberto pela lista: o próprio host ou um domínio pai dele foi cadastrado.</summary>
    public bool Covered => MatchedDomain is not null;

    /// <summary>O host é o próprio domínio cadastrado ou o seu www — as formas que o arquivo hosts grava.
    /// Um subdomínio coberto só por herança fica fora dessa camada.</summary>
    public bool CoveredByHosts => Covered && (Host == MatchedDomain || Host == "www." + MatchedDomain);
}

/// <summary>
/// Cobertura de um host pela mesma regra do bloqueio: o host em si ou qualquer pai cadastrado por
/// inteiro (sub.tumblr.com cobre o filho).
///
/// Cobre TODA a lista: a usuária que cadastrou o domínio quer saber se está coberto, não se cabe na
/// faixa nativa de 1.000 dos navegadores.
/// </summary>
public static class Coverage
{
    /// <param name="nativeLimit">Até quanto o bloqueio nativo enxerga — só para relatar se a CAMADA do
    /// navegador ou a do sistema o produz.</param>
    public static CoverageAnswer Check(string input, IReadOnlyList<string> orderedDomains, int nativeLimit = ProtectionSnapshot.BrowserPolicyLimit)
    {
        ArgumentNullException.ThrowIfNull(orderedDomains);

        // A null input is reported as the empty string, so Input is never null.
        var raw = input?.Trim() ?? string.Empty;
        var host = NormalizeHost(raw);
        if (host is null)
            return new(raw, null, null, null, false);

        var position = new Dictionary<string, int>(StringComparer.Ordinal);
        // TryAdd keeps the first occurrence of a duplicate domain, so Position and InNativePolicy
        // reflect its earliest place in the list.
        for (var i = 0; i < orderedDomains.Count; i++)
            position.TryAdd(orderedDomains[i], i);

        var candidate = host;
        // Walks from the host towards its parents. For "a.b.example.com" it tries
        // "a.b.example.com", then "b.example.com", "example.com" and "com", returning at the first
        // registered one.
        while (true)
        {
            if (position.TryGetValue(candidate, out var index))
                return new(raw, host, candidate, index + 1, index < nativeLimit);

            var dot = candidate.IndexOf('.', StringComparison.Ordinal);
            // Stops when no dot is left, or when the dot is the last character, which would leave
            // an empty candidate.
            if (dot < 0 || dot == candidate.Length - 1)
                return new(raw, host, null, null, false);

            candidate = candidate[(dot + 1)..];
        }
    }

    /// <summary>Conversão IDNA para a forma ASCII. Um não-host válido cai no CoverageAnswer inválido
    /// em vez de virar um nome falso.</summary>
    private static readonly IdnMapping Idn = new();

    public static string? NormalizeHost(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;

        var value = input.Trim();

        // URL completa: descarta esquema, caminho, credenciais e porta.
        var scheme = value.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) value = value[(scheme + "://".Length)..];

        var cut = value.IndexOfAny(new[] { '/', '?', '#' });
        if (cut >= 0) value = value[..cut];

        var at = value.LastIndexOf('@');
        if (at >= 0) value = value[(at + 1)..];

        var colon = value.LastIndexOf(':');
        if (colon >= 0) value = value[..colon];

        // A trailing root dot and letter case are dropped so that "Example.COM." matches a listed
        // "example.com".
        value = value.TrimEnd('.').ToLowerInvariant();
        if (value.Length == 0 || value.Contains(' ', StringComparison.Ordinal)) return null;

        // Non-ASCII names become their ASCII form to match the list. Input that IDNA rejects is
        // invalid rather than a name.
        try { value = Idn.GetAscii(value); }
        catch (ArgumentException) { return null; }

        // A single label such as "localhost" is rejected. A valid host needs at least one dot.
        return value.Contains('.', StringComparison.Ordinal) ? value : null;
    }
}
