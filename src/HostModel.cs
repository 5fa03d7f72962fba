/*
 * Acts as the single bindable model behind the tray icon and settings window for a host that
 * streams its display, audio, clipboard and touch input to paired devices. The constructor
 * restores saved preferences and credentials, then BeginListening starts a SecureChannel, a
 * pairing request listener, a USB transport and mDNS advertising, and StopSharing tears these down
 * again. Property setters save settings right away, push the change to the live channel and raise
 * every change through Notify. Trusted credentials live in _trustedCredentials under
 * _credentialLock; admitting, approving and forgetting devices each rewrite that list, save it
 * through CredentialStore and give a snapshot to the channel and the pairing listener. A
 * two-second dispatcher timer drives USB accessory discovery through RefreshAutomaticUsb, and
 * Dispose shuts everything down once.
 */
using System.Globalization;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Makaretu.Dns;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Threading;
using System.Collections.Concurrent;

namespace DalreRo;

/// <summary>Shared state between the tray icon and the native Windows settings window.</summary>
public class HostModel : INotifyPropertyChanged, IDisposable
{
    public CompanionHost Companion { get; } = new CompanionHost();
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// When a WPF application exists, PropertyChanged is raised later on its dispatcher, so setters
    /// called from listener or transport threads can still update bindings. Without an application
    /// it is raised at once on the caller's thread. The name defaults to the calling member, so
    /// setters call Notify() bare and pass nameof only for dependent properties.
    /// </summary>
    void Notify([CallerMemberName] string propertyName = "")
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null)
        {
            dispatcher.BeginInvoke(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
            return;
        }
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    bool _enabled;
    public bool Enabled
    {
        get => _enabled;
        // The old value is not compared, so assigning true again restarts sharing (BeginListening
        // calls StopSharing first). Assigning false stops advertising and the channel but keeps
        // trusted credentials.
        set { _enabled = value; Notify(); if (value) BeginListening(); else StopSharing(); }
    }

    /// <summary>
    /// This is recomputed from _hostID on every read and is empty when FromHostID returns null. The
    /// constructor raises a change for it after a saved host ID replaces the random one.
    /// </summary>
    public string TVComputerCode => DalreRo.TVComputerCode.FromHostID(_hostID) ?? "";

    Pairing? _credential;
    public Pairing? Credential { get => _credential; set { _credential = value; Notify(); } }

    bool _trusted;
    /// <summary>
    /// A new invitation sets this, and admission, approval, cancelling or choosing an active
    /// credential clears it. It lets a host that is already trusted still show the pairing card for
    /// another device.
    /// </summary>
    bool _showPairingInvitation;
    public bool Trusted
    {
        get => _trusted;
        set { _trusted = value; Notify(); Notify(nameof(PairingVisible)); Notify(nameof(IdleCardVisible)); }
    }
    /// <summary>
    /// The pairing card, the idle card and the two prompts exclude each other. A pending pairing
    /// prompt or a peer approval hides both cards. Otherwise an untrusted host, or a trusted host
    /// with an open invitation, shows the pairing card, and the idle card shows in every other
    /// case. Because of this, every setter that feeds these inputs also notifies both card
    /// properties.
    /// </summary>
    public bool PairingVisible => PairingPrompt == null && PendingPeerName == null &&
        (!Trusted || _showPairingInvitation);
    public bool IdleCardVisible => PairingPrompt == null && PendingPeerName == null &&
        !PairingVisible;

    string? _pendingPeerName;
    /// <summary>
    /// Only the newest approval request is held here. An older request's cleanup compares against
    /// this field, so it cannot clear a newer request.
    /// </summary>
    TaskCompletionSource<bool>? _peerApproval;
    public string? PendingPeerName
    {
        get => _pendingPeerName;
        private set { _pendingPeerName = value; Notify(); Notify(nameof(PairingVisible)); Notify(nameof(IdleCardVisible)); }
    }

    /// <summary>
    /// This needs a running WPF application, because it uses Application.Current without a null
    /// check. The request is published on the UI thread, and then the method waits up to 30 seconds
    /// for AnswerPeerApproval; a timeout returns false. RunContinuationsAsynchronously keeps this
    /// await from resuming inline inside the UI thread's TrySetResult call. The finally block hides
    /// the prompt only if this call's source is still current, so an overlapping request keeps its
    /// own prompt.
    /// </summary>
    public async Task<bool> RequestPeerApproval(string name)
    {
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            _peerApproval = answer;
            PendingPeerName = name;
        });
        try { return await answer.Task.WaitAsync(TimeSpan.FromSeconds(30)); }
        catch (TimeoutException) { return false; }
        finally
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (ReferenceEquals(_peerApproval, answer))
                {
                    _peerApproval = null;
                    PendingPeerName = null;
                }
            });
        }
    }

    /// <summary>
    /// TrySetResult makes repeated or late answers harmless, and with no pending request nothing
    /// happens. StopSharing also answers false through the same field.
    /// </summary>
    public void AnswerPeerApproval(bool approve) => _peerApproval?.TrySetResult(approve);

    /// <summary>
    /// Only a trusted host can withdraw an invitation, because an untrusted host must keep its
    /// pairing card. Credential returns to the first trusted record, and the channel receives the
    /// trusted list alone, without the invitation credential that BeginListening or
    /// RefreshPairingInvitation added.
    /// </summary>
    public void CancelPairingInvitation()
    {
        if (!Trusted) return;
        lock (_credentialLock)
        {
            _showPairingInvitation = false;
            _pairingMode = false;
            Credential = _trustedCredentials.FirstOrDefault();
            _secureChannel?.UpdateCredentials(_trustedCredentials.ToArray());
        }
        Notify(nameof(PairingVisible));
        Notify(nameof(IdleCardVisible));
    }

    /// <summary>
    /// A copy is returned under the lock, so callers can enumerate it while other threads rewrite
    /// the list. Admit, ApproveCurrentCredential and ForgetDevice raise the change.
    /// </summary>
    public IReadOnlyList<Pairing> PairedDevices { get { lock (_credentialLock) return _trustedCredentials.ToArray(); } }
    static Properties.Settings Saved => Properties.Settings.Default;

    bool _audioEnabled;
    public bool AudioEnabled
    {
        get => _audioEnabled;
        // The value is saved at once and forwarded to the current channel, if there is one.
        // AudioStatus depends on it, so it is notified as well.
        set { _audioEnabled = value; Notify(); Notify(nameof(AudioStatus)); Saved.AudioEnabled = value; SaveSettings(); _secureChannel?.SetAudioEnabled(value); }
    }
    string? _audioStatusKey;
    /// <summary>
    /// Order of precedence: a disabled setting wins, then "not streaming", then the last key
    /// reported through SetAudioStatus, which defaults to the idle text when nothing has been
    /// reported yet.
    /// </summary>
    public string AudioStatus =>
        !AudioEnabled ? TranslationSource.Instance["AudioStatusOff"] :
        !IsStreaming ? TranslationSource.Instance["AudioStatusStartFirst"] :
        TranslationSource.Instance[_audioStatusKey ?? "AudioStatusIdle"];
    internal void SetAudioStatus(string key) { _audioStatusKey = key; Notify(nameof(AudioStatus)); }

    bool _canEnableTouchControl;
    /// <summary>
    /// Both a connected device and the receiver's permission are required. The ConnectedDeviceName
    /// setter and SetReceiverTouchCapability each notify this value.
    /// </summary>
    public bool CanEnableTouchControl => ConnectedDeviceName != null && _canEnableTouchControl;
    /// <summary>
    /// Connected with the receiver refusing shows the requires-pro text. Otherwise it shows the
    /// hint when control is effective and the off text in all other cases, including when
    /// disconnected, because CanEnableTouchControl is then false.
    /// </summary>
    public string TouchStatus => TranslationSource.Instance[Connected && !CanEnableTouchControl
        ? "TouchRequiresPro" : EffectiveTouchEnabled ? "TouchHint" : "TouchOff"];

    /// <summary>Control is active only when the user opts in and the paid receiver allows it.</summary>
    public bool EffectiveTouchEnabled
    {
        get => TouchEnabled && CanEnableTouchControl;
        // Writing goes through TouchEnabled, so its guard applies: it cannot switch on while
        // control is not allowed.
        set => TouchEnabled = value;
    }

    /// <summary>
    /// Only the receiver's permission changes here. The saved _touchEnabled preference stays as it
    /// is, so control comes back on its own when a later receiver allows it.
    /// </summary>
    internal void SetReceiverTouchCapability(bool allowed)
    {
        _canEnableTouchControl = allowed;
        Notify(nameof(CanEnableTouchControl));
        Notify(nameof(EffectiveTouchEnabled));
        Notify(nameof(TouchStatus));
    }

    bool _touchEnabled;
    public bool TouchEnabled
    {
        get => _touchEnabled;
        set
        {
            // Switching on is ignored unless a device is connected and the receiver allows
            // control. Switching off is always saved and forwarded. The constructor assigns
            // _touchEnabled directly, so a saved true can be restored without a connection.
            if (value && !CanEnableTouchControl) return;
            _touchEnabled = value; Notify(); Notify(nameof(EffectiveTouchEnabled)); Notify(nameof(TouchStatus));
            Saved.TouchEnabled = value; SaveSettings();
            _secureChannel?.SetTouchEnabled(value);
        }
    }

    bool _clipboardEnabled;
    ClipboardMonitor? _clipboardMonitor;
    internal ClipboardMonitor? Clipboard => _clipboardMonitor;
    public bool ClipboardEnabled
    {
        get => _clipboardEnabled;
        // Each change is saved at once and the monitor is reset. The monitor's gate lambda in the
        // constructor reads _clipboardEnabled every time, so no separate start or stop call is
        // needed.
        set
        {
            _clipboardEnabled = value;
            Notify();
            Saved.ClipboardEnabled = value;
            SaveSettings();
            _clipboardMonitor?.Reset();
            UpdateClipboardStatus();
        }
    }

    /// <summary>
    /// Order of precedence: off, then not streaming, then shared once the channel reports
    /// ClipboardReady, otherwise waiting for the receiver.
    /// </summary>
    public string ClipboardStatus =>
        !ClipboardEnabled ? TranslationSource.Instance["ClipboardStatusOff"] :
        !IsStreaming ? TranslationSource.Instance["ClipboardStatusStartFirst"] :
        _secureChannel?.ClipboardReady == true ? TranslationSource.Instance["ClipboardStatusShared"] :
        TranslationSource.Instance["ClipboardStatusWaitingReceiver"];

    internal void UpdateClipboardStatus() => Notify(nameof(ClipboardStatus));

    /// <summary>
    /// This is null unless a stream is running, which lets bindings hide the diagnostics block.
    /// </summary>
    public string? DiagnosticsSummary =>
        IsStreaming ? _secureChannel?.BuildDiagnosticsSummary() : null;

    /// <summary>
    /// These four properties read the live channel on every get, so bindings only refresh when this
    /// method is called.
    /// </summary>
    internal void RefreshDiagnostics()
    {
        Notify(nameof(DiagnosticsSummary));
        Notify(nameof(StreamDimensions));
        Notify(nameof(ReceiverLimitsNote));
        Notify(nameof(FirewallHint));
    }

    /// <summary>
    /// When the channel provides dimensions, those are used; otherwise they are computed from the
    /// locally chosen settings.
    /// </summary>
    public string StreamDimensions => _secureChannel?.StreamDimensions ?? RequestedDimensions;
    private string RequestedDimensions
    {
        get
        {
            // A temporary StreamSettings is built only to use its Width and Height. UltraHD uses a
            // 16:9 aspect, and every other resolution uses the other fixed ratio shown here. With
            // Hd at 60 fps the text reads "<Width> × <Height> · 60 fps".
            var settings = new StreamSettings
            {
                Quality = Quality, Fps = Fps,
                Resolution = Resolution,
                Aspect = Resolution == StreamResolution.UltraHD ? 16.0 / 9.0 : 59.0 / 41.0
            };
            return $"{settings.Width} × {settings.Height} · {Fps} fps";
        }
    }

    /// <summary>
    /// Null hides the note. The text appears only while the channel reports that the receiver
    /// constrained the stream.
    /// </summary>
    public string? ReceiverLimitsNote =>
        _secureChannel?.ReceiverConstrained == true ? TranslationSource.Instance["ReceiverLimitsNote"] : null;

    /// <summary>
    /// Null hides the hint. The text appears only while the channel is waiting and has never had a
    /// connection.
    /// </summary>
    public string? FirewallHint =>
        _secureChannel?.WaitingWithoutEverConnecting == true ? TranslationSource.Instance["FirewallHint"] : null;

    /// <summary>
    /// The key is kept so that RefreshLocalization can translate the last clipboard result again
    /// after a language change.
    /// </summary>
    internal void SetClipboardResult(string key) { _clipboardResultKey = key; ClipboardLastResult = TranslationSource.Instance[key]; }
    string? _clipboardResultKey;
    string? _clipboardLastResult;
    public string? ClipboardLastResult { get => _clipboardLastResult; private set { _clipboardLastResult = value; Notify(); } }

    public bool VirtualDisplayEnabled { get => true; }

    /// <summary>
    /// This reads as enabled if either the per-user Run registry value exists or an installer
    /// shortcut exists in the per-user or all-users Startup folder.
    /// </summary>
    public bool StartWithWindows
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run", writable: false);
            return key?.GetValue("Pelbevan") != null ||
                InstallerStartupShortcuts().Any(File.Exists);
        }
        set
        {
            try
            {
                // StartupRegistration receives callbacks to read, write and remove the startup
                // entries, plus the background-launch command. A failure is logged and shown as a
                // status. Notify runs in both cases, so a bound checkbox reads the actual state
                // again.
                StartupRegistration.SetEnabled(ReadStartupCommand, WriteStartupCommand,
                    RemoveInstallerStartupShortcut,
                    $"\"{System.Windows.Forms.Application.ExecutablePath}\" --background", value);
            }
            catch (Exception ex) { DiagnosticLog.Write(ex.ToString()); SetLocalizedStatus("StatusLaunchLoginFailed"); }
            Notify();
        }
    }

    StreamResolution _resolution;
    public StreamResolution Resolution
    {
        get => _resolution;
        set
        {
            // The equality guard avoids extra saves and notifications. Choosing UltraHD forces Fps
            // to 30 through its setter, which saves itself. Switching back does not restore 60.
            if (_resolution == value) return;
            _resolution = value;
            Notify();
            Notify(nameof(IsUltraHD));
            Saved.StreamResolution = (int)value; SaveSettings();
            // 4K drops to 30 fps.
            if (value == StreamResolution.UltraHD) Fps = 30;
        }
    }
    public bool IsUltraHD => Resolution == StreamResolution.UltraHD;

    Quality _quality;
    public Quality Quality
    {
        get => _quality;
        // Unchanged values return early, so the settings file is written only on a real change.
        set { if (_quality == value) return; _quality = value; Notify(); Saved.StreamQuality = (int)value; SaveSettings(); }
    }
    int _fps;
    public int Fps
    {
        get => _fps;
        // Any integer is accepted here. The constructor, however, loads only 30 or 60 from
        // settings.
        set { if (_fps == value) return; _fps = value; Notify(); Saved.StreamFps = value; SaveSettings(); }
    }

    string? _connectedDeviceName;
    public string? ConnectedDeviceName
    {
        get => _connectedDeviceName;
        set
        {
            // Null means no peer. Every value derived from the connection is notified here:
            // Connected, the touch properties, the transport label and whether a USB accessory can
            // start.
            _connectedDeviceName = value; Notify(); Notify(nameof(Connected));
            Notify(nameof(CanEnableTouchControl)); Notify(nameof(EffectiveTouchEnabled));
            Notify(nameof(TouchStatus));
            Notify(nameof(TransportLabel)); Notify(nameof(CanStartUSBAccessory));
        }
    }
    public bool Connected => ConnectedDeviceName != null;

    /// <summary>
    /// A listening channel is required, because its port is where the accessory transport forwards.
    /// It is also refused while Android USB is already in use.
    /// </summary>
    public bool CanStartUSBAccessory => _secureChannel != null && !UsingAndroidUSB;
    /// <summary>
    /// This is set by the WindowsUsbTransport callback in BeginListening and read by UsingUSB and
    /// UsingAndroidUSB.
    /// </summary>
    bool _usbActive;
    /// <summary>
    /// This needs a connected peer whose channel uses loopback, carried either by the USB transport
    /// reporting active or by a running accessory transport.
    /// </summary>
    public bool UsingUSB => Connected && _secureChannel?.UsesLoopback == true && (_usbActive || AccessoryTransport.Running);
    public string TransportLabel => TranslationSource.Instance[UsingUSB ? "USBEncrypted" : "LocalConnectionEncrypted"];
    public WindowsAccessoryTransport AccessoryTransport { get; } = new();
    private readonly UsbAutoConnectPolicy _automaticUsb = new();
    private DispatcherTimer? _usbMonitor;
    private bool _usbListenerReady;
    private WindowsAccessoryTransport.Device? _selectedUsbDevice;
    private string? _usbSelectionFingerprint;

    public WindowsAccessoryTransport.Device? SelectedUsbDevice
    {
        get => _selectedUsbDevice;
        set { _selectedUsbDevice = value; Notify(); Notify(nameof(CanConfigureAutomaticUsb)); }
    }
    public bool AutomaticUsbEnabled => _automaticUsb.Enabled;
    public event Action? UsbSelectionRequested;
    /// <summary>
    /// Disabling goes through StopUSBAccessory, which also turns the policy off, saves and stops
    /// the transport. Enabling clears the fingerprint so the picker can appear again for devices
    /// already attached, then asks the transport to enumerate again.
    /// </summary>
    public void SetAutomaticUsbEnabled(bool enabled)
    {
        if (!enabled)
        {
            StopUSBAccessory();
            return;
        }
        _automaticUsb.EnableAutomatic();
        _usbSelectionFingerprint = null;
        SaveAutomaticUsb();
        NotifyUsbState();
        AccessoryTransport.Refresh();
    }
    public bool NeedsUsbSelection => AutomaticUsbEnabled && _automaticUsb.NeedsSelection(AccessoryTransport.Devices);
    public void ChooseUsbDevice() => UsbSelectionRequested?.Invoke();
    /// <summary>
    /// Order of precedence: connected over USB, prepared, automatic off, a device still to choose,
    /// then waiting. While the accessory runs with a preferred device, " · " and that device's
    /// display name are appended.
    /// </summary>
    public string UsbPreparationSummary => TranslationSource.Instance[
        UsingAndroidUSB ? "USBConnectedShort" : AccessoryTransport.Prepared ? "USBReadyShort" :
        !AutomaticUsbEnabled ? "USBAutomaticOffShort" : _automaticUsb.NeedsSelection(AccessoryTransport.Devices) ? "USBChooseDevice" :
        "USBWaitingShort"] +
        ((AccessoryTransport.Running && _automaticUsb.Preferred is not null) ? " · " + _automaticUsb.Preferred.DisplayName : "");
    public bool HasAutomaticUsbConsent(WindowsAccessoryTransport.Device device) =>
        _automaticUsb.Preferred is { } preferred && UsbAutoConnectPolicy.Matches(preferred, device);
    public bool CanConfigureAutomaticUsb => true;
    /// <summary>
    /// This means the USB path is in use through the accessory transport rather than the USB
    /// transport, and a stream is running.
    /// </summary>
    public bool UsingAndroidUSB => UsingUSB && !_usbActive && Streaming;
    public string AndroidUsbStatus => TranslationSource.Instance[
        UsingAndroidUSB ? "USBConnectedStatus" :
        AutomaticUsbEnabled ? "USBWaitingStatus" :
        "USBManualStatus"];
    /// <summary>
    /// This returns without action unless a channel exists and Android USB is not already in use. A
    /// device that already matches the saved preference and reports the approved accessory vendor
    /// and product only resets the listener state; any other device becomes the new preferred
    /// device. CanStartUSBAccessory already required a channel, so reading its port cannot find
    /// null here.
    /// </summary>
    public void StartUSBAccessory(WindowsAccessoryTransport.Device device)
    {
        if (!CanStartUSBAccessory) return;
        bool alreadyAuthorized = HasAutomaticUsbConsent(device) &&
            device.Vendor == UsbAccessoryProtocol.GoogleVendor && UsbAccessoryProtocol.IsApprovedAccessoryProduct(device.Product);
        if (alreadyAuthorized) _automaticUsb.ListenerRestarted(); else _automaticUsb.Enable(device);
        SaveAutomaticUsb(); _automaticUsb.MarkStarted();
        AccessoryTransport.Start(_automaticUsb.Preferred, _secureChannel!.Port);
        NotifyUsbState();
    }

    /// <summary>
    /// A manually selected device persists too, so app restarts keep the
    /// user's explicit choice.
    /// </summary>
    private void SaveAutomaticUsb()
    {
        // The flag is stored as the exact strings "true" or "false", which the constructor
        // matches. The device is stored as JSON, or as an empty string when there is none.
        Saved.AutomaticUsbPreparation = AutomaticUsbEnabled ? "true" : "false";
        Saved.AutomaticUsbDevice = _automaticUsb.Preferred == null ? "" :
            System.Text.Json.JsonSerializer.Serialize(_automaticUsb.Preferred);
        SaveSettings();
    }

    /// <summary>
    /// These values all derive from the policy, the transports or the streaming state, so they are
    /// raised together after any of those changes.
    /// </summary>
    private void NotifyUsbState()
    {
        Notify(nameof(AutomaticUsbEnabled));
        Notify(nameof(CanConfigureAutomaticUsb));
        Notify(nameof(UsbPreparationSummary));
        Notify(nameof(UsingAndroidUSB));
        Notify(nameof(AndroidUsbStatus));
        Notify(nameof(CanStartUSBAccessory));
        Notify(nameof(NeedsUsbSelection));
    }
    /// <summary>
    /// The value is 0 while alive and 1 after Dispose. It is set through Interlocked and read with
    /// Volatile by callbacks that may arrive late.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// This runs on every AccessoryTransport property change. It first resolves the selection
    /// against the devices now attached, then lets the policy pick a device to start, and finally
    /// decides whether to ask the user to choose.
    /// </summary>
    private void RefreshAutomaticUsb()
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        var devices = AccessoryTransport.Devices;
        // A selection is kept only while a device with the same Id is still attached; an unplugged
        // device becomes null.
        if (_selectedUsbDevice is not null)
            SelectedUsbDevice = devices.FirstOrDefault(d => d.Id == _selectedUsbDevice.Id);
        // A single attached device is selected automatically. For example, plugging in one phone
        // selects it with no picker.
        if (_selectedUsbDevice is null && devices.Count == 1)
            SelectedUsbDevice = devices[0];
        var previous = _automaticUsb.Preferred;
        // The policy receives three inputs: whether a trusted host has a ready listener and
        // channel, whether the accessory already runs, and whether the USB transport carries the
        // session. Next may change Preferred, so the result is compared with the earlier value to
        // decide whether to save.
        var next = _automaticUsb.Next(
            devices,
            _usbListenerReady && _secureChannel != null && Trusted,
            AccessoryTransport.Running,
            UsingUSB && _usbActive);
        if (next is not null)
        {
            if (previous != _automaticUsb.Preferred) SaveAutomaticUsb();
            AccessoryTransport.Start(next, _secureChannel!.Port);
        }
        NotifyUsbState();
        // Newly-attached accessories must reach the user even while the
        // preference is enabled; the picker then confirms the user's choice.
        string fingerprint = string.Join("|", devices.Select(d => $"{d.Id}:{d.Vendor}:{d.Product}").OrderBy(v => v));
        // The picker is raised once for each distinct set of attached devices. An empty set clears
        // the fingerprint, so unplugging and reattaching the same phone prompts again.
        if (_usbListenerReady && Trusted && !AccessoryTransport.Running && _automaticUsb.NeedsSelection(devices))
        {
            if (_usbSelectionFingerprint != fingerprint)
            {
                _usbSelectionFingerprint = fingerprint;
                UsbSelectionRequested?.Invoke();
            }
        }
        else if (devices.Count == 0) _usbSelectionFingerprint = null;
    }

    /// <summary>
    /// The timer is created on the UI thread because a DispatcherTimer ticks on the dispatcher that
    /// created it. It polls every two seconds and also refreshes once immediately.
    /// </summary>
    private void StartUsbMonitor() => System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Disposal may win while asynchronous startup is waiting behind the
            // UI thread; a monitor created after disposal would keep firing.
            if (Volatile.Read(ref _disposed) != 0) return;
            _usbMonitor = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _usbMonitor.Tick += (_, _) => AccessoryTransport.Refresh();
            _usbMonitor.Start();
            AccessoryTransport.Refresh();
        });
    /// <summary>
    /// The policy is turned off and saved first, so the next refresh does not restart the
    /// accessory.
    /// </summary>
    public void StopUSBAccessory()
    {
        _automaticUsb.Disable();
        _usbSelectionFingerprint = null;
        SaveAutomaticUsb();
        NotifyUsbState();
        // Send an authenticated encrypted hint where a socket still exists, letting
        // the receiver recover without a timeout.
        SecureChannel? channel = _secureChannel;
        if (Connected && AccessoryTransport.Running && !_usbActive && channel?.UsesLoopback == true)
        {
            DiagnosticLog.Write("Android USB Stop: preparing authenticated connectionLost hint");
            AccessoryTransport.Stop(() => channel.SendControlFlushedAsync(new Control { Action = ControlAction.Error,
                ErrorCode = "connectionLost", Message = "USB transport stopped; recovering connection" }));
            return;
        }
        AccessoryTransport.Stop();
    }

    bool _streaming;
    public bool Streaming
    {
        get => _streaming;
        set {
            // This is set from outside the class, while IsStreaming reads the channel. Setting it
            // raises both, plus the audio, USB and clipboard status that depend on streaming.
            _streaming = value;
            Notify(); Notify(nameof(IsStreaming)); Notify(nameof(AudioStatus)); NotifyUsbState();
            UpdateClipboardStatus();
        }
    }
    bool _displayRetained;
    /// <summary>
    /// StopSharing clears this value, and RefreshPairingInvitation refuses to run while it is true.
    /// </summary>
    public bool DisplayRetained { get => _displayRetained; set { _displayRetained = value; Notify(); } }

    string _status;
    string? _statusResourceKey;
    object[]? _statusArguments;
    public string Status
    {
        get => _status;
        // Setting plain text clears the resource key, so a later language change does not
        // overwrite it.
        set { _statusResourceKey = null; _status = value; Notify(); }
    }

    /// <summary>
    /// The key and arguments are kept, so RefreshLocalization can format the status again. For
    /// example, the removal status keeps its host and port and reappears in the new language.
    /// </summary>
    public void SetLocalizedStatus(string key, params object[] arguments)
    {
        _statusResourceKey = key;
        _statusArguments = arguments;
        _status = string.Format(TranslationSource.Instance[key], arguments);
        Notify(nameof(Status));
    }

    private void SaveSettings()
    {
        // Only configuration, I/O and access errors are caught. They are logged and reported as a
        // status through the dispatcher. Other exceptions reach the setter's caller.
        try { Saved.Save(); }
        catch (Exception ex) when (ex is ConfigurationErrorsException or IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Write(ex.ToString());
            LogLocalizedStatus("SettingsSaveFailed");
        }
    }

    /// <summary>
    /// After a language change, every translated property is raised again, the last clipboard
    /// result is translated again from its stored key, and a keyed status is formatted again with
    /// its saved arguments.
    /// </summary>
    public void RefreshLocalization()
    {
        NotifyUsbState(); Notify(nameof(TouchStatus)); Notify(nameof(TransportLabel)); Notify(nameof(AudioStatus));
        UpdateClipboardStatus(); RefreshDiagnostics(); Companion.Changed(nameof(CompanionHost.NotificationStatus));
        if (_clipboardResultKey != null) SetClipboardResult(_clipboardResultKey);
        if (_statusResourceKey != null)
        {
            _status = string.Format(TranslationSource.Instance[_statusResourceKey], _statusArguments);
            Notify(nameof(Status));
        }
    }

    private PairingRequestListener? _pairingListener;
    /// <summary>
    /// The pairing listener reads this through the delegate passed to its constructor. It is set by
    /// Admit and cleared when admission fails or a device is removed.
    /// </summary>
    private Pairing? _admittedCredential;
    private string? _admittedPublicKey;

    PairingPrompt? _pairingPrompt;

    /// <summary>
    /// The list is saved as JSON in BlockedClients, and each entry is also registered with the
    /// pairing listener.
    /// </summary>
    readonly List<BlockedDevice> _blockedDevices = [];
    public PairingPrompt? PairingPrompt
    {
        get => _pairingPrompt;
        private set { _pairingPrompt = value; Notify(); Notify(nameof(PairingVisible)); Notify(nameof(IdleCardVisible)); }
    }

    public IReadOnlyList<BlockedDevice> BlockedDevices => _blockedDevices;

    /// <summary>
    /// At most one listener exists. StopSharing leaves it running, so later BeginListening calls
    /// return here and the blocked list is restored only once. IsBusy reports a connected or
    /// streaming session, and CredentialForClient looks up a trusted record by client ID under the
    /// lock.
    /// </summary>
    private void StartPairingRequests()
    {
        if (_pairingListener != null || !_enabled) return;
        PairingRequestListener? listener = null;
        try
        {
            listener = new PairingRequestListener(() => _admittedCredential, 0, 4)
            {
                IsBusy = () => Connected || Streaming,
                HostName = Environment.MachineName,
                IsPairingKnown = IsKnownPairing,
                CredentialForClient = clientID =>
                {
                    lock (_credentialLock) return _trustedCredentials.FirstOrDefault(c => c.ClientID == clientID);
                },
                OnRequest = (clientID, name, publicKey) =>
                {
                    // CompareExchange installs a completion only when none is pending, so a second
                    // request arriving at the same time gets false at once. The first request
                    // records its details, shows the prompt and raises PairingRequested. It then
                    // waits on the task that AnswerPairingRequest or CancelPairingRequest
                    // completes.
                    if (Interlocked.CompareExchange(ref _pairingCompletion, new TaskCompletionSource<bool>(), null) != null)
                        return Task.FromResult(false);
                    _pendingPairingID = clientID; _pendingPublicKey = publicKey; _pendingPairingName = name;
                    PairingPrompt = new PairingPrompt(clientID, name, publicKey);
                    PairingRequested?.Invoke(clientID, name, publicKey);
                    return _pairingCompletion!.Task;
                },
                OnRequestTimedOut = CancelPairingRequest
            };
            // If the listener reports its port before BeginListening has created the channel and
            // discovery, AdvertisePairingPort returns without effect. BeginListening then reads
            // the listener's Port directly when it builds the first profile.
            listener.OnPort = port => AdvertisePairingPort(port);
            listener.Start();
            _pairingListener = listener;
            // The listener is assigned first, so the Block calls made during the restore reach it.
            RestoreBlocked();
            // Only records with a ClientID are passed as known clients, each with its public key
            // fingerprint. Credentials approved through ApproveCurrentCredential have no ClientID
            // and are left out.
            listener.UpdateKnown(
                _trustedCredentials.Where(c => c.ClientID != null)
                    .Select(c => new PairAdmission.KnownClient(c.ClientID!, c.ClientPublicKeyFingerprint!))
                    .ToList());
        }
        catch (Exception ex) { DiagnosticLog.Write(ex.ToString()); listener?.Dispose(); _pairingListener = null; }
    }

    /// <summary>
    /// The whole list is serialized each time. If this fails, the in-memory block still applies for
    /// the current run.
    /// </summary>
    private void PersistBlocked()
    {
        try
        {
            Saved.BlockedClients =
                System.Text.Json.JsonSerializer.Serialize(_blockedDevices);
            SaveSettings();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Malformed JSON is ignored as a whole, and entries with a blank ClientID are dropped.
    /// </summary>
    private void RestoreBlocked()
    {
        try
        {
            var raw = Saved.BlockedClients;
            if (string.IsNullOrWhiteSpace(raw)) return;
            var restored = System.Text.Json.JsonSerializer
                .Deserialize<List<BlockedDevice>>(raw);
            if (restored == null) return;
            foreach (var b in restored)
                if (!string.IsNullOrWhiteSpace(b.ClientID))
                {
                    _blockedDevices.Add(b);
                    _pairingListener?.Block(b.ClientID, b.PublicKeyFingerprint);
                }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// All entries whose ID matches are removed, ignoring case. The listener is unblocked by ID
    /// alone.
    /// </summary>
    public void UnblockDevice(string clientID)
    {
        _blockedDevices.RemoveAll(b => string.Equals(
            b.ClientID, clientID, StringComparison.OrdinalIgnoreCase));
        _pairingListener?.Unblock(clientID);
        PersistBlocked();
        Notify(nameof(BlockedDevices));
    }

    /// <summary>
    /// If the public key cannot be fingerprinted, nothing is blocked. An existing entry with the
    /// same ID (ignoring case) or the same fingerprint prevents a duplicate, but the listener still
    /// receives Block and the list is saved again. A blank name is stored as "Unknown device".
    /// </summary>
    public void BlockDevice(string clientID, string name, string publicKey)
    {
        if (string.IsNullOrWhiteSpace(clientID)) return;
        string fingerprint;
        try { fingerprint = PairingSeal.PublicKeyFingerprint(publicKey); }
        catch { return; }
        if (!_blockedDevices.Any(b =>
                string.Equals(b.ClientID, clientID, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(b.PublicKeyFingerprint, fingerprint, StringComparison.Ordinal)))
            _blockedDevices.Add(new BlockedDevice
            {
                ClientID = clientID,
                Name = string.IsNullOrWhiteSpace(name) ? "Unknown device" : name,
                PublicKeyFingerprint = fingerprint
            });
        _pairingListener?.Block(clientID, fingerprint);
        PersistBlocked();
        Notify(nameof(BlockedDevices));
    }
    public event Action<string, string, string>? PairingRequested;

    /// <summary>
    /// Admission happens only on approval, with no connected or streaming session, and with a
    /// pending ID and key. If Admit fails, the failure is logged and shown, and the request still
    /// resolves as false.
    /// </summary>
    public void AnswerPairingRequest(bool approve)
    {
        bool admitted = false;
        if (approve)
        {
            string? clientID = _pendingPairingID, publicKey = _pendingPublicKey;
            string? name = _pendingPairingName;
            if (approve && !Connected && !Streaming && clientID != null && publicKey != null)
            {
                try
                {
                    Admit(clientID, publicKey, name ?? "Unknown device");
                    admitted = true;
                }
                catch (Exception ex)
                {
                    _admittedCredential = null;
                    DiagnosticLog.Write(ex.ToString());
                    SetLocalizedStatus("StatusPairingSaveFailed");
                }
                _pairingListener?.UpdateKnown(
                    _trustedCredentials.Where(c => c.ClientID != null)
                        .Select(c => new PairAdmission.KnownClient(c.ClientID!, c.ClientPublicKeyFingerprint!))
                        .ToList());
            }
        }
        // Exchange takes the completion atomically, so an answer and a timeout cancel that race
        // resolve the request only once. The result is delivered last, after the prompt is hidden.
        var completion = Interlocked.Exchange(ref _pairingCompletion, null);
        _pendingPairingID = null; _pendingPublicKey = null; _pendingPairingName = null;
        PairingPrompt = null;
        completion?.TrySetResult(admitted);
    }

    /// <summary>
    /// Clears a visible request whose client left before the user decided. The
    /// listener's response times out independently, but a stale dialog must not
    /// remain after the old connection is gone.
    /// </summary>
    private void CancelPairingRequest(string clientID)
    {
        // Only the request whose client ID matches exactly is cleared. For example, with a request
        // from "A" pending, a timeout reported for "B" is ignored.
        if (!string.Equals(_pendingPairingID, clientID, StringComparison.Ordinal)) return;
        var completion = Interlocked.Exchange(ref _pairingCompletion, null);
        _pendingPairingID = null; _pendingPublicKey = null; _pendingPairingName = null;
        PairingPrompt = null;
        completion?.TrySetResult(false);
    }

    /// <summary>
    /// This returns the first non-loopback, non-link-local IPv4 address on an up Wi-Fi or Ethernet
    /// interface whose name does not contain "virtual", in the order the OS reports interfaces.
    /// Otherwise, including when enumeration throws, it returns MachineName.local.
    /// </summary>
    private static string CurrentReachableHost()
    {
        string best = $"{Environment.MachineName}.local";
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType != NetworkInterfaceType.Wireless80211 &&
                    nic.NetworkInterfaceType != NetworkInterfaceType.Ethernet) continue;
                if (nic.Name.Contains("virtual", StringComparison.OrdinalIgnoreCase)) continue;
                var address = nic.GetIPProperties().UnicastAddresses.FirstOrDefault(value =>
                    value.Address.AddressFamily == AddressFamily.InterNetwork &&
                    !IPAddress.IsLoopback(value.Address) && !value.Address.ToString().StartsWith("169.254."));
                if (address != null) return address.Address.ToString();
            }
        }
        catch { }
        return best;
    }

    /// <summary>
    /// A new profile is built with the channel port and the current TXT properties, including the
    /// pairing port. It replaces _serviceProfile, so StopSharing withdraws the most recent one.
    /// Errors are ignored.
    /// </summary>
    private void AdvertisePairingPort(ushort port)
    {
        if (_serviceDiscovery is null) return;
        if (_secureChannel == null) return;
        try
        {
            var profile = new ServiceProfile(
                Environment.MachineName, "_pelbevan._tcp", _secureChannel.Port);
            foreach (var (key, value) in DiscoveryProperties(_hostID, port, CurrentReachableHost()))
                profile.AddProperty(key, value);
            _serviceProfile = profile;
            _serviceDiscovery.Advertise(profile);
        }
        catch (Exception) { }
    }

    /// <summary>Validated TXT records for pairing and for an already paired peer to reconfirm this host.</summary>
    internal static IReadOnlyDictionary<string, string> DiscoveryProperties(
        string hostID, ushort pairingPort, string host)
    {
        var values = new Dictionary<string, string> { ["id"] = hostID, ["version"] = "1" };
        if (pairingPort > 1)
        {
            values["pair"] = pairingPort.ToString(CultureInfo.InvariantCulture);
            values["pairCheck"] = "1";
        }
        if (!string.IsNullOrWhiteSpace(host)) values["host"] = host;
        return values;
    }

    /// <summary>
    /// The credential is built before taking the lock, because building it reads the network
    /// interfaces. If CredentialCommit.Replacing throws, none of the later assignments run, so the
    /// list and flags stay unchanged and AnswerPairingRequest reports the failure. Credential is
    /// switched only when no peer is connected, so an active session keeps its shown credential.
    /// The channel is updated outside the lock.
    /// </summary>
    private void Admit(string clientID, string publicKey, string name)
    {
        var credential = MakeCredential(clientID, publicKey, name);
        Pairing[] trusted;
        lock (_credentialLock)
        {
            var admitted = CredentialCommit.Replacing(_trustedCredentials, credential,
                records => CredentialStore.SaveAll(_hostID, records));
            _trustedCredentials.Clear();
            _trustedCredentials.AddRange(admitted);
            _admittedCredential = credential;
            _credentialPersisted = true;
            _pairingMode = false;
            _showPairingInvitation = false;
            if (!Connected) Credential = credential;
            trusted = _trustedCredentials.ToArray();
        }
        _secureChannel?.UpdateCredentials(trusted);
        Trusted = true;
        Notify(nameof(PairedDevices));
    }

    /// <summary>
    /// The result is a permanent credential (Expires is null) bound to the client ID and its key
    /// fingerprint, with a new Id and a random secret. The port is 0 when no channel is listening,
    /// and PairingEndpoint.Validate checks the host and port.
    /// </summary>
    private Pairing MakeCredential(string clientID, string publicKey, string name)
    {
        string current = CurrentReachableHost();
        var endpoint = PairingEndpoint.Validate(current, _secureChannel?.Port ?? 0);
        return new Pairing
        {
            Id = Guid.NewGuid().ToString(), Secret = CredentialStore.RandomKey(),
            Host = endpoint.Host, Port = endpoint.Port,
            Name = name, Expires = null, HostID = _hostID,
            ClientID = clientID, ClientPublicKeyFingerprint = PairingSeal.PublicKeyFingerprint(publicKey)
        };
    }

    /// <summary>
    /// A match ignores case and also requires that the policy does not consider the record expired
    /// at the current UTC time. IsTrustedCredential below ignores expiry.
    /// </summary>
    internal bool IsKnownPairing(string id)
    {
        lock (_credentialLock)
            return _trustedCredentials.Any(value => value.Id.Equals(id, StringComparison.OrdinalIgnoreCase) &&
                !PairingCredentialPolicy.InvitationExpired(value, DateTime.UtcNow));
    }
    public bool IsTrustedCredential(string id)
    { lock (_credentialLock) return _trustedCredentials.Any(v => v.Id.Equals(id, StringComparison.OrdinalIgnoreCase)); }
    public Pairing? CredentialFor(string id)
    { lock (_credentialLock) return _trustedCredentials.FirstOrDefault(v => v.Id.Equals(id, StringComparison.OrdinalIgnoreCase)); }
    public void SetActiveCredential(string id)
    {
        // Unknown IDs are ignored. A chosen trusted device replaces any open invitation, so
        // pairing mode is left and the invitation is hidden.
        var c = CredentialFor(id);
        lock (_credentialLock) { if (c is null) return; _activeCredentialID = id; Credential = c; _pairingMode = false; _showPairingInvitation = false; Notify(nameof(PairingVisible)); Notify(nameof(IdleCardVisible)); }
    }

    /// <summary>Removes the paired device from authentication and the pairing listener.</summary>
    public void ForgetDevice(string? targetID = null)
    {
        lock (_credentialLock)
        {
            // Removing a device other than the one currently connected only rewrites the list, the
            // store, the channel and the listener, and leaves the live session running.
            if (targetID != null && _activeCredentialID != null && Connected && !targetID.Equals(_activeCredentialID, StringComparison.OrdinalIgnoreCase))
            {
                var remaining = _trustedCredentials.Where(c => !c.Id.Equals(targetID, StringComparison.OrdinalIgnoreCase)).ToList();
                CredentialStore.SaveAll(_hostID, remaining);
                _trustedCredentials.Clear(); _trustedCredentials.AddRange(remaining);
                _secureChannel?.UpdateCredentials(remaining.ToArray());
                _pairingListener?.UpdateKnown(
                    remaining.Where(c => c.ClientID != null)
                        .Select(c => new PairAdmission.KnownClient(c.ClientID!, c.ClientPublicKeyFingerprint!))
                        .ToList());
                Notify(nameof(PairedDevices));
                return;
            }
        }
        // Every other case ends the session, so touch is switched off and injected input is
        // released first. The ID removed is the target, or else the active credential, or else the
        // current Credential. Removing the last record clears the store entirely. For example,
        // with two devices paired, forgetting the connected one makes the other the Credential;
        // forgetting the only device opens a new invitation.
        TouchEnabled = false;
        InputInjector.ReleaseAll();
        lock (_credentialLock)
        {
            var id = targetID ?? _activeCredentialID ?? Credential?.Id;
            if (id != null) _trustedCredentials.RemoveAll(value => value.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (_trustedCredentials.Count == 0) CredentialStore.Clear(); else CredentialStore.SaveAll(_hostID, _trustedCredentials);
            _pairingListener?.UpdateKnown(
                _trustedCredentials.Where(c => c.ClientID != null)
                    .Select(c => new PairAdmission.KnownClient(c.ClientID!, c.ClientPublicKeyFingerprint!))
                    .ToList());
            ConnectedDeviceName = null;
            StopSharing();
            _activeCredentialID = null;
            PreparePairingAfterRemoval();
        }
        Notify(nameof(PairedDevices));
        BeginListening();
        // This reports the host of the Credential left after listening restarts, with port 0 if no
        // channel could start.
        SetLocalizedStatus("StatusPairingRemoved", Credential?.Host ?? "—", _secureChannel?.Port ?? 0);
    }

    /// <summary>
    /// This is called while _credentialLock is held. The first remaining trusted record becomes the
    /// Credential; with none left, a five-minute invitation is generated instead.
    /// </summary>
    private void PreparePairingAfterRemoval()
    {
        _admittedCredential = null;
        if (_trustedCredentials.Count > 0)
        {
            Credential = _trustedCredentials[0];
            _pairingMode = false;
            _showPairingInvitation = false;
            Trusted = true;
        }
        else GenerateNewCredential();
    }

    public void LogStatus(string msg) => DiagnosticLog.Write(msg);

    /// <summary>
    /// The status update is posted to the dispatcher, so this can be called from background
    /// threads. The log line is formatted at once in the current language.
    /// </summary>
    public void LogLocalizedStatus(string key, params object[] arguments)
    {
        System.Windows.Application.Current.Dispatcher.BeginInvoke(() => SetLocalizedStatus(key, arguments));

        DiagnosticLog.Write(string.Format(
            TranslationSource.Instance[key],
            arguments));
    }

    /// <summary>
    /// This returns null when the Run key or the value is missing, or when the value is not a
    /// string.
    /// </summary>
    static string? ReadStartupCommand()
    {
        using var key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run");
        return key?.GetValue("Pelbevan") as string;
    }

    static void WriteStartupCommand(string? command)
    {
        // A null key from CreateSubKey becomes UnauthorizedAccessException, so the
        // StartWithWindows setter catches and reports it. A null command deletes the value and is
        // not an error when it is absent.
        using var key = Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run", writable: true)
            ?? throw new UnauthorizedAccessException("Startup settings unavailable.");
        if (command == null) key.DeleteValue("Pelbevan", throwOnMissingValue: false);
        else key.SetValue("Pelbevan", command);
    }

    /// <summary>
    /// This yields the per-user startup path, then the all-users one, and skips any folder with no
    /// path.
    /// </summary>
    static IEnumerable<string> InstallerStartupShortcuts()
    {
        foreach (var folder in new[] {
            Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup })
        {
            var path = Environment.GetFolderPath(folder);
            if (!string.IsNullOrEmpty(path)) yield return Path.Combine(path, "Pelbevan.lnk");
        }
    }

    void RemoveInstallerStartupShortcut()
    {
        foreach (var path in InstallerStartupShortcuts())
            if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// This is non-null exactly while a pairing prompt is pending. OnRequest sets it by
    /// CompareExchange, and AnswerPairingRequest or CancelPairingRequest clear it.
    /// </summary>
    TaskCompletionSource<bool>? _pairingCompletion;
    string? _pendingPairingID;
    string? _pendingPublicKey;
    string? _pendingPairingName;
    readonly List<Pairing> _trustedCredentials = [];
    readonly object _credentialLock = new();
    /// <summary>
    /// This is a random ID for this run until the constructor loads a saved host ID.
    /// </summary>
    string _hostID = Guid.NewGuid().ToString();
    bool _pairingMode;
    string? _activeCredentialID;
    /// <summary>
    /// BeginListening always empties this list through StopSharing before adding, so it holds at
    /// most one channel, which is exposed as _secureChannel.
    /// </summary>
    readonly List<SecureChannel> _secureChannels = [];

    ServiceDiscovery? _serviceDiscovery;
    MulticastService? _mdnsService;
    WindowsUsbTransport? _usbTransport;
    ServiceProfile? _serviceProfile;
    SecureChannel? _secureChannel => _secureChannels.FirstOrDefault();
    bool _credentialPersisted;

    /// <summary>
    /// Preferences and credentials must be loaded before BeginListening, which needs Credential.
    /// The clipboard monitor is created after the channel starts, and its gate and send callbacks
    /// read the current channel each time.
    /// </summary>
    public HostModel()
    {
        _enabled = true;
        // Restore saved stream preferences.
        _audioEnabled = Saved.AudioEnabled;
        _touchEnabled = Saved.TouchEnabled;
        _clipboardEnabled = Saved.ClipboardEnabled;
        // An unknown saved value (for example from corrupted settings) falls back to Fluid quality.
        _quality = Enum.IsDefined(typeof(Quality), Saved.StreamQuality)
            ? (Quality)Saved.StreamQuality : Quality.Fluid;
        _resolution = Enum.IsDefined(typeof(StreamResolution), Saved.StreamResolution)
            ? (StreamResolution)Saved.StreamResolution : StreamResolution.Hd;
        // Any saved value other than 30 becomes 60; for example, 45 loads as 60.
        _fps = Saved.StreamFps == 30 ? 30 : 60;
        _status = TranslationSource.Instance["StatusReady"];
        _statusResourceKey = "StatusReady";
        _statusArguments = [];
        // Every transport change refreshes the label and runs the automatic USB logic again.
        AccessoryTransport.PropertyChanged += (_, _) => { Notify(nameof(TransportLabel)); RefreshAutomaticUsb(); };
        try
        {
            if (!string.IsNullOrWhiteSpace(Saved.AutomaticUsbDevice) &&
                System.Text.Json.JsonSerializer.Deserialize<WindowsAccessoryTransport.Device>(Saved.AutomaticUsbDevice) is { } rememberedDevice &&
                !string.IsNullOrWhiteSpace(rememberedDevice.Id))
            {
                _automaticUsb.Enable(rememberedDevice);
            }
        }
        catch (Exception ex) { DiagnosticLog.Write($"USB preference ignored: {ex.Message}"); }
        // The flag is applied after the remembered device, so an explicit "false" takes effect
        // even when a device was restored. Any other string keeps the policy's default.
        if (Saved.AutomaticUsbPreparation == "true") _automaticUsb.EnableAutomatic();
        else if (Saved.AutomaticUsbPreparation == "false") _automaticUsb.Disable();
        var load = CredentialStore.Load();
        if (load.Credential is { } saved)
        {
            // A saved host ID is preferred, then the credential's own HostID, then its Id. An
            // unapproved credential is kept as the current invitation in pairing mode, and Trusted
            // reflects only approved records.
            _hostID = load.HostID ?? saved.HostID ?? saved.Id;
            Notify(nameof(TVComputerCode));
            if (load.Approved) _trustedCredentials.AddRange(load.Credentials);
            Credential = load.Approved ? _trustedCredentials.FirstOrDefault() : load.Credential;
            Trusted = _trustedCredentials.Count > 0;
            _pairingMode = !load.Approved;
            _credentialPersisted = true;
        }
        else
        {
            GenerateNewCredential();
        }
        BeginListening();
        StartUsbMonitor();
        _clipboardMonitor = new ClipboardMonitor(
            System.Windows.Application.Current.Dispatcher,
            () => _clipboardEnabled && _secureChannel?.ClipboardReady == true,
            text => _secureChannel?.SendClipboard(text));
        // Migrate an installer-created startup shortcut to the registry entry
        // once listener, status and tray fields are initialized.
        try
        {
            StartupRegistration.Migrate(ReadStartupCommand, WriteStartupCommand,
                () => InstallerStartupShortcuts().Any(File.Exists),
                // Retaining an obsolete installer shortcut next to the registry
                // entry would leave two independent launches.
                RemoveInstallerStartupShortcut,
                $"\"{System.Windows.Forms.Application.ExecutablePath}\" --background");
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write($"Startup migration failed: {ex.GetType().Name}");
            SetLocalizedStatus("StatusLaunchLoginFailed");
        }
        // The warning is set last, so it replaces the status that BeginListening just set.
        if (load.WarningKey != null) SetLocalizedStatus(load.WarningKey);
    }

    /// <summary>
    /// The first IPv4 address that is not link-local, on an up Wi-Fi or Ethernet interface whose
    /// name contains none of the excluded words, becomes the host; otherwise MachineName.local is
    /// used. The invitation expires after five minutes with port 1, which BeginListening or
    /// RefreshPairingInvitation later replaces with the bound port. The channel is not updated
    /// here; callers do that.
    /// </summary>
    public void GenerateNewCredential()
    {
        string host = Environment.MachineName + ".local";
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType != NetworkInterfaceType.Wireless80211 &&
                    nic.NetworkInterfaceType != NetworkInterfaceType.Ethernet) continue;
                // Skip virtual NICs / Tailscale / VPN.
                if (nic.Name.ToLower().Contains("tailscale") ||
                    nic.Name.ToLower().Contains("vpn") ||
                    nic.Name.ToLower().Contains("virtual")) continue;
                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily == AddressFamily.InterNetwork &&
                        !addr.Address.ToString().StartsWith("169.254."))
                    {
                        host = addr.Address.ToString();
                        break;
                    }
                }
                // The loop stops at the first interface that produced an address.
                if (host != Environment.MachineName + ".local") break;
            }
        }
        catch { }
        Credential = new Pairing
        {
            Id = Guid.NewGuid().ToString(), Secret = CredentialStore.RandomKey(),
            Host = host, Port = 1, Name = Environment.MachineName,
            Expires = DateTime.UtcNow.AddMinutes(5), HostID = _hostID
        };
        _pairingMode = true;
        _showPairingInvitation = true;
        Notify(nameof(PairingVisible));
        Trusted = _trustedCredentials.Count > 0;
        _credentialPersisted = false;
    }

    /// <summary>
    /// Replaces an unpaired five-minute invitation after its QR expires. This
    /// generates a new credential only while no peer can currently hold the old one.
    /// </summary>
    public Pairing? RefreshPairingInvitation()
    {
        // A new credential is refused while a peer is connected or a retained display is open;
        // each case sets its own status and returns null.
        if (ConnectedDeviceName != null)
        { SetLocalizedStatus("StatusDisconnectFirst"); return null; }
        if (DisplayRetained)
        { SetLocalizedStatus("StatusCloseRetainedFirst"); return null; }
        GenerateNewCredential();
        // When the channel listens, its port replaces the invitation's port 1; for example, a
        // channel on 50123 makes Credential.Port 50123. The channel then receives the trusted
        // records plus this invitation, which replaces the previous one.
        ushort port = _secureChannel?.Port ?? 0;
        if (port > 1) Credential!.Port = port;
        Notify(nameof(Credential));
        Pairing[] trusted;
        lock (_credentialLock) trusted = _trustedCredentials.Append(Credential!).ToArray();
        _secureChannel?.UpdateCredentials(trusted);
        return Credential;
    }

    /// <summary>Admits the authenticated, currently offered device to future automatic sessions.</summary>
    public Pairing ApproveCurrentCredential(string authenticatedID, string remoteName)
    {
        Pairing[] trusted;
        Pairing committed;
        lock (_credentialLock)
        {
            // This requires pairing mode and an authenticated ID equal to the current invitation,
            // ignoring case; otherwise it throws and changes nothing. On success the invitation
            // becomes permanent, is named after the remote device, replaces any record with the
            // same Id, is saved and becomes the active credential.
            if (!_pairingMode || Credential == null ||
                !Credential.Id.Equals(authenticatedID, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("No matching pairing invitation is active.");
            Credential.Expires = null;
            Credential.Name = remoteName;
            Credential.HostID = _hostID;
            _trustedCredentials.RemoveAll(
                value => value.Id.Equals(Credential.Id, StringComparison.OrdinalIgnoreCase));
            _trustedCredentials.Add(Credential);
            CredentialStore.SaveAll(_hostID, _trustedCredentials);
            _credentialPersisted = true;
            _pairingMode = false;
            _showPairingInvitation = false;
            Notify(nameof(PairingVisible));
            _activeCredentialID = Credential.Id;
            Trusted = true;
            committed = Credential; trusted = _trustedCredentials.ToArray();
        }
        Notify(nameof(PairedDevices));
        _secureChannel?.UpdateCredentials(trusted);
        return committed;
    }

    public bool IsPairingMode { get { lock (_credentialLock) return _pairingMode; } }

    public void ApplyStreamSettings() => _secureChannel?.ApplySettings();
    public void DisconnectPeer() => _secureChannel?.DisconnectCurrentClient();
    internal Task<bool> EndCurrentSessionAsync() =>
        _secureChannel?.DisconnectCurrentClientAsync() ?? Task.FromResult(true);

    public void CloseRetainedDisplay() => _secureChannel?.ReleaseRetainedDisplay();
    public bool StartDisplay() => _secureChannel?.StartDisplay() ?? false;
    public bool IsStreaming => _secureChannel?.IsStreaming ?? false;

    /// <summary>
    /// This does nothing without a Credential. The steps run in order: stop the old session, take a
    /// credential snapshot, start the pairing listener, start the channel, start the USB transport,
    /// write back the port, then advertise over mDNS. A failure is logged and reported as the
    /// listener-failed status.
    /// </summary>
    internal void BeginListening()
    {
        if (Credential is null) return;
        StopSharing();
        try
        {
            // Ports 0 and 1 are both passed as 0; any larger saved port is requested again.
            ushort port = Credential.Port > 1 ? Credential.Port : (ushort)0;

            Pairing[] trustedSnapshot;
            lock (_credentialLock)
                trustedSnapshot = _pairingMode ? _trustedCredentials.Append(Credential).ToArray() : _trustedCredentials.ToArray();
            StartPairingRequests();
            _secureChannels.Add(new SecureChannel(this, trustedSnapshot, port));
            _secureChannel!.StartAccepting();
            _usbListenerReady = true;
            _automaticUsb.ListenerRestarted();
            _usbTransport?.Dispose();
            _usbTransport = new WindowsUsbTransport(
                (bool active) => { _usbActive = active; Notify(nameof(TransportLabel)); NotifyUsbState(); });
            _usbTransport.Start(_secureChannel.Port);
            Notify(nameof(CanStartUSBAccessory));
            // When the bound port differs from the saved one, it is written back. Outside pairing
            // mode, every trusted record also takes the new port, the current host and the host
            // ID, and is saved. For example, saved 50123 but bound 50200 updates all records to
            // 50200.
            if ((Credential.Port == 1 || Credential.Port != _secureChannel.Port) && _secureChannel != null)
            {
                Credential.Port = _secureChannel.Port;
                Notify(nameof(Credential));
                lock (_credentialLock)
                {
                    if (!_pairingMode && _trustedCredentials.Count > 0)
                    {
                        foreach (var c in _trustedCredentials)
                        {
                            c.Port = Credential.Port;
                            c.Host = Credential.Host;
                            c.HostID = _hostID;
                        }
                        CredentialStore.SaveAll(_hostID, _trustedCredentials);
                    }
                }
            }

            _mdnsService = new MulticastService();
            _serviceDiscovery = new ServiceDiscovery(_mdnsService);
            _serviceProfile = new ServiceProfile(
                Environment.MachineName, "_pelbevan._tcp",
                _secureChannel!.Port);

            // Include the pairing listener's current port immediately.
            foreach (var (key, value) in DiscoveryProperties(_hostID, _pairingListener?.Port ?? 0, CurrentReachableHost()))
                _serviceProfile.AddProperty(key, value);

            _serviceDiscovery.Advertise(_serviceProfile);
            _mdnsService.Start();

            SetLocalizedStatus(_pairingMode ? "ScanToPair" : "WaitingForDevice");
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write(ex.ToString());
            SetLocalizedStatus("StatusListenerFailed");
        }
    }

    public void StopSharing()
    {
        // Readiness is cleared first, so a concurrent USB refresh does not start the accessory. A
        // pending peer approval is answered false. The pairing listener keeps running, and Dispose
        // ends it.
        _usbListenerReady = false;
        _peerApproval?.TrySetResult(false);
        _usbTransport?.Dispose();
        _usbTransport = null;
        AccessoryTransport.Stop();
        try
        {
            // Advertising and listeners are a reversible "stop sharing" action;
            // trusted credentials are left untouched.
            if (_serviceProfile is not null && _serviceDiscovery is not null)
                _serviceDiscovery.Unadvertise(_serviceProfile);
            _mdnsService?.Stop();
            _mdnsService?.Dispose(); _mdnsService = null;
            _serviceDiscovery = null;
            _serviceProfile = null;
            foreach (var channel in _secureChannels) channel.Dispose();
            _secureChannels.Clear();
            VirtualDisplayManager.Release();
            DisplayRetained = false;
            // Preserve an already-active peer's ConnectedDeviceName.
            SetLocalizedStatus("StatusNotSharing");
        }
        catch { }
    }

    /// <summary>
    /// The tray and settings windows share this object for the whole process
    /// lifecycle; idempotent shutdown releases each owner exactly once.
    /// </summary>
    public void Dispose()
    {
        // Exchange turns a second call into a no-op. The timer is stopped through the dispatcher
        // because it belongs to the UI thread. The pairing listener is disposed only here, before
        // StopSharing releases the rest.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        System.Windows.Application.Current.Dispatcher.InvokeAsync(() => _usbMonitor?.Stop());
        AccessoryTransport.Dispose();
        _usbTransport?.Dispose();
        _usbTransport = null;
        _clipboardMonitor?.Dispose();
        _pairingListener?.Dispose();
        StopSharing();
    }
}
