/*
 * Shows a host's definitions as two filtered lists and forwards each edit to the host. Shortcuts
 * holds definitions with no Application and Applications holds those with one. Both views read the
 * same host collection, so a change made through the host can appear in either list. Row handlers
 * find their target through the DataContext of the control that raised the event. The window keeps
 * no state of its own apart from the host reference.
 */
namespace DalreRo;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

/// <summary>
/// Selected WPF shell over one supported CompanionHost.
/// </summary>
public partial class CompanionSettingsWindow : Window
{
    readonly CompanionHost _companion;

    public ListCollectionView Shortcuts { get; }
    public ListCollectionView Applications { get; }

    public CompanionSettingsWindow(CompanionHost companion)
    {
        _companion = companion;
        // A definition lands in exactly one of the two views, because one filter tests Application
        // for null and the other for not null.
        Shortcuts = new ListCollectionView(companion.Definitions)
        {
            Filter = item => item is CompanionHost.Definition { Application: null }
        };
        Applications = new ListCollectionView(companion.Definitions)
        {
            Filter = item => item is CompanionHost.Definition { Application: not null }
        };
        // The views are created before InitializeComponent so that any XAML binding to them finds
        // them already set.
        InitializeComponent();
        DataContext = companion;
        // SourceInitialized fires once the native window handle exists, which is the earliest
        // point at which chrome can be applied to it.
        SourceInitialized += (_, _) => MainWindow.ApplyWindowChrome(this);
    }

    async void NotificationAccess_Click(object sender, RoutedEventArgs e)
    {
        await _companion.RequestNotificationAccessAsync();
    }

    void Up_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from anything other than a Button bound to a Definition are ignored.
        if (sender is Button { DataContext: CompanionHost.Definition definition })
        {
            // A delta of -1 moves the definition one place toward the start of the list, and +1
            // below moves it one place toward the end.
            _companion.Move(definition, -1);
        }
    }

    void Down_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: CompanionHost.Definition definition })
        {
            _companion.Move(definition, 1);
        }
    }

    void Rename_LostFocus(object sender, RoutedEventArgs e)
    {
        // The rename is committed when the box loses focus, not on every keystroke.
        if (sender is TextBox { DataContext: CompanionHost.Definition definition } textBox)
        {
            _companion.Rename(definition, textBox.Text);
        }
    }

    void AddShortcut_Click(object sender, RoutedEventArgs e)
    {
        // An item is added only when the selected ComboBoxItem carries a string Tag, so having
        // nothing selected adds nothing.
        if (ShortcutPicker.SelectedItem is ComboBoxItem
        {
            Tag: string option
        })
        {
            _companion.AddShortcut(option);
        }
    }

    void AddApplication_Click(object sender, RoutedEventArgs e)
    {
        _companion.AddApplication();
    }

    void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: CompanionHost.Definition definition })
        {
            _companion.Remove(definition);
        }
    }
}
