/*
 * Starts the desktop app by building the main window, giving its view model the system, shell,
 * dialog and store services, and showing it. A 20-second timer then calls Tick, skipping any tick
 * that comes while the view model is busy.
 */
using System.Windows;
using System.Windows.Threading;
using Calmebex.Desktop.Services;
using Calmebex.Desktop.ViewModels;
using Calmebex.Desktop.Views;
using Calmebex.Core;

namespace Calmebex.Desktop;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var window = new MainWindow();
        // A non-blank CALMEBEX_DATA_DIR replaces the default store directory. An empty or
        // whitespace value falls back to the default.
        var dataOverride = Environment.GetEnvironmentVariable("CALMEBEX_DATA_DIR");
        var store = new AppStore(string.IsNullOrWhiteSpace(dataOverride) ? AppStore.DefaultDirectory : dataOverride);
        var viewModel = new MainViewModel(new SystemProtectionService(), new ShellLauncher(), new DialogService(window), store);
        window.DataContext = viewModel;
        MainWindow = window;
        window.Show();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        timer.Tick += (_, _) => { if (!viewModel.IsBusy) viewModel.Tick(); };
        timer.Start();
        // The window is shown and the timer started before this await, so the UI appears while the
        // view model is still initializing.
        await viewModel.InitializeAsync();
    }
}
