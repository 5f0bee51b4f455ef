namespace Calmebex.Core;

/// <summary>
/// Every external destination the application may display or follow.
/// </summary>
public static class Links
{
    /// <summary>
    /// Every address must stay https, because IsAllowed rejects any other scheme even when the
    /// address is listed.
    /// </summary>
    public static readonly Uri SelfExclusion = new("https://www.gov.br/pt-br/servicos/plataforma-centralizada-de-autoexclusao-apostas");
    public static readonly Uri SelfExclusionFaq = new("https://www.gov.br/fazenda/pt-br/composicao/orgaos/secretaria-de-premios-e-apostas/autoexclusao/perguntas-frequentes-autoexclusao");
    public static readonly Uri Cvv = new("https://cvv.org.br/quero-conversar/");
    public static readonly Uri GamblersAnonymous = new("https://www.jogadoresanonimos.com.br/");
    public static readonly Uri Health = new("https://www.gov.br/saude/pt-br/assuntos/saude-de-a-a-z/s/saude-mental/nao-aposte-sua-saude");
    public static readonly Uri Repository = new("https://git.example/maintainer/betting-site-blocker");
    public static readonly Uri License = new("https://git.example/maintainer/betting-site-blocker/blob/master/LICENSE");
    public static readonly Uri Author = new("https://git.example/maintainer");
    public static readonly Uri Website = new("https://maintainer.example/betting-site-blocker/");

    /// <summary>Phone numbers for the two Brazilian lines the application names.</summary>
    public const string CvvPhone = "188";
    /// <summary>
    /// The phone numbers are plain strings outside All, so IsAllowed never covers them.
    /// </summary>
    public const string EmergencyPhone = "192";

    /// <summary>
    /// IsAllowed compares by Uri equality against this list only. A new destination must be
    /// declared above and also added here, or it will never be proposed.
    /// </summary>
    public static IReadOnlyList<Uri> All { get; } =
    [
        SelfExclusion, SelfExclusionFaq, Cvv, GamblersAnonymous, Health,
        Repository, License, Author, Website,
    ];

    /// <summary>True when the address is one the application is allowed to propose.</summary>
    public static bool IsAllowed(Uri? uri) =>
        uri is not null && uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttps && All.Any(allowed => allowed == uri);
}
