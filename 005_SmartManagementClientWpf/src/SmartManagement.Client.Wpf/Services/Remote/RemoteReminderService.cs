/*
 * Reads payment reminder candidates and records sent reminders through api/reminders, using GET
 * for the list and POST for recording.
 */
using System.Net.Http;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Extensions;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Remote;

internal sealed class RemoteReminderService : IReminderService
{
    private readonly HttpClient _httpClient;

    public RemoteReminderService(HttpClient httpClient) => _httpClient = httpClient;

    public async Task<IReadOnlyList<ReminderCandidateDto>> GetCandidatesAsync(DateOnly? asOf = null,
        CancellationToken cancellationToken = default)
    {
        // The optional date is sent as a yyyy-MM-dd query value, and a null date omits the
        // parameter entirely.
        var url = asOf is null ? "api/reminders" : $"api/reminders?asOf={asOf:yyyy-MM-dd}";
        return await _httpClient.GetAsync<List<ReminderCandidateDto>>(url, cancellationToken);
    }

    /// <summary>
    /// The bool reply is parsed but discarded, because the Task&lt;bool&gt; is returned as a plain
    /// Task.
    /// </summary>
    public Task RecordAsync(RecordPaymentReminderCommand command,
        CancellationToken cancellationToken = default)
        => _httpClient.PostAsync<RecordPaymentReminderCommand, bool>("api/reminders", command,
            cancellationToken);
}
