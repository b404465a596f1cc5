/*
 * A login dialog that either signs in from scratch or renews an expired session for a user name
 * that cannot be changed. The constructor sets the form up for one of these two modes. LoginClick
 * sends the trimmed user name and the password to the account service, stores the returned token
 * and account in the shared session, and closes with DialogResult true. ConnectionClick instead
 * saves new connection settings, sets ConnectionChanged and closes with DialogResult false, so the
 * caller can tell a server change from a plain cancel.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using SmartManagement.Client.Wpf.Services;
using SmartManagement.Application.Security;

namespace SmartManagement.Client.Wpf.Views;

public partial class LoginWindow : Window
{
    private readonly IAccountService _accounts;
    private readonly SecuritySession _session;
    private readonly bool _renewal;

    public LoginWindow(IAccountService accounts, SecuritySession session, string connectionDescription, string? renewUserName = null)
    {
        InitializeComponent();
        _accounts = accounts;
        _session = session;
        // Renewal mode depends only on whether renewUserName is null, so an empty string still
        // selects renewal.
        _renewal = renewUserName != null;
        ConnectionText.Text = connectionDescription;
        ConnectionText.ToolTip = connectionDescription;
        if (_renewal)
        {
            Title = "Session expirée";
            TitleText.Text = "Session expirée";
            IntroText.Text = "Votre session a expiré. Saisissez à nouveau votre mot de passe pour continuer sans perdre votre travail.";
            IntroText.Visibility = Visibility.Visible;
            UserNameInput.Text = renewUserName;
            // During renewal the user name is locked and the server button is hidden, so a renewal
            // can only sign the same user back in on the same server.
            UserNameInput.IsReadOnly = true;
            ConnectionButton.Visibility = Visibility.Collapsed;
            CancelButton.Content = "Annuler";
        }
        else
        {
            // A fresh login pre-fills the last user name that signed in successfully.
            UserNameInput.Text = ClientPreferences.LastUserName ?? string.Empty;
        }

        Loaded += (_, _) =>
        {
            if (string.IsNullOrEmpty(UserNameInput.Text)) UserNameInput.Focus();
            else PasswordInput.Focus();
            UpdateCapsLock();
        };
        // Keyboard.IsKeyToggled reads the live key state, so rechecking on every key event and on
        // activation keeps the warning right even when Caps Lock was toggled in another window.
        PreviewKeyDown += (_, _) => UpdateCapsLock();
        PreviewKeyUp += (_, _) => UpdateCapsLock();
        Activated += (_, _) => UpdateCapsLock();
    }

    /// <summary>Vrai si « Modifier… » a changé l'adresse du serveur : la connexion doit être recommencée.</summary>
    public bool ConnectionChanged { get; private set; }

    private void UpdateCapsLock()
    {
        CapsLockText.Visibility = Keyboard.IsKeyToggled(Key.CapsLock)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private async void LoginClick(object sender, RoutedEventArgs e)
    {
        // Only an empty password is rejected: a password made of spaces is sent as typed, while a
        // blank user name is refused.
        if (string.IsNullOrWhiteSpace(UserNameInput.Text) || PasswordInput.Password.Length == 0)
        {
            ErrorText.Text = "Saisissez votre identifiant et votre mot de passe.";
            return;
        }

        // The inputs are disabled before the await so that a second click cannot send a second
        // request while the first is pending.
        SetBusy(true);
        ErrorText.Text = string.Empty;
        try
        {
            var userName = UserNameInput.Text.Trim();
            var result = await _accounts.LoginAsync(new LoginRequest(userName, PasswordInput.Password));
            // The session is filled before DialogResult closes the window, so the caller finds it
            // ready as soon as ShowDialog returns.
            _session.Token = result.Token;
            _session.Account = result.Account;
            PasswordInput.Clear();
            if (!_renewal) ClientPreferences.LastUserName = userName;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // HttpRequestException and TaskCanceledException, which HttpClient raises on a
            // timeout, are reported as an unreachable server; any other error shows its innermost
            // message.
            ErrorText.Text = ex is HttpRequestException or TaskCanceledException
                ? "Le serveur est injoignable (" + ex.GetBaseException().Message + "). Vérifiez la connexion avec « Modifier… »."
                : ex.GetBaseException().Message;
            PasswordInput.Clear();
            PasswordInput.Focus();
        }
        finally
        {
            // This also runs after a successful login, because setting DialogResult only starts
            // the close.
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        LoginButton.IsEnabled = !busy;
        ConnectionButton.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
        UserNameInput.IsEnabled = !busy;
        PasswordInput.IsEnabled = !busy;
        LoginButton.Content = busy ? "Connexion en cours…" : "Se connecter";
        // Setting null restores the cursor inherited from the parent element.
        Cursor = busy ? Cursors.Wait : null;
    }

    private void ConnectionClick(object sender, RoutedEventArgs e)
    {
        var dialog = new ModeSelectionWindow(ConnectionSettings.Load()) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // If saving fails, the window stays open with the error and ConnectionChanged stays
            // false.
            new ConnectionSettings(dialog.SelectedMode, dialog.ApiBaseUrl).Save();
        }
        catch (Exception ex)
        {
            ErrorText.Text = "La connexion n'a pas pu être enregistrée : " + ex.GetBaseException().Message;
            return;
        }

        ConnectionChanged = true;
        DialogResult = false;
    }
}
