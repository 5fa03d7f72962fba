using System.ComponentModel;
using System.Windows;
using Forms = System.Windows.Forms;

namespace DalreRo;

/// <summary>
/// The start: the elevated command-line modes, or the tray app with its settings window, driver
/// check, update check and connection prompts.
/// </summary>
public partial class App : Application
{
    private HostModel? model;
    private HostUpdateService? updates;
    private MainWindow? window;
    private Forms.NotifyIcon? tray;
    private bool quitting;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The elevated helpers run before any window or HostModel exists and exit with their code.
        if (e.Args.FirstOrDefault() == DriverInstaller.InstallArgument) { Shutdown(DriverInstaller.RunElevatedInstall()); return; }
        if (e.Args.FirstOrDefault() == VirtualDisplayOwner.Argument) { Shutdown(VirtualDisplayOwner.Run(e.Args)); return; }

        TranslationSource.Instance.ApplyLanguage(DalreRo.Properties.Settings.Default.Language);
        model = new HostModel();
        updates = new HostUpdateService();
        window = new MainWindow(model, updates);
        // Closing the window keeps the app in the tray.
        window.Closing += (_, args) => { if (!quitting) { args.Cancel = true; window.Hide(); } };
        tray = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = "Pelbevan", Visible = true };
        tray.ContextMenuStrip = new Forms.ContextMenuStrip();
        tray.ContextMenuStrip.Items.Add(TranslationSource.Instance["TrayOpen"], null, (_, _) => ShowWindow());
        tray.ContextMenuStrip.Items.Add(TranslationSource.Instance["TrayQuit"], null, (_, _) => Quit());
        tray.DoubleClick += (_, _) => ShowWindow();
        TranslationSource.Instance.PropertyChanged += (_, _) =>
        {
            tray.ContextMenuStrip.Items[0].Text = TranslationSource.Instance["TrayOpen"];
            tray.ContextMenuStrip.Items[1].Text = TranslationSource.Instance["TrayQuit"];
        };
        model.PairingRequested += (_, _, _) => Dispatcher.BeginInvoke(ShowWindow);
        model.UsbSelectionRequested += () => Dispatcher.BeginInvoke(ShowWindow);
        model.PropertyChanged += PromptForPeer;
        if (!e.Args.Contains("--background")) ShowWindow();
        _ = DriverInstaller.CheckAndInstallAsync(key => model.SetLocalizedStatus(key));
        _ = updates.Check();
    }

    /// <summary>A connection request while the window is hidden gets its own small prompt.</summary>
    private void PromptForPeer(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(HostModel.PendingPeerName) || model?.PendingPeerName is not { } name || window?.IsVisible != false) return;
        var prompt = new ConnectionPromptWindow(name);
        prompt.Closed += (_, _) => model.AnswerPeerApproval(prompt.Approved);
        prompt.Show();
    }

    private void ShowWindow()
    {
        if (window is null) return;
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private void Quit()
    {
        quitting = true;
        window?.Close();
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        model?.Dispose();
        updates?.Dispose();
        tray?.Dispose();
        VirtualDisplayOwner.Close();
        base.OnExit(e);
    }
}
