/*
 * Hosts the MainViewModel as data context and shows its notifications in a bottom panel, which a
 * six-second one-shot timer hides again.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ZalriNex.Client.ViewModels;

namespace ZalriNex.Client;

/// <summary>The main window: its view is bound to the MainViewModel; notifications pass by at the bottom.</summary>
public partial class MainWindow : Window
{
    private readonly DispatcherTimer _notificationTimer = new() { Interval = TimeSpan.FromSeconds(6) };

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.NotificationRequested += (_, notification) => ShowNotification(notification);
        _notificationTimer.Tick += (_, _) =>
        {
            // Stopping inside the tick makes the timer fire once per notification instead of
            // repeating.
            _notificationTimer.Stop();
            NotificationPanel.Visibility = Visibility.Collapsed;
        };
    }

    /// <summary>Shows the window in front, restored if it was minimized.</summary>
    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        // Show also covers a window that was hidden rather than minimized, and Activate then gives
        // it focus.
        Show();
        Activate();
    }

    private void ShowNotification(ClientNotification notification)
    {
        NotificationTitle.Text = notification.Title;
        NotificationMessage.Text = notification.Message;
        NotificationPanel.Background = new SolidColorBrush(notification.IsError ? Color.FromRgb(0x8B, 0x1E, 0x1E) : Color.FromRgb(0x2D, 0x3A, 0x48));
        NotificationPanel.Visibility = Visibility.Visible;
        // Stop followed by Start restarts the countdown. A new notification replaces the text and
        // gets the full six seconds, even while an earlier one is still showing.
        _notificationTimer.Stop();
        _notificationTimer.Start();
    }
}
