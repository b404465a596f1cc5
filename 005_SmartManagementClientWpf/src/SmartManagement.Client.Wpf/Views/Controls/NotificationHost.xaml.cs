using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SmartManagement.Client.Wpf.Services.Notifications;

namespace SmartManagement.Client.Wpf.Views.Controls;

/// <summary>
/// Zone d'affichage des notifications applicatives. La pile et le minuteur de
/// disparition sont gérés par le <see cref="INotificationService"/> passé en
/// <see cref="FrameworkElement.DataContext"/> ; passer la souris sur une toast
/// en suspend le compte à rebours.
/// </summary>
public partial class NotificationHost : UserControl
{
    public NotificationHost()
    {
        InitializeComponent();
    }

    private INotificationService? Service => DataContext as INotificationService;

    private void Toast_MouseEnter(object sender, MouseEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is Notification notification)
            Service?.Pause(notification);
    }

    private void Toast_MouseLeave(object sender, MouseEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is Notification notification)
            Service?.Resume(notification);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is Notification notification)
            Service?.Dismiss(notification);
    }
}
