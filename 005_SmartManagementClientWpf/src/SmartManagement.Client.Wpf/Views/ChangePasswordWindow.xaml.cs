/*
 * Checks the three password boxes locally, then sends the current and new passwords to the account
 * service. The dialog closes with a true result only when that call completes; otherwise the
 * innermost exception message is shown and the window stays open.
 */
using System.Windows;
using SmartManagement.Application.Security;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Changement du mot de passe de l'utilisateur connecté ; <c>true</c> quand il a été changé.</summary>
public partial class ChangePasswordWindow : Window
{
    private readonly IAccountService _accounts;

    public ChangePasswordWindow(IAccountService accounts)
    {
        InitializeComponent();
        _accounts = accounts;
        Loaded += (_, _) => CurrentInput.Focus();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // An empty current or new password is refused before any service call, and the
        // confirmation is compared only after that check.
        if (CurrentInput.Password.Length == 0 || NewInput.Password.Length == 0)
        {
            ErrorText.Text = "Saisissez le mot de passe actuel et le nouveau.";
            return;
        }
        if (NewInput.Password != ConfirmInput.Password)
        {
            ErrorText.Text = "La confirmation ne correspond pas au nouveau mot de passe.";
            return;
        }

        // Disabling the button blocks a second change while the call is awaited; finally
        // re-enables it whatever the outcome.
        SaveButton.IsEnabled = false;
        ErrorText.Text = string.Empty;
        try
        {
            await _accounts.ChangePasswordAsync(new ChangePasswordRequest(CurrentInput.Password, NewInput.Password));
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.GetBaseException().Message;
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }
}
