/*
 * A dialog for choosing local or remote mode and, in remote mode, a server base address. The
 * constructor seeds SelectedMode and ApiBaseUrl from the current settings, then calls
 * ModeSelectionChanged once to enable the address controls. Continue and Check connection both
 * trim the address, parse it, accept HTTPS (or HTTP on loopback), reduce it to a single trailing
 * slash and probe the health endpoint with a 5-second timeout. Continue closes with DialogResult
 * true only if the probe succeeds, or at once in local mode; the caller then reads both
 * properties.
 */
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace SmartManagement.Client.Wpf.Views;

using SmartManagement.Client.Wpf.Services;

public partial class ModeSelectionWindow : Window
{
    private const string HealthEndpoint = "api/health";

    public ClientMode SelectedMode { get; private set; }

    public string ApiBaseUrl { get; private set; }

    public ModeSelectionWindow(ConnectionSettings current)
    {
        // The current values are kept, so a cancelled dialog still exposes them.
        SelectedMode = current.Mode;
        ApiBaseUrl = current.ApiBaseUrl;

        InitializeComponent();

        ApiBaseUrlTextBox.Text = current.ApiBaseUrl;
        LocalModeRadioButton.IsChecked = current.Mode == ClientMode.Local;
        RemoteModeRadioButton.IsChecked = current.Mode == ClientMode.Remote;

        // The handlers are attached after IsChecked is set, so the first state is applied by the
        // explicit call below.
        LocalModeRadioButton.Checked += ModeSelectionChanged;
        RemoteModeRadioButton.Checked += ModeSelectionChanged;

        ModeSelectionChanged(this, new RoutedEventArgs());
    }

    private void ModeSelectionChanged(object sender, RoutedEventArgs e)
    {
        var remote = RemoteModeRadioButton.IsChecked == true;
        ApiBaseUrlTextBox.IsEnabled = remote;
        CheckConnectionButton.IsEnabled = remote;
        ValidationMessageTextBlock.Text = string.Empty;
    }

    private async void Continue_Click(object sender, RoutedEventArgs e)
    {
        // In local mode, ApiBaseUrl keeps its earlier value.
        SelectedMode = RemoteModeRadioButton.IsChecked == true ? ClientMode.Remote : ClientMode.Local;
        if (SelectedMode == ClientMode.Remote)
        {
            ApiBaseUrl = ApiBaseUrlTextBox.Text.Trim();
            if (!System.Uri.TryCreate(ApiBaseUrl, System.UriKind.Absolute, out var entered) || !IsAcceptedServerUri(entered))
            {
                ValidationMessageTextBlock.Text = "Saisissez l'adresse HTTPS du serveur (http:// n'est accepté que pour un serveur sur ce poste).";
                return;
            }

            ApiBaseUrl = entered.AbsoluteUri.TrimEnd('/') + "/";

            if (!await ValidateRemoteApiAsync())
            {
                return;
            }
        }

        DialogResult = true;
    }

    private async void CheckConnection_Click(object sender, RoutedEventArgs e)
    {
        ApiBaseUrl = ApiBaseUrlTextBox.Text.Trim();
        if (!System.Uri.TryCreate(ApiBaseUrl, System.UriKind.Absolute, out var uri) || !IsAcceptedServerUri(uri))
        {
            ValidationMessageTextBlock.Text = "Saisissez l'adresse HTTPS du serveur (http:// n'est accepté que pour un serveur sur ce poste).";
            return;
        }

        ApiBaseUrl = uri.AbsoluteUri.TrimEnd('/') + "/";
        // The result is ignored here: this check only reports a message and never closes the
        // dialog.
        await ValidateRemoteApiAsync();
    }

    private static bool IsAcceptedServerUri(System.Uri uri) =>
        uri.Scheme == System.Uri.UriSchemeHttps || (uri.Scheme == System.Uri.UriSchemeHttp && uri.IsLoopback);

    private async Task<bool> ValidateRemoteApiAsync()
    {
        ValidationMessageTextBlock.Text = "Vérification de la connexion au serveur…";

        try
        {
            // The 5-second timeout ends in TaskCanceledException, which the catch below reports as
            // unreachable.
            using var httpClient = new HttpClient
            {
                BaseAddress = new System.Uri(ApiBaseUrl),
                Timeout = System.TimeSpan.FromSeconds(5)
            };

            using var response = await httpClient.GetAsync(HealthEndpoint);
            // Any non-2xx status counts as a failure and shows its code and reason.
            if (!response.IsSuccessStatusCode)
            {
                ValidationMessageTextBlock.Text = $"Le serveur a répondu avec une erreur ({(int)response.StatusCode} {response.ReasonPhrase}).";
                return false;
            }

            ValidationMessageTextBlock.Text = "Le serveur est joignable et opérationnel.";
            return true;
        }
        catch (System.Exception ex)
        {
            ValidationMessageTextBlock.Text = "Le serveur est injoignable : " + ex.GetBaseException().Message;
            return false;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
