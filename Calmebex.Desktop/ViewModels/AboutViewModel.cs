/*
 * Supplies the About page with fixed project links and the running build's version, taken from the
 * assembly's informational version attribute. A check for pre-release or build-metadata markers in
 * that version picks the title and note the page shows.
 */
using System.Reflection;
using Calmebex.Core;

namespace Calmebex.Desktop.ViewModels;

/// <summary>
/// "Sobre" page: permanent body — purpose, and the link to the 100%-open repository.
/// </summary>
public sealed class AboutViewModel : PageViewModel
{
    public AboutViewModel(MainViewModel main) : base(main)
    {
    }

    public Uri Repository => Links.Repository;

    public Uri License => Links.License;

    public Uri Author => Links.Author;

    public Uri Website => Links.Website;

    public string Version => AppVersion;

    public bool IsDevelopmentBuild => IsDevelopmentVersion(AppVersion);

    public string BuildTitle => IsDevelopmentBuild ? "Versão de desenvolvimento" : "Versão publicada";

    public string BuildNote => IsDevelopmentBuild
        ? "Protótipo interno, sem liberação para distribuição pública. A distribuição depende de assinatura de código confiável, testes em máquina virtual e da conclusão da análise do Microsoft Defender."
        : "A versão oficial é assinada digitalmente (editor: SignPath Foundation, em nome do projeto Recomeço). Confira a assinatura e o SHA-256 na página de download.";

    /// <summary>
    /// A '-' or '+' in the version, or the "?" fallback, marks a development build: "1.2.0-beta"
    /// and "1.2.0+abc" count as development, "1.2.0" as published.
    /// </summary>
    internal static bool IsDevelopmentVersion(string version) =>
        version.Contains('-', StringComparison.Ordinal) ||
        version.Contains('+', StringComparison.Ordinal) ||
        version == "?";

    /// <summary>
    /// Without the attribute, FirstOrDefault yields null and the value falls back to "?", which is
    /// treated as a development build.
    /// </summary>
    private static string AppVersion =>
        typeof(AboutViewModel).Assembly
            .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion ?? "?";
}
