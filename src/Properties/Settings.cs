/*
 * Keeps the user's preferences as user-scoped application settings. Each property reads and writes
 * its own key through the base class indexer, using the property's name as the key. The shared
 * Default instance is wrapped by Synchronized and passed once through Upgraded in the static
 * initializer. That way values from the previous version are brought forward before any caller
 * reads a property. A fresh settings file reports UpgradeRequired as its default true, which is
 * how the first start of a new version is detected.
 */
using System.Configuration;
using System.IO;

namespace DalreRo.Properties;

/// <summary>The user's saved preferences, in the user's own application settings file.</summary>
public sealed class Settings : ApplicationSettingsBase
{
    /// <summary>
    /// Upgraded runs inside the static initializer, so no reader can get Default before the
    /// carry-over has happened; all threads share this single synchronized instance.
    /// </summary>
    public static Settings Default { get; } = Upgraded((Settings)Synchronized(new Settings()));

    /// <summary>
    /// Each version keeps its own settings file, so after an update the previous version's settings
    /// are carried over once, before any is read.
    /// </summary>
    private static Settings Upgraded(Settings settings)
    {
        // A file that already stores false has been upgraded before; only a file without the key
        // yields the default true.
        if (!settings.UpgradeRequired) return settings;
        settings.Upgrade();
        // The flag is cleared and saved right after Upgrade; otherwise every later start would
        // upgrade again and overwrite values the user changed since.
        settings.UpgradeRequired = false;
        // A failed save is only logged. The upgraded values stay in memory for this run, and
        // because the stored flag was not written, the next start tries the carry-over again.
        try { settings.Save(); }
        catch (Exception exception) when (exception is ConfigurationErrorsException or IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Write("Settings not carried over: " + exception.GetType().Name);
        }
        return settings;
    }

    /// <summary>
    /// The flag is a stored setting itself, so it lives in each version's own file alongside the
    /// preferences.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("True")]
    public bool UpgradeRequired { get => (bool)this[nameof(UpgradeRequired)]; set => this[nameof(UpgradeRequired)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool CompanionEnabled { get => (bool)this[nameof(CompanionEnabled)]; set => this[nameof(CompanionEnabled)] = value; }
    [UserScopedSetting, DefaultSettingValue("False")]
    public bool CompanionActionsEnabled { get => (bool)this[nameof(CompanionActionsEnabled)]; set => this[nameof(CompanionActionsEnabled)] = value; }
    [UserScopedSetting, DefaultSettingValue("True")]
    public bool CompanionSharePerformance { get => (bool)this[nameof(CompanionSharePerformance)]; set => this[nameof(CompanionSharePerformance)] = value; }
    [UserScopedSetting, DefaultSettingValue("False")]
    public bool CompanionShareNotices { get => (bool)this[nameof(CompanionShareNotices)]; set => this[nameof(CompanionShareNotices)] = value; }
    [UserScopedSetting, DefaultSettingValue("False")]
    public bool AudioEnabled { get => (bool)this[nameof(AudioEnabled)]; set => this[nameof(AudioEnabled)] = value; }
    [UserScopedSetting, DefaultSettingValue("False")]
    public bool TouchEnabled { get => (bool)this[nameof(TouchEnabled)]; set => this[nameof(TouchEnabled)] = value; }
    [UserScopedSetting, DefaultSettingValue("False")]
    public bool ClipboardEnabled { get => (bool)this[nameof(ClipboardEnabled)]; set => this[nameof(ClipboardEnabled)] = value; }
    [UserScopedSetting, DefaultSettingValue("0")]
    public int StreamQuality { get => (int)this[nameof(StreamQuality)]; set => this[nameof(StreamQuality)] = value; }
    [UserScopedSetting, DefaultSettingValue("0")]
    public int StreamResolution { get => (int)this[nameof(StreamResolution)]; set => this[nameof(StreamResolution)] = value; }
    [UserScopedSetting, DefaultSettingValue("60")]
    public int StreamFps { get => (int)this[nameof(StreamFps)]; set => this[nameof(StreamFps)] = value; }
    [UserScopedSetting, DefaultSettingValue("")]
    public string AutomaticUsbPreparation { get => (string)this[nameof(AutomaticUsbPreparation)]; set => this[nameof(AutomaticUsbPreparation)] = value; }
    [UserScopedSetting, DefaultSettingValue("")]
    public string AutomaticUsbDevice { get => (string)this[nameof(AutomaticUsbDevice)]; set => this[nameof(AutomaticUsbDevice)] = value; }
    [UserScopedSetting, DefaultSettingValue("")]
    public string BlockedClients { get => (string)this[nameof(BlockedClients)]; set => this[nameof(BlockedClients)] = value; }
    /// <summary>"system", or a language code that TranslationSource.ApplyLanguage takes.</summary>
    [UserScopedSetting, DefaultSettingValue("system")]
    public string Language { get => (string)this[nameof(Language)]; set => this[nameof(Language)] = value; }
}
