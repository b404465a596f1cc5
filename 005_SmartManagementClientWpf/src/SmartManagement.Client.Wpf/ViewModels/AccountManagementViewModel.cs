/*
 * Backs an account editing screen. It lists accounts and companies from injected services, copies
 * the selected account into editable fields and per-company permission rows, and sends those
 * values back as a save request. InitializeAsync must run first, because it fills Companies, which
 * Load and SaveAsync iterate. Each async operation is wrapped in SetBusy, which disables the
 * commands while a call is pending, and failures go to the notification service instead of being
 * thrown.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Security;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;
using Mitenia.Sdk.Wpf.Utils;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace SmartManagement.Client.Wpf.ViewModels;

public sealed class AccountManagementViewModel : INotifyPropertyChanged
{
    private readonly IAccountService _accounts;
    private readonly IWorkspaceService _workspace;
    private readonly INotificationService _notifications;
    private AccountDto? _selected;
    private bool _busy;
    /// <summary>
    /// Holds the Id of the account loaded into the fields, or null for a new account; SaveAsync
    /// sends it and ResetAsync requires it.
    /// </summary>
    private Guid? _id;

    public ObservableCollection<AccountDto> Accounts { get; } = [];
    public ObservableCollection<CompanyPermissionRow> Companies { get; } = [];
    public RelayCommand NewCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand ResetPasswordCommand { get; }
    public RelayCommand GrantAllRightsCommand { get; }
    public RelayCommand GrantReadOnlyCommand { get; }
    public RelayCommand ClearRightsCommand { get; }
    public event PropertyChangedEventHandler? PropertyChanged;

    public AccountDto? SelectedAccount
    {
        get => _selected;
        // Setting the selection reloads every field and company row from the chosen account, which
        // discards unsaved edits.
        set { _selected = value; Load(value); }
    }
    /// <summary>
    /// These properties raise no notification themselves; bindings refresh only when Load raises
    /// PropertyChanged with an empty name.
    /// </summary>
    public string UserName { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public bool IsAdmin { get; set; }
    public bool IsSalesperson { get; set; }
    public bool IsActive { get; set; } = true;
    public bool CanEdit => !_busy;

    public AccountManagementViewModel(
        IAccountService accounts,
        IWorkspaceService workspace,
        INotificationService notifications)
    {
        _accounts = accounts;
        _workspace = workspace;
        _notifications = notifications;
        // Clears the backing field directly and then loads defaults, so _id becomes null and the
        // next save sends no Id.
        NewCommand = new(_ => { _selected = null; Load(null); }, _ => !_busy);
        SaveCommand = new(async _ => await SaveAsync(), _ => !_busy);
        ResetPasswordCommand = new(async _ => await ResetAsync(), _ => !_busy && _id.HasValue);
        // The can-execute predicate accepts only an allowed CompanyPermissionRow, and Execute
        // casts its parameter to that type.
        GrantAllRightsCommand = new(row => ((CompanyPermissionRow)row).ApplyRights(AccessRight.Read | AccessRight.Modify | AccessRight.Validate | AccessRight.Delete), row => !_busy && row is CompanyPermissionRow c && c.Allowed);
        GrantReadOnlyCommand = new(row => ((CompanyPermissionRow)row).ApplyRights(AccessRight.Read), row => !_busy && row is CompanyPermissionRow c && c.Allowed);
        ClearRightsCommand = new(row => ((CompanyPermissionRow)row).ApplyRights(AccessRight.None), row => !_busy && row is CompanyPermissionRow c && c.Allowed);
    }

    public async Task InitializeAsync()
    {
        SetBusy(true);
        try
        {
            // Rows are built before the account list is loaded, so that Load can match each
            // account's company entries to them.
            foreach (CompanyDto company in await _workspace.GetCompaniesAsync())
                Companies.Add(new CompanyPermissionRow(company.Id, company.Name));
            await RefreshAsync();
            Load(null);
        }
        catch (Exception ex) { _notifications.Error(ex.GetBaseException().Message, "Utilisateurs"); }
        finally { SetBusy(false); }
    }

    private void Load(AccountDto? account)
    {
        _id = account?.Id;
        UserName = account?.UserName ?? string.Empty;
        FullName = account?.FullName ?? string.Empty;
        Email = account?.Email ?? string.Empty;
        Phone = account?.Phone ?? string.Empty;
        IsAdmin = account?.IsAdmin ?? false;
        IsSalesperson = account?.IsSalesperson ?? false;
        IsActive = account?.IsActive ?? true;
        // Each row gets the account's entry with the same CompanyId, or null. For example, an
        // account with one of three companies fills one row and passes null to the other two.
        foreach (var company in Companies) company.Load(account?.Companies.FirstOrDefault(c => c.CompanyId == company.Id));
        PropertyChanged?.Invoke(this, new(string.Empty));
    }

    private async Task SaveAsync()
    {
        SetBusy(true);
        try
        {
            // Only Allowed rows are sent, each with all its module rights; other companies are
            // left out of the request.
            var request = new SaveAccountRequest(_id, UserName, IsAdmin, IsSalesperson, IsActive,
                Companies.Where(c => c.Allowed).Select(c => new CompanyAccess(c.Id,
                    c.Modules.Select(m => new ModuleAccess(m.Module, m.Rights)).ToArray())).ToArray(),
                FullName, Email, Phone);
            var saved = await _accounts.SaveAsync(request);
            // Reloading and then reselecting by Id refreshes the fields from the list, including a
            // newly assigned Id; First throws into the catch if that Id is absent.
            await RefreshAsync();
            SelectedAccount = Accounts.First(a => a.Id == saved.Id);
            _notifications.Success("Utilisateur enregistré. Un nouveau compte a pour mot de passe initial 123456.", "Utilisateurs");
        }
        catch (Exception ex) { _notifications.Error(ex.GetBaseException().Message, "Utilisateurs"); }
        finally { SetBusy(false); }
    }

    private async Task ResetAsync()
    {
        // Confirmation comes before SetBusy, so any answer other than Yes leaves the state
        // untouched.
        if (MessageBox.Show("Réinitialiser le mot de passe de cet utilisateur à 123456 ? Ses sessions seront fermées.", "Utilisateurs", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        SetBusy(true);
        try { await _accounts.ResetPasswordAsync(_id!.Value); _notifications.Success("Mot de passe réinitialisé à 123456.", "Utilisateurs"); }
        catch (Exception ex) { _notifications.Error(ex.GetBaseException().Message, "Utilisateurs"); }
        finally { SetBusy(false); }
    }

    private async Task RefreshAsync()
    {
        var accounts = await _accounts.ListAsync();
        // Refills the same collection instance so that existing bindings keep observing it.
        Accounts.Clear();
        foreach (var account in accounts) Accounts.Add(account);
    }

    private void SetBusy(bool value)
    {
        _busy = value;
        PropertyChanged?.Invoke(this, new(nameof(CanEdit)));
        // Asks WPF to re-query command availability so that buttons follow the new busy state.
        CommandManager.InvalidateRequerySuggested();
    }
}
