using System.Collections.ObjectModel;
using Mitenia.Sdk.Reporting;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Security;
using SmartManagement.Client.Wpf.Coordinators;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Mail;
using SmartManagement.Client.Wpf.Services.Notifications;
using SmartManagement.Client.Wpf.Services.Printing;
using SmartManagement.Client.Wpf.ViewModels;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Client.Tests;

/// <summary>
/// View-model rules that touch no WPF type, on the local client. The payment dialog calls CommandManager on every
/// change (WPF, absent here): its rule is reached through the class it uses.
/// </summary>
public class ClientViewModelTests
{
    [Fact]
    public async Task Document_card_numbers_its_lines_totals_them_and_prints_them()
    {
        // A local client whose products are imported from a file, including the two products added
        // to the card below.
        var client = await ClientFileTests.OpenLocalAsync();
        await ClientFileTests.ImportProductsAsync(client);
        var print = new CapturedPrint();
        var card = new DocumentCardViewModel(client.Get<IDocumentService>(), new Notes(), print, client.Get<IThirdService>(),
            DocumentType.CustomerInvoice, _ => { }, client.Get<IPaymentDialogCoordinator>(), client.Get<IBrowseService>(),
            client.Get<ClientAccess>(), client.Get<IWorkspaceService>());
        // Waits until the card has loaded its VAT rates in the background before adding lines.
        await Until(() => card.VatRates.Count > 0);

        foreach (var product in (await card.ProductSearch("", default)).OrderByDescending(p => p.Product.Designation))
            card.AddProductCommand.Execute(product);
        // Three pens give 15 and the notebook 12.5, so the lines total 27.5. A 10 % discount takes
        // 2.75, leaving 24.75, and 4.95 of VAT brings the net to 29.70.
        card.Lines[0].Quantity = 3;
        card.Discount = 10;

        Assert.Equal([(1, "Stylo bleu", 15m), (2, "Cahier 96 pages", 12.5m)], card.Lines.Select(l => (l.LineNumber, l.Designation, l.WithoutTaxAmount)));
        Assert.Equal((27.5m, 2.75m, 24.75m, 4.95m, 29.70m), (card.Totals.LinesAmount, card.Totals.DiscountAmount,
            card.Totals.WithoutTaxAmount, card.Totals.VatAmount, card.Totals.NetToPay));
        card.PrintCommand.Execute(null);
        // The print completes in the background, and the test waits at most 30 seconds for the
        // captured HTML.
        var html = await print.Rendered.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Contains("Stylo bleu", html);
        Assert.Contains("Atlas Négoce", html);
        // No "{{" left in the HTML means every placeholder in the template was filled.
        Assert.DoesNotContain("{{", html);
    }

    [Fact]
    public async Task Counter_sale_gives_change_and_asks_the_walk_in_customer_to_pay_in_full()
    {
        var client = await ClientFileTests.OpenLocalAsync();
        await ClientFileTests.ImportProductsAsync(client);
        // The counter sale needs an active payment method, which it selects once its lookups load;
        // Until below waits for that.
        await client.Get<IParametersService>().SavePaymentMethodAsync(new SavePaymentMethodCommand(null, "Espèces", true));
        var (notes, print) = (new Notes(), new CapturedPrint());
        var counter = new CounterSaleViewModel(client.Get<ICounterService>(), client.Get<IDocumentService>(), client.Get<IBrowseService>(),
            notes, client.Get<ClientAccess>(), print, (_, _, _) => { }) { PrintAfterSale = true };
        await Until(() => counter.PaymentMethodId is not null);
        var pen = (await counter.ProductSearch("Stylo", default)).Single();

        // Adding the same product twice raises the quantity of one line to 2 rather than adding a
        // second line.
        counter.AddProductCommand.Execute(pen);
        counter.AddProductCommand.Execute(pen);
        // 10 received against a total of 12 leaves 2 remaining, so checkout is refused with a
        // notification and the lines stay.
        counter.AmountReceived = 10m;
        counter.CheckoutCommand.Execute(null);

        Assert.Equal((1, 2m, 12m, 2m), (counter.Lines.Count, counter.Lines[0].Quantity, counter.Total, counter.Remaining));
        Assert.Contains("Le client comptoir doit tout régler", notes.Last);
        // Raising the amount to 20 gives 20 − 12 = 8 of change. The second checkout records the
        // sale, prints the ticket because PrintAfterSale is set, and empties the sale.
        counter.AmountReceived = 20m;
        Assert.Equal(8m, counter.Change);
        counter.CheckoutCommand.Execute(null);
        await print.Rendered.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal((12m, 8m), (counter.LastSale!.Paid, counter.LastSale.Change));
        // The ticket data handed to the preview holds the change under "Rendu".
        Assert.Equal(8m, ((Dictionary<string, object?>)print.Data!["Ticket"]!)["Rendu"]);
        Assert.True(counter.IsEmpty);
    }

    // The payment dialog spreads what is paid over the selected invoices with PaymentDistribution.
    [Fact]
    public async Task Granting_all_rights_gives_each_module_every_right()
    {
        // GrantAllRightsCommand on an allowed company row turns on every right of every module,
        // which the summary then names in one phrase.
        var client = await ClientFileTests.OpenLocalAsync();
        var accounts = new AccountManagementViewModel(client.Get<IAccountService>(), client.Get<IWorkspaceService>(), new Notes());
        var row = new CompanyPermissionRow(Guid.NewGuid(), "Atlas Négoce") { Allowed = true };
        accounts.GrantAllRightsCommand.Execute(row);
        Assert.Equal("Tous les droits", row.RightsSummary);
    }

    [Fact]
    public void Payment_allocation_keeps_an_overpayment_only_as_an_advance()
    {
        // 200 paid over invoices of 100 and 50 is 50 too much. It is refused unless an advance is
        // allowed, and then 150 is allocated and 50 kept as the advance.
        Assert.Throws<DomainException>(() => PaymentDistribution.Compute([100m, 50m], 200m, allowAdvance: false));

        var distribution = PaymentDistribution.Compute([100m, 50m], 200m, allowAdvance: true);

        Assert.Equal((150m, 50m), (distribution.AllocatedAmount, distribution.AdvanceAmount));
    }

    /// <summary>Waits for what a view model loads on its own when it is built.</summary>
    private static async Task Until(Func<bool> loaded)
    {
        // Polls up to 250 times, 20 ms apart, about 5 seconds, then asserts, so a load that never
        // finishes fails the test.
        for (var i = 0; i < 250 && !loaded(); i++) await Task.Delay(20);
        Assert.True(loaded());
    }

    /// <summary>Notifications kept in memory (the client's own ones need the WPF dispatcher).</summary>
    private sealed class Notes : INotificationService
    {
        /// <summary>
        /// Keeps only the latest message, whatever its kind; earlier ones are overwritten.
        /// </summary>
        public string Last { get; private set; } = string.Empty;
        public ReadOnlyObservableCollection<Notification> Notifications { get; } = new([]);
        public void Show(NotificationType type, string message, string? title = null, TimeSpan? duration = null) => Last = message;
        public void Success(string message, string? title = null, TimeSpan? duration = null) => Last = message;
        public void Information(string message, string? title = null, TimeSpan? duration = null) => Last = message;
        public void Warning(string message, string? title = null, TimeSpan? duration = null) => Last = message;
        public void Error(string message, string? title = null, TimeSpan? duration = null) => Last = message;
        public void Dismiss(Notification notification) { }
        public void Pause(Notification notification) { }
        public void Resume(Notification notification) { }
    }

    /// <summary>Renders the previewed template as the print coordinator does, instead of showing the preview window.</summary>
    private sealed class CapturedPrint : IPrintCoordinator
    {
        /// <summary>
        /// Completed by the first preview. TaskCompletionSource.SetResult throws on a second call,
        /// so each instance serves one print.
        /// </summary>
        public TaskCompletionSource<string> Rendered { get; } = new();
        public IDictionary<string, object?>? Data { get; private set; }
        public IBusyService Busy { get; } = new BusyService();
        public string Currency => "DH";
        /// <summary>
        /// A fresh temporary folder per instance, into which PreviewAsync writes the default
        /// templates before rendering.
        /// </summary>
        public string TemplatesFolder { get; } = Directory.CreateTempSubdirectory().FullName;

        public Task PreviewAsync(string title, IDictionary<string, object?> data, params string[] templateNames)
        {
            Data = data;
            PrintTemplates.EnsureDefaults(TemplatesFolder);
            var reports = new ReportService(new ReportOptions { TemplatesFolder = TemplatesFolder });
            // The first template found among templateNames is rendered with the data and title,
            // and its HTML completes Rendered.
            Rendered.SetResult(reports.Render(reports.FindTemplate(templateNames)!, data, title).Html);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The mail overload is not used by these tests and throws.
        /// </summary>
        public Task PreviewAsync(string title, IDictionary<string, object?> data, MailDraft mail, bool openMailClient,
            IReadOnlyList<string> additionalDocuments) => throw new NotSupportedException();
    }
}
