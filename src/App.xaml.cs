namespace DalreRo;

using System.ComponentModel;
using System.Windows;
using Forms = System.Windows.Forms;

/// <summary>
/// The start: the elevated command-line modes, or the tray app with its settings window, driver
/// check, update check and connection prompts.
/// </summary>
public partial class App : Application
{
    HostModel? _model;
    HostUpdateService? _updates;
    MainWindow? _window;
    Forms.NotifyIcon? _tray;
    ConnectionPromptWindow? _prompt;
    bool _quitting;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The elevated helpers run before any window or HostModel exists and exit with their code.
        if (e.Args.FirstOrDefault() == DriverInstaller.InstallArgument) { Shutdown(DriverInstaller.RunElevatedInstall()); return; }
        if (e.Args.FirstOrDefault() == VirtualDisplayOwner.Argument) { Shutdown(VirtualDisplayOwner.Run(e.Args)); return; }

        TranslationSource.Instance.ApplyLanguage(DalreRo.Properties.Settings.Default.Language);
        _model = new HostModel();
        _updates = new HostUpdateService();
        _window = new MainWindow(_model, _updates);
        // Closing the window keeps the app in the tray.
        _window.Closing += (_, args) => { if (!_quitting) { args.Cancel = true; _window.Hide(); } };
        _tray = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = "Pelbevan", Visible = true };
        _tray.ContextMenuStrip = new Forms.ContextMenuStrip();
        _tray.ContextMenuStrip.Items.Add(TranslationSource.Instance["TrayOpen"], null, (_, _) => ShowWindow());
        _tray.ContextMenuStrip.Items.Add(TranslationSource.Instance["TrayQuit"], null, (_, _) => Quit());
        _tray.DoubleClick += (_, _) => ShowWindow();
        TranslationSource.Instance.PropertyChanged += (_, _) =>
        {
            _tray.ContextMenuStrip.Items[0].Text = TranslationSource.Instance["TrayOpen"];
            _tray.ContextMenuStrip.Items[1].Text = TranslationSource.Instance["TrayQuit"];
        };
        _model.PairingRequested += (_, _, _) => Dispatcher.BeginInvoke(ShowWindow);
        _model.UsbSelectionRequested += () => Dispatcher.BeginInvoke(ShowWindow);
        _model.PropertyChanged += PromptForPeer;
        if (!e.Args.Contains("--background")) ShowWindow();
        _ = DriverInstaller.CheckAndInstallAsync(key => _model.SetLocalizedStatus(key));
        _ = _updates.Check();
    }

    /// <summary>
    /// A connection request while the window can't be seen gets its own small prompt. The prompt
    /// answers only its own request: once that ended it closes without answering.
    /// </summary>
    private void PromptForPeer(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(HostModel.PendingPeerName)) return;
        if (_prompt is { } ended) { _prompt = null; ended.Close(); }
        if (_model?.PendingPeerName is not { } name || _window is { IsVisible: true, WindowState: not WindowState.Minimized }) return;
        var prompt = _prompt = new ConnectionPromptWindow(name);
        prompt.Closed += (_, _) =>
        {
            if (!ReferenceEquals(_prompt, prompt)) return;
            _prompt = null;
            _model.AnswerPeerApproval(prompt.Approved);
        };
        prompt.Show();
    }

    private void ShowWindow()
    {
        if (_window is null) return;
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    private void Quit()
    {
        _quitting = true;
        _window?.Close();
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _model?.Dispose();
        _updates?.Dispose();
        _tray?.Dispose();
        VirtualDisplayOwner.Close();
        base.OnExit(e);
    }
}
