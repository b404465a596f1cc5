/*
 * Wraps a company DTO for a choice list and exposes its code, name and IceNumber, with null shown
 * as empty. The status label is set only for the current company.
 */
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Models;

public sealed class CompanyChoiceItem
{
    public CompanyChoiceItem(CompanyDto company, bool isCurrent)
    {
        Company = company;
        IsCurrent = isCurrent;
    }

    public CompanyDto Company { get; }
    public string Code => Company.Code;
    public string Name => Company.Name;
    public string IceNumber => Company.IceNumber ?? string.Empty;
    public bool IsCurrent { get; }
    public string StatusLabel => IsCurrent ? "Ouvert" : string.Empty;
}
