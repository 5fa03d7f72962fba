/*
 * Keeps a single shared source of localized strings that UI bindings read through an indexer.
 * Switching the language replaces the process cultures and raises one change notification, so
 * every bound string is looked up again.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace DalreRo;

public class TranslationSource : INotifyPropertyChanged
{
    internal static string SystemLanguageCode => SystemCulture.TwoLetterISOLanguageName;

    /// <summary>
    /// Captured once, when the type initializes, so "system" keeps meaning the UI culture at
    /// startup even after ApplyLanguage has changed CurrentUICulture.
    /// </summary>
    private static readonly CultureInfo SystemCulture = CultureInfo.CurrentUICulture;

    public void ApplyLanguage(string language)
    {
        CultureInfo culture;
        try
        {
            culture = language == "system"
                ? SystemCulture 
                : CultureInfo.GetCultureInfo(language);
        }
        catch (CultureNotFoundException)
        {
            culture = SystemCulture;
        }

        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        // Setting the defaults as well makes threads created later use the chosen culture too.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;

        CurrentCulture = culture;
    }

    private static readonly TranslationSource instance = new TranslationSource();
    public static TranslationSource Instance => instance;

    // Binds to DalreRo.Properties.Resources (Resources.resx + Resources.<lang>.resx)
    private readonly ResourceManager resourceManager = DalreRo.Properties.Resources.ResourceManager;
    private CultureInfo currentCulture;

    /// <summary>
    /// A missing resource falls back to the key itself. Before any language is applied
    /// currentCulture is null, and ResourceManager then uses the thread's CurrentUICulture.
    /// </summary>
    public string this[string key] => resourceManager.GetString(key, currentCulture) ?? key;

    public CultureInfo CurrentCulture
    {
        get => currentCulture;
        set
        {
            if (currentCulture != value)
            {
                currentCulture = value;
                // An empty property name tells listeners that every property changed, which is
                // what refreshes bindings that go through the indexer.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
            }
        }
    }
    
    public event PropertyChangedEventHandler PropertyChanged;
}
