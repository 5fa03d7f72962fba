/*
 * Keeps a list of at most 16 companion tiles, each a keyboard shortcut or an application. The list
 * is stored as JSON under local application data, and the toggles are stored in application
 * settings. Begin opens a session and starts a one-second timer that runs Publish on the WPF
 * dispatcher. Publish sends a snapshot of tiles, telemetry and notices through the Send delegate,
 * and sends icon chunks again whenever the revision changes. Execute checks each incoming request
 * against the action gate, then launches an executable or injects key presses. Save, Begin, End,
 * Execute and Publish all share state under _lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Configuration;
using System.Windows.Threading;
using Microsoft.Win32;

namespace DalreRo
{
    /// <summary>
    /// Raises PropertyChanged for the settings surface. Nothing starts on its own: a caller must
    /// call Begin after construction, and again to restart a session.
    /// </summary>
    public sealed class CompanionHost : INotifyPropertyChanged
    {
        private bool _enabled, _actionsEnabled, _shareNotices;
        private bool _sharePerformance = true;
        private string? _session;
        /// <summary>
        /// Incremented by every Save. It versions both the gate's tile set and the icon resend in
        /// Publish.
        /// </summary>
        private int _revision;
        /// <summary>
        /// The revision whose icons were last sent. End resets it to null, so the next session
        /// resends every icon.
        /// </summary>
        private int? _sentIconRevision;
        /// <summary>
        /// Tick count at which the current session ID was issued. Publish replaces the ID once 4000
        /// ms have passed.
        /// </summary>
        private long _leaseIssuedAt;
        /// <summary>
        /// Keyed by executable path, ignoring case. Failed extractions are cached as null, so they
        /// are not retried until Remove prunes the path.
        /// </summary>
        private readonly Dictionary<string, byte[]> _iconCache = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new();
        private readonly CompanionActionGate _gate = new();
        private System.Threading.Timer? _timer;
        /// <summary>
        /// The previous GetSystemTimes counters. While they are null there is no baseline, so the
        /// first sample of a session reports no CPU value.
        /// </summary>
        private ulong? _idle, _kernel, _user;
        private List<CompanionNotice> _notices = new();
        private readonly CompanionNotificationReader _notificationReader = new();
        /// <summary>
        /// Stops Publish from starting a second notice read while one is still awaiting.
        /// </summary>
        private bool _readingNotices;
        public ObservableCollection<Definition> Definitions { get; } = new();
        public event PropertyChangedEventHandler? PropertyChanged;
        internal void Changed([CallerMemberName] string? property = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        public bool Enabled { get => _enabled; set
        {
            _enabled = value; Properties.Settings.Default.CompanionEnabled = value;
            SavePreferences();
            // Turning the feature off tells the peer the session ended before End clears it.
            // Turning it on starts nothing; Begin must be called.
            if (!value) { Send?.Invoke(new Control { Action = ControlAction.Ended, EndedReason = "endedByHost" }); End(); }
            Changed();
        }}
        public bool ActionsEnabled { get => _actionsEnabled; set { _actionsEnabled = value; Properties.Settings.Default.CompanionActionsEnabled = value; SavePreferences(); Changed(); } }
        public bool SharePerformance { get => _sharePerformance; set { _sharePerformance = value; Properties.Settings.Default.CompanionSharePerformance = value; SavePreferences(); Changed(); } }
        public bool ShareNotices { get => _shareNotices; set { _shareNotices = value; Properties.Settings.Default.CompanionShareNotices = value; SavePreferences(); Changed(); } }
        public string NotificationSupport => _notificationReader.Support;
        public bool CanRequestNotificationAccess => CompanionNotificationReader.HasPackageIdentity;
        /// <summary>
        /// Any support value other than the two listed maps to the unavailable text.
        /// </summary>
        public string NotificationStatus => TranslationSource.Instance[NotificationSupport switch
        {
            "system" => "CompanionNotificationsAllowed",
            "permissionRequired" => "CompanionNotificationsPermission",
            _ => "CompanionNotificationsUnavailable"
        }];
        public bool ShareNotificationContents
        {
            get => _notificationReader.ShareContents;
            // Drops the notices gathered under the old setting, so none of them are published
            // after the change.
            set { _notificationReader.ShareContents = value; _notices.Clear(); Changed(); }
        }
        public async Task RequestNotificationAccessAsync()
        {
            await _notificationReader.RequestAccessAsync();
            Changed(nameof(NotificationSupport));
            Changed(nameof(NotificationStatus));
        }

        public Action<Control>? Send { get; set; }

        private static string SavePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelbevan", "companion-actions.json");
        public sealed class Definition
        {
            public CompanionTile Tile { get; set; } = new();
            public string? Application { get; set; }
            public string? Shortcut { get; set; }
        }
        public CompanionHost()
        {
            _enabled = Properties.Settings.Default.CompanionEnabled;
            _actionsEnabled = Properties.Settings.Default.CompanionActionsEnabled;
            _sharePerformance = Properties.Settings.Default.CompanionSharePerformance;
            _shareNotices = Properties.Settings.Default.CompanionShareNotices;
            var loaded = false;
            try
            {
                if (File.Exists(SavePath))
                {
                    // The whole file is kept or discarded as one unit. A null list, more than 16
                    // entries, or any tile failing Valid falls back to the eight defaults.
                    var definitions = JsonSerializer.Deserialize<List<Definition>>(File.ReadAllText(SavePath));
                    if (definitions is not null && definitions.Count <= 16 && definitions.All(d => d?.Tile?.Valid == true))
                    {
                        foreach (var definition in definitions) Definitions.Add(definition);
                        loaded = true;
                    }
                }
            }
            catch (Exception)
            {
                // Corrupt, oversized, stale or unrecognized user files use the typed defaults below.
            }
            // Each default tile gets a fresh uppercase GUID as its ID, so IDs change whenever the
            // file is regenerated.
            if (!loaded) foreach (var shortcut in new[] { "copy", "paste", "undo", "redo", "save", "find", "screenshot", "desktop" })
                Definitions.Add(new Definition { Tile = new CompanionTile { Id = Guid.NewGuid().ToString().ToUpperInvariant(), Title = ShortcutTitle(shortcut), LocalizationKey = ShortcutLocalizationKey(shortcut), Symbol = ShortcutSymbol(shortcut), Kind = "shortcut" }, Shortcut = shortcut });
        }

        private static void SavePreferences()
        {
            // A failed save is logged by exception type only. The in-memory value stays changed.
            try { Properties.Settings.Default.Save(); }
            catch (Exception exception) when (exception is ConfigurationErrorsException or IOException or UnauthorizedAccessException)
            {
                DiagnosticLog.Write("Companion preferences could not be saved: " + exception.GetType().Name);
            }
        }
        public void AddApplication()
        {
            // The 16-tile cap matches the limit checked when loading.
            if (Definitions.Count >= 16) return;
            var dialog = new OpenFileDialog { Filter = "Applications (*.exe)|*.exe", CheckFileExists = true };
            if (dialog.ShowDialog() != true) return;
            // The title is the file name without extension, cut to 48 characters. A 60-character
            // name keeps its first 48.
            Definitions.Add(new Definition { Tile = new CompanionTile { Id = Guid.NewGuid().ToString().ToUpperInvariant(), Title = Path.GetFileNameWithoutExtension(dialog.FileName)[..Math.Min(48, Path.GetFileNameWithoutExtension(dialog.FileName).Length)], Symbol = "app", Kind = "application" }, Application = dialog.FileName });
            Save();
        }
        public void Rename(Definition item, string title)
        {
            // Rejects empty titles, titles over 48 characters and titles with control characters.
            // Clearing LocalizationKey makes the custom title take precedence over a translated
            // one.
            if (title.Length is 0 or > 48 || title.Any(char.IsControl)) return;
            item.Tile.Title = title; item.Tile.LocalizationKey = null; Save();
        }
        public void Move(Definition item, int offset)
        {
            var i = Definitions.IndexOf(item); var target = SiblingIndex(Definitions, i, offset);
            // Nothing moves when the item is missing or SiblingIndex finds no sibling. That
            // includes any offset other than -1 or 1.
            if (i >= 0 && target >= 0 && target < Definitions.Count) { Definitions.Move(i, target); Save(); }
        }
        /// <summary>
        /// Finds the next index in the given direction that is in the same group as the item, where
        /// application tiles and shortcut tiles form the two groups. With [shortcut A, app B,
        /// shortcut C], index 0 and direction 1 skip B and return 2.
        /// </summary>
        internal static int SiblingIndex(IList<Definition> definitions, int index, int direction)
        {
            if (index < 0 || index >= definitions.Count || direction is not (-1 or 1)) return -1;
            var group = definitions[index].Application is not null;
            for (var i = index + direction; i >= 0 && i < definitions.Count; i += direction)
                if ((definitions[i].Application is not null) == group) return i;
            return -1;
        }
        /// <summary>
        /// Unknown keys fall through to the screenshot tools key, which is also what
        /// screenshotTools receives.
        /// </summary>
        private static string ShortcutLocalizationKey(string key) => key switch
        {
            "copy" => "Copy",
            "paste" => "Paste",
            "cut" => "Cut",
            "undo" => "Undo",
            "redo" => "Redo",
            "save" => "Save",
            "selectAll" => "Select all",
            "find" => "Find",
            "screenshot" => "Capture selection",
            "screenshotFull" => "Capture screen",
            "desktop" => "Show desktop",
            _ => "Screenshot tools"
        };
        private static string ShortcutTitle(string key)
        {
            var strings = TranslationSource.Instance;
            return key switch
            {
                "copy" => strings["CompanionCopy"],
                "paste" => strings["CompanionPaste"],
                "undo" => strings["CompanionUndo"],
                "redo" => strings["CompanionRedo"],
                "desktop" => strings["CompanionShowDesktop"],
                "cut" => strings["CompanionCut"],
                "save" => strings["CompanionSave"],
                "selectAll" => strings["CompanionSelectAll"],
                "find" => strings["CompanionFind"],
                "screenshot" => strings["CompanionCaptureSelection"],
                "screenshotFull" => strings["CompanionCaptureScreen"],
                _ => strings["CompanionScreenshotTools"]
            };
        }
        /// <summary>
        /// Keys without their own symbol, such as selectAll and screenshotTools, get the keyboard
        /// symbol.
        /// </summary>
        private static string ShortcutSymbol(string key) => key switch
        {
            "copy" => "doc.on.doc",
            "paste" => "doc.on.clipboard",
            "undo" => "arrow.uturn.backward",
            "redo" => "arrow.uturn.forward",
            "desktop" => "rectangle",
            "cut" => "scissors",
            "save" => "square.and.arrow.down",
            "find" => "magnifyingglass",
            "screenshot" => "camera.viewfinder",
            "screenshotFull" => "camera",
            _ => "keyboard"
        };
        public void AddShortcut(string key)
        {
            // Rejects a key that is already present, a full list, and any key outside the twelve
            // handled by the title, hint and key-code tables.
            if (Definitions.Any(d => d.Shortcut == key) || !(Definitions.Count < 16) ||
                key is not ("copy" or "undo" or "save" or "redo" or "find" or "paste" or "desktop" or "cut" or "selectAll" or "screenshot" or "screenshotFull" or "screenshotTools")) return;
            Definitions.Add(new Definition { Tile = new CompanionTile { Id = Guid.NewGuid().ToString().ToUpperInvariant(), Title = ShortcutTitle(key), LocalizationKey = ShortcutLocalizationKey(key), Symbol = ShortcutSymbol(key), Kind = "shortcut" }, Shortcut = key });
            Save();
        }
        public void Remove(Definition item)
        {
            Definitions.Remove(item);
            // Prunes cached icons whose path no tile references any more. The ToList copy avoids
            // changing the dictionary while enumerating it.
            foreach (var path in _iconCache.Keys.Where(path => !Definitions.Any(d => d.Application == path)).ToList()) _iconCache.Remove(path);
            Save();
        }
        private void Save()
        {
            lock (_lock)
            {
                // Bumping the revision under the lock makes the gate and the next Publish see the
                // new tile set together. The changed revision also triggers a fresh icon send.
                _revision++;
                if (_session is not null) _gate.Activate(_session, _revision, Definitions.Select(d => d.Tile), Environment.TickCount64);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath)!);
            // The file write happens outside the lock. A write failure throws to the caller after
            // the in-memory change has already taken effect.
            File.WriteAllText(SavePath, JsonSerializer.Serialize(Definitions));
        }
        public void Begin()
        {
            lock (_lock)
            {
                // End runs first, so calling Begin again replaces the session instead of stacking
                // timers. Monitor locks are reentrant, so the nested lock in End is allowed.
                End();
                if (!Enabled) return;
                // Resetting the CPU baseline keeps a stale delta from an earlier session out of
                // the first sample.
                _session = Guid.NewGuid().ToString().ToUpperInvariant(); _leaseIssuedAt = Environment.TickCount64; _idle = _kernel = _user = null;
                _notices = new List<CompanionNotice> { new() { Title = "Panel connected", Body = "Your companion panel is ready." } };
                _gate.Activate(_session, _revision, Definitions.Select(d => d.Tile), Environment.TickCount64);
                // The timer fires at once and then every 1000 ms on a pool thread. BeginInvoke
                // moves each Publish onto the dispatcher, where the tile collection lives.
                _timer = new System.Threading.Timer(_ => Application.Current.Dispatcher.BeginInvoke(Publish), null, 0, 1000);
            }
        }
        public void End()
        {
            lock (_lock)
            {
                _timer?.Dispose(); _timer = null; _sentIconRevision = null; _session = null; _gate.Deactivate(); _notices.Clear(); _notificationReader.Clear();
            }
        }
        public void Execute(CompanionRequest request)
        {
            // Runs on the dispatcher so the lookup, process launch and SendInput happen on the UI
            // thread, in order with Publish.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                Definition? definition;
                lock (_lock)
                {
                    // The gate decides whether the request is accepted, given the enabled and
                    // actions flags and the current tick. A rejected request, or a request with no
                    // matching tile ID, does nothing.
                    if (!_gate.Accept(request, Enabled && ActionsEnabled, Environment.TickCount64)) return;
                    definition = Definitions.FirstOrDefault(d => d.Tile.Id == request.ActionID);
                }
                if (definition is null) return;
                try
                {
                    // An application path runs only if it still ends in .exe and exists. Otherwise
                    // the shortcut runs, if there is one.
                    if (definition.Application is not null && Path.GetExtension(definition.Application).Equals(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(definition.Application))
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(definition.Application) { UseShellExecute = true });
                    else if (definition.Shortcut is not null) PostShortcut(definition.Shortcut);
                }
                catch (Exception exception) { DiagnosticLog.Write("Companion action failed: " + exception.GetType().Name); }
            });
        }
        private void Publish()
        {
            lock (_lock)
            {
                if (_session is null || !Enabled) return;
                // Rotates the session ID every four seconds. With an ID issued at tick T, the
                // first Publish at or after T+4000 issues a new ID and renews the gate lease with
                // it.
                if (Environment.TickCount64 - _leaseIssuedAt >= 4000) { _session = Guid.NewGuid().ToString().ToUpperInvariant(); _leaseIssuedAt = Environment.TickCount64; _gate.RenewLease(_session, _leaseIssuedAt); }
                // With sharing off an empty list is sent, but the gathered notices are kept.
                var notices = ShareNotices ? _notices : new List<CompanionNotice>();
                // The read is fire-and-forget, so its results show up in a later snapshot, not
                // this one.
                if (ShareNotices && NotificationSupport == "system" && !_readingNotices) _ = RefreshNoticesAsync(_session);
                var command = new Control
                {
                    Action = ControlAction.Companion,
                    CompanionSnapshot = new CompanionSnapshot
                    {
                        SessionID = _session, Revision = _revision,
                        Tiles = TilesWithIcons(), ActionsAllowed = ActionsEnabled,
                        NotificationSupport = NotificationSupport == "system" ? "system" : "pelbevan",
                        Telemetry = SharePerformance ? Sample() : new CompanionTelemetry(), Notices = notices
                    }
                };
                try { command.Encode(); }
                catch (WireException)
                {
                    // Icons are independent optimizations; never lose the tile or notice state to one oversized PNG.
                    foreach (var tile in command.CompanionSnapshot.Tiles) tile.IconPNG = null;
                }
                // Retries encoding, dropping the last notice after each failure. If it still fails
                // with no notices left, this tick sends nothing.
                while (true)
                    try { command.Encode(); Send?.Invoke(command); break; }
                    catch (WireException)
                    {
                        // Telemetry and tiles are required; notice text is bounded and may be shed under extreme pressure.
                        if (command.CompanionSnapshot.Notices.Count == 0) break;
                        command.CompanionSnapshot.Notices.RemoveAt(command.CompanionSnapshot.Notices.Count - 1);
                    }
                // Define every current icon once when the set changes. The regular snapshot then
                // remains small while reconnects and later changes refresh the peer automatically.
                if (_sentIconRevision == _revision) return;
                // The revision is recorded before sending, so chunks that fail to encode are not
                // retried until the next Save or a new session.
                _sentIconRevision = _revision;
                foreach (var definition in Definitions)
                {
                    if (definition.Application is not { } path) continue;
                    if (!_iconCache.TryGetValue(path, out var icon))
                    {
                        icon = ApplicationIcon(path);
                        _iconCache[path] = icon;
                    }
                    if (icon is null || !CompanionTile.ValidIcon(icon)) continue;
                    // Icon messages repeat the tiles, telemetry and notification support of the
                    // main snapshot but carry no notices.
                    var iconCommand = new Control
                    {
                        Action = ControlAction.Companion,
                        CompanionSnapshot = new CompanionSnapshot
                        {
                            SessionID = _session!, Revision = _revision,
                            Tiles = command.CompanionSnapshot.Tiles,
                            ActionsAllowed = ActionsEnabled,
                            NotificationSupport = command.CompanionSnapshot.NotificationSupport,
                            Telemetry = command.CompanionSnapshot.Telemetry
                        },
                        CompanionIcon = new CompanionIcon { TileID = definition.Tile.Id, Revision = _revision, Png = icon }
                    };
                    // Each chunk is encoded and sent on its own. A chunk that fails to encode is
                    // skipped and the rest are still sent.
                    foreach (var chunk in CompanionIcon.Chunks(definition.Tile.Id, _revision, icon))
                    {
                        iconCommand.CompanionIcon = chunk;
                        try
                        {
                            iconCommand.Encode();
                            Send?.Invoke(iconCommand);
                        }
                        catch (WireException)
                        {
                        }
                    }
                }
            }
        }
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SHGetFileInfo(string path, uint attributes, ref ShellFileInfo info, uint size, uint flags);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int SHDefExtractIconW(string path, int index, uint flags, out IntPtr large, IntPtr small, uint size);
        [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// Extracts the first icon of the file at 128 pixels, falling back to the shell file info
        /// icon. It then encodes PNGs at 128, 96 and 64 pixels and returns the first that passes
        /// ValidIcon. It returns null when extraction fails or no size passes.
        /// </summary>
        internal static byte[]? ApplicationIcon(string path)
        {
            ShellFileInfo info = default;
            try
            {
                if (SHDefExtractIconW(path, 0, 0, out info.Icon, IntPtr.Zero, 128) is not 0 || info.Icon == IntPtr.Zero)
                {
                    // Releases any handle from the failed first attempt before the fallback call
                    // overwrites info.Icon.
                    if (info.Icon != IntPtr.Zero) { DestroyIcon(info.Icon); info.Icon = IntPtr.Zero; }
                    if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<ShellFileInfo>(), 0x100) == IntPtr.Zero || info.Icon == IntPtr.Zero) return null;
                }
                var source = Imaging.CreateBitmapSourceFromHIcon(info.Icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                foreach (var edge in new[] { 128, 96, 64 })
                {
                    // Width and height are scaled by separate factors, so a non-square source
                    // comes out square and stretched.
                    var scaled = new TransformedBitmap(source, new System.Windows.Media.ScaleTransform((double)edge / source.PixelWidth, (double)edge / source.PixelHeight));
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(scaled));
                    using var memory = new MemoryStream();
                    encoder.Save(memory);
                    var candidate = memory.ToArray();
                    if (CompanionTile.ValidIcon(candidate)) return candidate;
                }
            }
            catch (Exception exception) { DiagnosticLog.Write("Companion icon unavailable: " + exception.GetType().Name); }
            finally { if (info.Icon != IntPtr.Zero) DestroyIcon(info.Icon); }
            return null;
        }
        private List<CompanionTile> TilesWithIcons()
        {
            // Builds fresh tile copies with only the listed fields plus a shortcut hint, so the
            // stored tiles are never changed by the snapshot code.
            return Definitions.Select(d => new CompanionTile
            {
                Id = d.Tile.Id, Title = d.Tile.Title, Symbol = d.Tile.Symbol, Kind = d.Tile.Kind, LocalizationKey = d.Tile.LocalizationKey,
                ShortcutHint = d.Shortcut switch { "copy" => "Ctrl C", "paste" => "Ctrl V", "cut" => "Ctrl X", "undo" => "Ctrl Z", "redo" => "Ctrl Y", "save" => "Ctrl S", "selectAll" => "Ctrl A", "find" => "Ctrl F", "screenshot" or "screenshotTools" => "Win Shift S", "screenshotFull" => "Win PrtSc", "desktop" => "Win D", _ => null }
            })
                .ToList();
        }

        /// <summary>
        /// Continues on the dispatcher after the await, because Publish starts it from there.
        /// </summary>
        private async Task RefreshNoticesAsync(string session)
        {
            _readingNotices = true;
            try
            {
                var notices = await _notificationReader.ReadAsync();
                // The result is dropped if the session ID changed during the read. That includes
                // the four-second lease rotation, so a read that spans a rotation is discarded.
                if (_session == session && ShareNotices) _notices = notices;
                Changed(nameof(NotificationSupport));
                Changed(nameof(NotificationStatus));
            }
            finally { _readingNotices = false; }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ShellFileInfo { public IntPtr Icon; public int IconIndex; public uint Attributes; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string? DisplayName; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string? TypeName; }

        [DllImport("kernel32.dll")] private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
        [DllImport("kernel32.dll")] private static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);
        private struct MemoryStatus { public uint Length, Load; public ulong TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile, TotalVirtual, AvailableVirtual, AvailableExtendedVirtual; }
        /// <summary>
        /// CPU use is one minus the idle share of the kernel plus user time since the last sample.
        /// Deltas of 1000 for kernel plus user and 250 for idle give 75.
        /// </summary>
        private CompanionTelemetry Sample()
        {
            double? cpu = null;
            if (GetSystemTimes(out var idle, out var kernel, out var user))
            {
                // Skips the calculation when there is no baseline or any counter went backwards.
                // The new values still become the baseline.
                if (_idle is not null && kernel >= _kernel && user >= _user && idle >= _idle)
                {
                    var total = (kernel - _kernel.Value) + (user - _user.Value);
                    if (total > 0) cpu = Math.Clamp(100.0 * (total - Math.Min(total, idle - _idle.Value)) / total, 0, 100);
                }
                _idle = idle; _kernel = kernel; _user = user;
            }
            var memory = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
            // When the memory query fails, only the CPU value is returned.
            if (!GlobalMemoryStatusEx(ref memory)) return new CompanionTelemetry { CpuPercent = cpu };
            return new CompanionTelemetry { CpuPercent = cpu, MemoryUsedBytes = memory.TotalPhysical - memory.AvailablePhysical, MemoryTotalBytes = memory.TotalPhysical };
        }
        [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, NativeInput[] input, int size);
        private const uint Keydown = 0, Keyup = 2;
        private struct NativeInput { public uint Type; public InputUnion Union; }
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        private struct InputUnion { [FieldOffset(0)] public KeyboardInput Keyboard; }
        private struct KeyboardInput { public ushort VirtualKey; public ushort Scan; public uint Flags; public uint Time; public nuint Extra; }
        /// <summary>
        /// Presses the keys in table order, then releases them in reverse order. Three codes a, b,
        /// c become six inputs: a, b, c down, then c, b, a up. Unknown keys send nothing.
        /// </summary>
        private static void PostShortcut(string key)
        {
            var codes = key switch { "copy" => new ushort[] { 0x11, 0x43 }, "paste" => new ushort[] { 0x11, 0x56 }, "undo" => new ushort[] { 0x11, 0x5A }, "desktop" => new ushort[] { 0x5B, 0x44 }, "cut" => new ushort[] { 0x11, 0x58 }, "save" => new ushort[] { 0x11, 0x53 }, "selectAll" => new ushort[] { 0x11, 0x41 }, "redo" => new ushort[] { 0x11, 0x59 }, "find" => new ushort[] { 0x11, 0x46 }, "screenshot" => new ushort[] { 0x5B, 0x10, 0x53 }, "screenshotFull" => new ushort[] { 0x5B, 0x2C }, "screenshotTools" => new ushort[] { 0x5B, 0x10, 0x53 }, _ => Array.Empty<ushort>() };
            if (codes.Length == 0) return;
            var inputs = codes.Select(k => new NativeInput { Type = 1, Union = new InputUnion { Keyboard = new KeyboardInput { VirtualKey = k, Flags = Keydown } } }).Concat(codes.Reverse().Select(k => new NativeInput { Type = 1, Union = new InputUnion { Keyboard = new KeyboardInput { VirtualKey = k, Flags = Keyup } } })).ToArray();
            if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeInput>()) != inputs.Length)
            {
                // A partial Ctrl/Win insertion would leave a modifier stuck on the desktop.
                // One best-effort release batch is safe: unmatched key-ups are no-ops.
                var released = inputs.Skip(codes.Length).ToArray();
                // Retries only the key-up half, whose size equals the number of codes.
                SendInput((uint)released.Length, released, Marshal.SizeOf<NativeInput>());
            }
        }
    }
}
