/*
 * Asks whether a named remote device may connect and exposes the answer in Approved. Approved
 * stays false unless Allow is clicked, so Deny, closing the window and the 30-second timeout all
 * count as a refusal. The timer starts when the window loads and stops when the window closes, so
 * it cannot fire after the window is gone.
 */
namespace DalreRo;

using System;
using System.Windows;
using System.Windows.Threading;

/// <summary>
/// Windows control for deciding whether to grant session control to a
/// remote device.
/// </summary>
public partial class ConnectionPromptWindow : Window
{
    public bool Approved { get; private set; }

    public ConnectionPromptWindow(string deviceName)
    {
        InitializeComponent();
        DeviceNameText.Text = deviceName + " " + TranslationSource.Instance["WantsToConnect"];

        var timeout = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        timeout.Tick += (_, _) =>
        {
            // The timer is stopped before Close so that it does not tick again.
            timeout.Stop();
            Close();
        };
        Closed += (_, _) => timeout.Stop();
        Loaded += (_, _) => timeout.Start();
    }

    private void Allow_Click(object sender, RoutedEventArgs e)
    {
        Approved = true;
        Close();
    }

    private void Deny_Click(object sender, RoutedEventArgs e)
    {
        Approved = false;
        Close();
    }
}
