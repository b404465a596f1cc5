/*
 * A read-only list item over a document summary DTO. It exposes the DTO's fields for display,
 * labels from DocumentTexts, a sign-adjusted total and a text search.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.ViewModels;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.Models;

public sealed class DocumentListItem
{
    public DocumentListItem(CommercialDocumentSummaryDto document)
    {
        Document = document;
    }

    public CommercialDocumentSummaryDto Document { get; }
    public Guid Id => Document.Id;
    public DocumentType Type => Document.Type;
    public string TypeLabel => DocumentTexts.TypeLabel(Type);
    public string Number => Document.Number;
    /// <summary>
    /// Converts the summary's DateOnly to a DateTime at midnight (TimeOnly.MinValue).
    /// </summary>
    public DateTime Date => Document.Date.ToDateTime(TimeOnly.MinValue);
    public string ThirdName => Document.ThirdName;
    public string? Reference => Document.Reference;
    public string? ParentNumber => Document.ParentNumber;
    public Guid ExerciceId => Document.ExerciceId;
    public string ExerciceLabel => Document.ExerciceLabel;
    public decimal WithoutTaxAmount => Document.WithoutTaxAmount;
    public decimal VatAmount => Document.VatAmount;
    public decimal TotalAmount => Document.TotalAmount;
    public decimal NetToPay => Document.NetToPay;
    public DocumentStatus Status => Document.Status;
    public string StatusLabel => DocumentTexts.StatusLabel(Status, Type);
    /// <summary>
    /// Credit notes count negatively, so one totalling 120 yields -120 and nets against other
    /// documents when summed.
    /// </summary>
    public decimal SignedTotalAmount => DocumentTypeRules.IsCreditNote(Type) ? -TotalAmount : TotalAmount;

    /// <summary>
    /// Case-insensitive substring search in the current culture over number, third name, reference,
    /// parent number and type label. A null field never matches, and a match on any one field is
    /// enough.
    /// </summary>
    public bool Matches(string search)
    {
        bool Contains(string? value) => value?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false;
        return Contains(Number) || Contains(ThirdName) || Contains(Reference) || Contains(ParentNumber) || Contains(TypeLabel);
    }
}
