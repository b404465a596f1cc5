using SmartManagement.Application.Dto;
using SmartManagement.Application.Mapping;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Sends a commercial document to another status. <see cref="DocumentAction.Validate"/>
/// is the posting: its lines then count as sold. Back to draft undoes it.
/// </summary>
public sealed record ChangeCommercialDocumentStatusCommand(Guid Id, DocumentAction Action);

public sealed class ChangeCommercialDocumentStatusCommandHandler
    : IHandler<ChangeCommercialDocumentStatusCommand, CommercialDocumentDto>
{
    private readonly IDocumentRepository _repository;
    private readonly ICompanyScopeProvider _companyScope;
    private readonly IStockPostingRepository _stock;
    private readonly ICompanyRepository _companies;
    private readonly IPaymentRepository? _payments;

    public ChangeCommercialDocumentStatusCommandHandler(
        IDocumentRepository repository, ICompanyScopeProvider companyScope, IStockPostingRepository stock,
        ICompanyRepository companies, IPaymentRepository? payments = null)
    {
        _repository = repository;
        _companyScope = companyScope;
        _stock = stock;
        _companies = companies;
        _payments = payments;
    }

    public async Task<CommercialDocumentDto> HandleAsync(ChangeCommercialDocumentStatusCommand command, CancellationToken cancellationToken = default)
    {
        var document = await _repository.GetByIdAsync(command.Id, cancellationToken);
        if (document is null || document.CompanyId != _companyScope.CurrentCompanyId)
        {
            throw new DomainException("The document does not exist.");
        }

        switch (command.Action)
        {
            case DocumentAction.Validate:
                // Same guard as on save: validating an invoice that does not
                // carry the seller's registration would post a legally empty
                // sale to stock.
                InvoiceMentions.EnsureSellerIdentifiers(
                    await _companies.GetByIdAsync(_companyScope.CurrentCompanyId, cancellationToken), document);
                document.Validate();
                break;
            case DocumentAction.BackToDraft: document.BackToDraft(); break;
            case DocumentAction.Accept: document.Accept(); break;
            case DocumentAction.Reject: document.Reject(); break;
            case DocumentAction.MarkPaid: document.MarkPaid(); break;
            case DocumentAction.Cancel: document.Cancel(); break;
            default: throw new DomainException($"Unknown action '{command.Action}'.");
        }

        await _stock.SaveDocumentAsync(document, command.Action, cancellationToken);

        // A credit note is money handed back, so it is booked as once: it
        // counts against what it returns (and back off when it is cancelled).
        if (_payments is not null && DocumentTypeRules.IsCreditNote(document.Type) && document.ParentId is { } parent)
        {
            await DocumentPaymentStatus.RefreshAsync(_repository, _payments, [parent], cancellationToken);
        }

        // Reload rather than build the Dto from the aggregate directly: the
        // direct build drops the identifiers the repository loads, so the
        // form opened on the result would show "(supprimé)" labels and could
        // not save.
        var saved = await _repository.GetByIdAsync(document.Id, cancellationToken) ?? document;
        return await CommercialDocumentMapping.ToDtoAsync(_repository, saved, cancellationToken);
    }
}
