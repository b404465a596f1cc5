namespace SmartManagement.Application.Dto;

/// <summary>Compteurs d'usage d'un tiers (documents, versements, rattachements...).</summary>
public sealed record ThirdUsageDto(
    int Documents,
    int Payments,
    int SubThirds,
    int CustomizedProducts)
{
    public bool IsUsed => Documents > 0 || Payments > 0 || SubThirds > 0 || CustomizedProducts > 0;
}
