namespace SmartManagement.Application.Queries;

/// <summary>Valorisation consolidée d'un article dans chaque dépôt mouvementé.</summary>
/// <param name="ProductId">Article concerné.</param>
public sealed record GetInventoryBalancesQuery(Guid ProductId);
