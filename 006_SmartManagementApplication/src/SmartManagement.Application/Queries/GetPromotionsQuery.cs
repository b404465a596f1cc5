namespace SmartManagement.Application.Queries;

/// <summary>
/// Récupère les promotions de la société.
/// </summary>
public sealed record GetPromotionsQuery;
