/*
 * Backs the support page. It has links to support services, a command that copies the phone number
 * through Main.Launcher and then shows a confirmation, and a Contacted flag kept in Main's journey
 * data.
 */
using System.Windows.Input;
using Calmebex.Core;
using Calmebex.Desktop.Infrastructure;

namespace Calmebex.Desktop.ViewModels;

public sealed class SupportViewModel : PageViewModel
{
    private string? _copyFeedback;

    public SupportViewModel(MainViewModel main) : base(main)
    {
        CopyCvvCommand = new RelayCommand(() =>
        {
            Main.Launcher.CopyText(Links.CvvPhone);
            // The feedback is set after the copy call returns and is raised through Set so
            // bindings update. Nothing in this class clears it afterwards.
            CopyFeedback = "Número 188 copiado.";
        });
    }

    public ICommand CopyCvvCommand { get; }

    public string? CopyFeedback
    {
        get => _copyFeedback;
        private set => Set(ref _copyFeedback, value);
    }

    public Uri CvvUrl => Links.Cvv;
    public Uri GroupsUrl => Links.GamblersAnonymous;
    public Uri HealthUrl => Links.Health;

    public bool Contacted
    {
        get => Main.Data.Journey.SupportContacted;
        // Writes go through Main.SetSupportContacted while reads come from Main.Data.Journey, so
        // no copy of the flag lives here.
        set => Main.SetSupportContacted(value);
    }
}
