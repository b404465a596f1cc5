/*
 * Implements the company service over HTTP. Each method makes one call under api/companies through
 * the typed GetAsync, PostAsync and PutAsync helpers from the Extensions namespace, and returns
 * the DTO those helpers produce.
 */
using System.Net.Http;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Extensions;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Remote;

/// <summary>
/// <see cref="ICompanyService"/> consommé depuis une instance distante.
/// </summary>
internal class RemoteCompanyService(HttpClient httpClient) : ICompanyService
{
    public Task<CompanyDto> CreateAsync(CreateCompanyCommand command, CancellationToken cancellationToken)
        => httpClient.PostAsync<CreateCompanyCommand, CompanyDto>("api/companies", command, cancellationToken);

    /// <summary>
    /// The id is taken from the command to build the URL path, and the whole command is also sent
    /// as the request body.
    /// </summary>
    public Task<CompanyDto> UpdateAsync(UpdateCompanyCommand command, CancellationToken cancellationToken)
        => httpClient.PutAsync<UpdateCompanyCommand, CompanyDto>($"api/companies/{command.Id}", command, cancellationToken);

    /// <summary>
    /// The call is awaited so the List result can be returned as IReadOnlyList, because a
    /// Task&lt;List&lt;T&gt;&gt; is not a Task&lt;IReadOnlyList&lt;T&gt;&gt;.
    /// </summary>
    public async Task<IReadOnlyList<CompanyDto>> GetCompaniesAsync(CancellationToken cancellationToken = default)
        => await httpClient.GetAsync<List<CompanyDto>>("api/companies", cancellationToken);
}
