/*
 * Exercises MainViewModel over the real SystemProtectionService, using a TempMachine's file layout
 * and registry and an AppStore in a folder under it. The dialogs decline every confirmation and
 * return no name, and the launcher does nothing, so only the view model's own logic runs. The
 * machine is changed by driving the engine directly, and InitializeAsync or RefreshAsync must run
 * before the view model reflects the change.
 */
using Calmebex.Core;
using Calmebex.Desktop.Services;
using Calmebex.Desktop.ViewModels;
using Calmebex.Protection;

namespace Calmebex.Tests;

/// <summary>MainViewModel as App joins it, over SystemProtectionService on a temp layout.</summary>
public class MainViewModelTests
{
    /// <summary>
    /// This data folder sits beside the test binaries and holds the site and term lists read below.
    /// </summary>
    private static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");

    private sealed class Dialogs : IDialogService
    {
        public bool Confirm(string title, string message, string confirmLabel, string cancelLabel) => false;

        public void Inform(string title, string message, string closeLabel) { }

        public string? AskName(string current) => null;
    }

    private sealed class Launcher : IExternalLauncher
    {
        public void Open(Uri address) { }

        public void CopyText(string text) { }
    }

    /// <summary>
    /// Each call builds a view model over the same machine and app folder, which is how the
    /// onboarding test checks that the name persisted.
    /// </summary>
    private static MainViewModel Main(TempMachine m) => new(
        new SystemProtectionService(m.Layout, m.Registry), new Launcher(), new Dialogs(), new AppStore(Path.Combine(m.Root, "app")));

    [Fact]
    public async Task Status_follows_what_the_broker_left_and_disable_ends_the_stretch()
    {
        using var m = new TempMachine();
        var engine = m.Engine();
        // The engine applies the protection and CommitmentGuard starts the lock, leaving the state
        // that the view model must read.
        engine.Enable(SignedBlocklist.ReadBest(m.Layout, Path.Combine(Data, "sites.txt"), Path.Combine(Data, "terms.txt")), TempMachine.UserSid);
        new CommitmentGuard(m.Layout).AfterEnable();
        var main = Main(m);

        await main.InitializeAsync();

        Assert.Equal(ProtectionLevel.Active, main.Level);
        // No verification has run, so there is no proof and the state stays AppliedUnverified,
        // which asks for a blocking check.
        Assert.Equal(EffectiveState.AppliedUnverified, main.Effective);
        Assert.Equal("Proteção aplicada, falta confirmar", main.Home.StatusTitle);
        Assert.Equal(NextStep.VerifyBlocking, main.NextStep);
        Assert.True(main.IsLocked);
        // A lock that has just started has 24 hours left, shown as one day.
        Assert.Equal("Desativar · faltam 1 dia", main.ProtectionPage.DisableLabel);
        Assert.NotNull(main.Data.Journey.SessionStartedAt);

        // Disable is called on the engine itself, so the lock does not stop it. After the refresh
        // the view model sees Inactive and closes the journey stretch.
        engine.Disable(null);
        await main.RefreshAsync();

        Assert.Equal(ProtectionLevel.Inactive, main.Level);
        Assert.False(main.IsLocked);
        Assert.Null(main.Data.Journey.SessionStartedAt);
        Assert.Equal("Uma barreira a seu favor", main.Home.StatusTitle);
    }

    [Fact]
    public async Task Onboarding_saves_and_greets_the_normalized_name()
    {
        using var m = new TempMachine();
        var main = Main(m);
        await main.InitializeAsync();
        Assert.True(main.IsOnboarding);
        var homeAfterBusy = false;
        // Records whether Home was notified at some point while IsBusy was already false, so the
        // home texts are known to refresh after the busy flag clears.
        main.Home.PropertyChanged += (_, _) => homeAfterBusy |= !main.IsBusy;
        // With nothing applied, there is nothing to verify.
        await main.VerifyAsync();
        Assert.Equal("Nada para testar ainda.", main.LastOperation!.Title);
        Assert.True(homeAfterBusy);
        Assert.Equal("Ativar minha proteção", main.Home.NextStepAction);

        // Two steps reach the name step. The third NextCommand, with a name set, finishes
        // onboarding and stores the normalized name.
        main.Onboarding.NextCommand.Execute(null);
        main.Onboarding.NextCommand.Execute(null);
        Assert.True(main.Onboarding.IsNameStep);
        main.Onboarding.Name = "  Ana \u200B  Maria ";
        main.Onboarding.NextCommand.Execute(null);

        Assert.False(main.IsOnboarding);
        Assert.Equal("Olá, Ana Maria.", main.Home.Greeting);
        // A second view model over the same store skips onboarding and reads the saved name.
        var again = Main(m);
        await again.InitializeAsync();
        Assert.False(again.IsOnboarding);
        Assert.Equal("Ana Maria", again.Data.PreferredName);
    }

    [Fact]
    public async Task Coverage_answers_on_the_protection_page()
    {
        using var m = new TempMachine();
        var main = Main(m);
        await main.InitializeAsync();

        var notified = new List<string?>();
        // Notifications are cleared after the query is set, so only those raised by the command
        // count. An empty property name means all properties changed and is accepted too.
        main.ProtectionPage.PropertyChanged += (_, e) => notified.Add(e.PropertyName);
        main.ProtectionPage.CoverageQuery = "https://www.bet365.com/pt/esportes";
        notified.Clear();
        main.CheckCoverageCommand.Execute(null);
        Assert.Contains(notified, name => name is "" or nameof(main.ProtectionPage.CoverageText));
        // The URL is reduced to its host and matched to its list entry, here first in the list and
        // so within the native limit.
        Assert.Equal("www.bet365.com está coberto (bet365.com, posição 1). Bloqueio do próprio navegador e lista completa (PAC), além do arquivo hosts.",
            main.ProtectionPage.CoverageText);

        // An empty query gives the prompt text instead of a result.
        main.ProtectionPage.CoverageQuery = "";
        main.CheckCoverageCommand.Execute(null);
        Assert.Equal("Digite um endereço, como exemplo.com.", main.ProtectionPage.CoverageText);
    }
}
