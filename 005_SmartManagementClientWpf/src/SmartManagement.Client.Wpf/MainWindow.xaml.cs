/*
 * Builds the main window: it creates the application view model from the service provider and
 * hands its sign-out request to the running App. It binds the notification area to the
 * notification service and sets the mode label once the window has loaded.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Notifications;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf
{
    public partial class MainWindow : Window
    {
        private readonly ClientMode _clientMode;

        public MainWindow(ClientMode clientMode, IServiceProvider serviceProvider)
        {
            _clientMode = clientMode;

            var vm = new AppViewModel(serviceProvider);
            vm.SignOutRequested += (_, _) => (System.Windows.Application.Current as App)?.SignOut();
            DataContext = vm;

            InitializeComponent();

            // This must follow InitializeComponent, which creates NotificationArea. The area binds
            // to the notification service rather than to the window's view model.
            NotificationArea.DataContext = serviceProvider.GetRequiredService<INotificationService>();

            Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ModeTextBlock.Text = _clientMode == ClientMode.Remote
                ? "Mode : multi-poste"
                : "Mode : mono-poste";
        }
    }
}
