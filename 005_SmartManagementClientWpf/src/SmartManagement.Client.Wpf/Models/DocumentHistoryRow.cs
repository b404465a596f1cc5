/*
 * Wraps a document history entry. Label joins the type label and number, and ToolTip adds the
 * dd/MM/yyyy date, the status label, and a hint that differs for the displayed document.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf.Models;

public sealed record DocumentHistoryRow(DocumentHistoryItemDto Item)
{
    public Guid Id => Item.Id;
    public bool IsCurrent => Item.IsCurrent;

    public string Label => DocumentTexts.TypeLabel(Item.Type) + " " + Item.Number;

    public string ToolTip => $"{Label} du {Item.Date:dd/MM/yyyy} – {DocumentTexts.StatusLabel(Item.Status, Item.Type)}"
        + (IsCurrent ? " (pièce affichée)" : " : cliquer pour l'ouvrir");
}
