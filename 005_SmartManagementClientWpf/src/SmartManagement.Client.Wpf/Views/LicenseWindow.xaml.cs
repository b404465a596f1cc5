/*
 * Shows and changes the machine licence through LicenseCoordinator. On load it checks the licence
 * and fills the status, modules, email and key. An administrator can then activate with an email
 * and key, or remove the licence. Changed becomes true after a removal or after an activation that
 * returns an active licence.
 */
using System.Windows;
using Mitenia.Sdk.Licensing;
using SmartManagement.Client.Wpf.Coordinators;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>
/// État de la licence du poste ; un administrateur y active une nouvelle clé ou retire la licence.
/// <see cref="Changed"/> dit si la licence a changé pendant l'ouverture de la fenêtre.
/// </summary>
public partial class LicenseWindow : Window
{
    private readonly LicenseCoordinator _coordinator;

    public LicenseWindow(LicenseCoordinator coordinator, bool isAdmin)
    {
        InitializeComponent();
        _coordinator = coordinator;
        // Non-administrators get a disabled activation panel and no action buttons, with a hint
        // shown in their place.
        ActivationPanel.IsEnabled = isAdmin;
        ActivateButton.Visibility = DeactivateButton.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
        AdminHint.Visibility = isAdmin ? Visibility.Collapsed : Visibility.Visible;
        // The check runs on Loaded so the window is already shown. CheckAsync catches its own
        // exceptions, which matters because this async lambda handler cannot pass them to a
        // caller.
        Loaded += async (_, _) => await CheckAsync();
    }

    public bool Changed { get; private set; }

    private async Task CheckAsync()
    {
        try
        {
            var check = await _coordinator.CheckAsync();
            Show(check.Context);
            if (check.Error is not null)
                StatusText.Text += Environment.NewLine + check.Error.GetBaseException().Message;
            EmailTextBox.Text = check.Email ?? string.Empty;
            ActivationKeyTextBox.Text = check.ActivationKey ?? string.Empty;
        }
        catch (Exception ex)
        {
            StatusText.Text = "La licence n'a pas pu être vérifiée : " + ex.GetBaseException().Message;
        }
    }

    private void Show(LicenseContext context)
    {
        StatusText.Text = context.Message;
        // With no features the line is cleared; features A and B would give "Modules : A, B".
        FeaturesText.Text = context.Features.Count == 0 ? string.Empty : "Modules : " + string.Join(", ", context.Features);
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(EmailTextBox.Text) || string.IsNullOrWhiteSpace(ActivationKeyTextBox.Text))
        {
            StatusText.Text = "Saisissez l'adresse de courriel et la clé d'activation.";
            return;
        }

        ActivateButton.IsEnabled = false;
        try
        {
            var context = await _coordinator.ActivateAsync(EmailTextBox.Text.Trim(), ActivationKeyTextBox.Text.Trim());
            Show(context);
            // The |= operator keeps Changed true once set, so a later activation that returns
            // inactive does not reset it.
            Changed |= context.IsActive;
        }
        catch (Exception ex)
        {
            StatusText.Text = "L'activation a échoué : " + ex.GetBaseException().Message;
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }

    private void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        // No is the default button, so pressing Enter leaves the licence in place.
        if (MessageBox.Show(this, "Retirer la licence de ce poste ? Les modules ne seront plus disponibles à la prochaine ouverture de session.",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        _coordinator.Deactivate();
        Changed = true;
        StatusText.Text = "La licence a été retirée de ce poste.";
        FeaturesText.Text = string.Empty;
    }
}
