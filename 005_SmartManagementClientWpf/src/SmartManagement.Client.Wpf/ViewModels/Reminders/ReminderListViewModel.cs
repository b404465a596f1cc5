/*
 * A view model that lists clients with overdue invoices as of a chosen date, lets the user pick a
 * reminder level, and then previews, prints or e-mails the letter while recording what was sent.
 * LoadAsync fills Candidates from the reminder service. It runs from the constructor, when AsOf
 * changes and after every recorded reminder, and a version counter lets only the newest call touch
 * the shared state. Selected drives the proposed Level and the detail properties. PreviewAsync
 * builds the print data and a mail draft whose OnSent callback records the e-mail, and RecordAsync
 * stores the reminder before reloading.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Domain.Entities;
using SmartManagement.Client.Wpf.Coordinators;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Mail;
using SmartManagement.Client.Wpf.Services.Notifications;
using SmartManagement.Client.Wpf.Services.Printing;
using SmartManagement.Application.Security;
using SmartManagement.Domain.Enums;
using Mitenia.Sdk.Wpf.Utils;

namespace SmartManagement.Client.Wpf.ViewModels.Reminders;

/// <summary>
/// The payment-reminders page: clients with overdue receivables, pick a level,
/// preview, print or email the letter. Displays and records only — the server
/// computes the candidates and the suggested levels.
/// </summary>
public sealed class ReminderListViewModel : INotifyPropertyChanged
{
    private readonly IReminderService _reminders;
    private readonly IBrowseService _browse;
    private readonly IPrintCoordinator _print;
    private readonly INotificationService _notifications;
    private readonly IWorkspaceService? _workspace;
    private readonly ClientAccess _access;
    /// <summary>
    /// Starts at today; a null date is passed to the service as no date at all.
    /// </summary>
    private DateTime? _asOf = DateTime.Today;
    private ReminderCandidateDto? _selected;
    private OptionItem<int> _level;
    private bool _isLoading;
    /// <summary>
    /// Stamp of the newest LoadAsync call. If load 1 is still awaiting when an AsOf change starts
    /// load 2, load 1 returns with version 1 ≠ 2 and leaves Candidates, IsLoading and notifications
    /// alone.
    /// </summary>
    private int _loadVersion;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ReminderListViewModel(IReminderService reminders, IBrowseService browse, IPrintCoordinator print,
        INotificationService notifications, ClientAccess access, IWorkspaceService? workspace = null)
    {
        _reminders = reminders;
        _browse = browse;
        _print = print;
        _notifications = notifications;
        _access = access;
        _workspace = workspace;

        // Values run from 1 to MaxLevel, so index 0 holds level 1; the Level setter's null
        // fallback and the lookup in Selected rely on this order.
        Levels = new List<OptionItem<int>>(Enumerable.Range(1, PaymentReminder.MaxLevel)
            .Select(l => new OptionItem<int>(l, ReminderTexts.LevelLabel(l))));
        _level = Levels[0];

        RefreshCommand = new RelayCommand(async _ => await LoadAsync(), _ => !IsLoading);
        PreviewCommand = new RelayCommand(async _ => await PreviewAsync(false), _ => Selected is not null);
        EmailCommand = new RelayCommand(async _ => await PreviewAsync(true), _ => Selected is not null && CanRecord);
        // Records a letter reminder straight away with the current level, without opening a
        // preview.
        MarkSentCommand = new RelayCommand(async _ => await RecordAsync(ReminderChannel.Letter), _ => Selected is not null && CanRecord);

        // The returned task is discarded, which is why LoadAsync catches and reports its own
        // exceptions.
        _ = LoadAsync();
    }

    public string Caption => "Ventes";
    public string Title => "Relances clients";
    public RelayCommand RefreshCommand { get; }
    public RelayCommand PreviewCommand { get; }
    public RelayCommand EmailCommand { get; }
    public RelayCommand MarkSentCommand { get; }

    /// <summary>L'envoi par e-mail et le marquage comme envoyé enregistrent une
    /// relance : rien ne s'écrit sans le droit d'écriture sur les règlements,
    /// l'aperçu seul de la lettre reste permis.</summary>
    private bool CanRecord => _access.Can(SecurityModule.Payments, AccessRight.Modify);

    public DateTime? AsOf
    {
        get => _asOf;
        set
        {
            // Set returns false for an equal date, so picking the same day again does not reload.
            if (!Set(ref _asOf, value))
            {
                return;
            }
            _ = LoadAsync();
        }
    }

    public ObservableCollection<ReminderCandidateDto> Candidates { get; } = [];

    public ReminderCandidateDto? Selected
    {
        get => _selected;
        set
        {
            if (!Set(ref _selected, value))
            {
                return;
            }
            // Each new selection resets the level to the server's suggestion, and to level 1 when
            // nothing is selected; the suggestion must lie between 1 and MaxLevel, or First
            // throws.
            Level = Levels.First(l => l.Value == (value?.SuggestedLevel ?? 1));
            // These three are computed from Selected and have no setter of their own, so their
            // change must be raised here.
            OnPropertyChanged(nameof(Invoices));
            OnPropertyChanged(nameof(SelectionTitle));
            OnPropertyChanged(nameof(LastReminderText));
        }
    }

    public IReadOnlyList<ReminderInvoiceDto> Invoices => Selected?.Invoices ?? [];

    public string SelectionTitle => Selected is null
        ? "Choisissez un client"
        : Selected.ThirdCode + " – " + Selected.ThirdName;

    public string? LastReminderText
    {
        get
        {
            if (Selected is not { } candidate)
            {
                return null;
            }
            if (candidate.LastReminderDate is not { } last)
            {
                return "Jamais relancé.";
            }
            // The recency flag comes from the candidate itself; nothing here compares dates.
            if (candidate.RemindedRecently)
            {
                return $"Déjà relancé le {last:dd/MM/yyyy} (niveau {candidate.LastReminderLevel}) : attendez avant de passer au niveau suivant.";
            }
            return $"Dernière relance le {last:dd/MM/yyyy} (niveau {candidate.LastReminderLevel}).";
        }
    }

    public IReadOnlyList<OptionItem<int>> Levels { get; }

    public OptionItem<int> Level
    {
        get => _level;
        // A null, for example from a combo being cleared, falls back to level 1.
        set => Set(ref _level, value ?? Levels[0]);
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            Set(ref _isLoading, value);
            // Summary reads IsLoading, so it is refreshed on every change of the flag.
            OnPropertyChanged(nameof(Summary));
        }
    }

    /// <summary>
    /// With two candidates owing 100 and 250.5, this shows "2 client(s) · 350.50 … échus", with
    /// separators from the current culture and the print currency code.
    /// </summary>
    public string Summary => IsLoading
        ? "Calcul…"
        : Candidates.Count == 0
            ? "Aucune facture client échue."
            : $"{Candidates.Count} client(s) · {Candidates.Sum(c => c.OverdueAmount):N2} {_print.Currency} échus";

    /// <summary>
    /// Raised only at the end of the newest LoadAsync, since it is not tied to the collection's own
    /// events.
    /// </summary>
    public bool HasNoCandidate => !IsLoading && Candidates.Count == 0;

    /// <summary>Computes the candidates as of the selected date.
    /// The previous result stays in place until the new one is ready, keeping
    /// the master-detail view still when the reference date changes.</summary>
    public async Task LoadAsync()
    {
        // Unchecked so the counter wraps instead of throwing after int.MaxValue loads; only
        // equality matters.
        var version = unchecked(_loadVersion + 1);
        _loadVersion = version;
        // Keeps the selected client's id so the same client can be selected again after the list
        // is refilled.
        var selectedId = Selected?.ThirdId;
        IsLoading = true;
        try
        {
            var candidates = await _reminders.GetCandidatesAsync(
                AsOf is { } day ? DateOnly.FromDateTime(day) : null);
            if (version != _loadVersion)
            {
                return;
            }
            Candidates.Clear();
            foreach (var candidate in candidates)
            {
                Candidates.Add(candidate);
            }
            // If client 42 was selected and is still overdue, it stays selected; otherwise the
            // first candidate is, or null for an empty list, which resets the level to 1.
            Selected = Candidates.FirstOrDefault(c => c.ThirdId == selectedId) ?? Candidates.FirstOrDefault();
        }
        catch (Exception ex)
        {
            if (version == _loadVersion)
            {
                _notifications.Error("Les relances n'ont pas pu être calculées : " + ex.GetBaseException().Message, Title);
            }
        }
        finally
        {
            // Only the newest call clears the flag, so an older call finishing early cannot hide a
            // load still in progress.
            if (version == _loadVersion)
            {
                IsLoading = false;
                OnPropertyChanged(nameof(HasNoCandidate));
            }
        }
    }

    /// <summary>Fetches the selected client's third (for the letter heading and
    /// the e-mail address) and builds the document data. Falls back on the
    /// candidate, which already carries the address, so a printable letter is
    /// produced even when the fetch fails.</summary>
    private async Task PreviewAsync(bool sendByEmail)
    {
        // Skips a second preparation while the print service is already busy.
        if (_print.Busy.IsBusy)
        {
            return;
        }
        // The busy scope is disposed on every exit, including the early return just below.
        using var busy = _print.Busy.Begin("Préparation de la lettre…");
        if (Selected is not { } candidate)
        {
            return;
        }
        // Read before the awaits so the letter and the OnSent record use the level that was
        // showing when the preview was asked for.
        var level = Level.Value;

        // Stays null if the fetch fails; PrintData.Third then gets the candidate's code and name
        // to work with.
        ThirdDto? third = null;
        try
        {
            third = await _browse.GetThirdAsync(candidate.ThirdId);
        }
        catch (Exception ex)
        {
            _notifications.Warning("La fiche du client n'a pas pu être chargée, seul son nom sera imprimé : " + ex.GetBaseException().Message, Title);
        }

        // Nested dictionaries keyed by the names the print layout reads; DateOnly values become
        // DateTime at midnight for it.
        var data = new Dictionary<string, object?>
        {
            ["Relance"] = new Dictionary<string, object?>
            {
                ["Niveau"] = level,
                ["Titre"] = ReminderTexts.Title(level),
                ["Date"] = DateTime.Today,
                ["Introduction"] = ReminderTexts.Introduction(level, candidate.LastReminderDate),
                ["Conclusion"] = ReminderTexts.Conclusion(level),
                ["Total"] = candidate.OverdueAmount,
                ["NombreFactures"] = candidate.Invoices.Count
            },
            ["Tiers"] = PrintData.Third(third, candidate.ThirdCode, candidate.ThirdName),
            ["Lignes"] = candidate.Invoices.Select(i => new Dictionary<string, object?>
            {
                ["Numero"] = i.Number,
                ["Date"] = i.Date.ToDateTime(TimeOnly.MinValue),
                ["Echeance"] = i.DueDate.ToDateTime(TimeOnly.MinValue),
                ["Retard"] = i.DaysOverdue,
                ["Montant"] = i.NetToPay,
                ["Reste"] = i.RemainingAmount
            }).ToList()
        };

        // Null without a workspace or company, in which case MailSubject adds no suffix and the
        // mail signature line stays empty.
        var company = _workspace?.CurrentCompany?.Name;
        var draft = new MailDraft(
            To: third?.Email ?? candidate.Email,
            Subject: ReminderTexts.MailSubject(level, company),
            Body: ReminderTexts.MailBody(level, candidate, _print.Currency, company),
            [])
        {
            // Only a genuine send records an action — the preview closing with
            // "Annuler" must not log a reminder that never left.
            OnSent = recipients => RecordAsync(ReminderChannel.Email, string.Join("; ", recipients), candidate, level)
        };

        // The same preview serves both commands; sendByEmail only decides whether the mail client
        // is opened at once.
        await _print.PreviewAsync(
            ReminderTexts.Title(level) + " – " + candidate.ThirdName,
            data,
            draft,
            openMailClient: sendByEmail,
            additionalDocuments: ["LettreRelance"]);
    }

    /// <summary>
    /// Used by MarkSentCommand; with no selection it does nothing.
    /// </summary>
    private Task RecordAsync(ReminderChannel channel, string? recipient = null) =>
        Selected is { } candidate
            ? RecordAsync(channel, recipient, candidate, Level.Value)
            : Task.CompletedTask;

    private async Task RecordAsync(ReminderChannel channel, string? recipient, ReminderCandidateDto candidate, int level)
    {
        try
        {
            // The record lists every invoice document of the candidate together with the overdue
            // total, as shown on the letter.
            await _reminders.RecordAsync(new RecordPaymentReminderCommand(
                candidate.ThirdId,
                level,
                channel,
                [.. candidate.Invoices.Select(i => i.DocumentId)],
                candidate.OverdueAmount,
                recipient));
            if (channel == ReminderChannel.Letter)
            {
                _notifications.Success($"Relance de niveau {level} enregistrée pour {candidate.ThirdName}.", Title);
            }
            // Reloads so the new last-reminder date and level appear; the ThirdId kept in
            // LoadAsync keeps the same client selected.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _notifications.Error("La relance n'a pas pu être enregistrée : " + ex.GetBaseException().Message, Title);
        }
    }

    /// <summary>
    /// Stores the value and raises PropertyChanged for the calling property only when the value
    /// differs, and returns whether it did.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
