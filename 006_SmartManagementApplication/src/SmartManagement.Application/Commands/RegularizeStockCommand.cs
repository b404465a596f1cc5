namespace SmartManagement.Application.Commands;

using SmartManagement.Application.Dto;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Application.Ports;

/// <summary>
/// Régularise le stock d'un entrepôt à partir d'un inventaire physique.
/// </summary>
public sealed record RegularizeStockCommand(Guid WarehouseId, DateTime Date, string? Reference,
    IReadOnlyList<StockCountLine> Lines);

public sealed class RegularizeStockCommandHandler : IHandler<RegularizeStockCommand, StockRegularizationDto>
{
    private readonly IStockPostingRepository _repository;

    public RegularizeStockCommandHandler(IStockPostingRepository repository)
    {
        _repository = repository;
    }

    public Task<StockRegularizationDto> HandleAsync(RegularizeStockCommand command,
        CancellationToken cancellationToken = default)
    {
        if (command.WarehouseId == Guid.Empty)
            throw new DomainException("Choisissez l'entrepôt de l'inventaire.");
        if (command.Lines is not { Count: > 0 })
            throw new DomainException("Aucune quantité relevée à régulariser.");
        if (command.Reference?.Trim().Length > 100)
            throw new DomainException("La référence ne doit pas dépasser 100 caractères.");

        ValidateLines(command.Lines);

        return _repository.RegularizeAsync(command, cancellationToken);
    }

    /// <summary>
    /// Refuse la pose en entier dès qu'une ligne est douteuse : une quantité négative ou avec des
    /// décimales au-delà de la quatrième, un article relevé deux fois. Une régularisation corrige
    /// d'après un relevé, pas d'après une addition — deux lignes pour le même article ne sont pas
    /// un cumul, c'est une divergence qu'il faut résoudre, pas additionner en silence.
    /// </summary>
    private static void ValidateLines(IReadOnlyList<StockCountLine> lines)
    {
        var problems = new List<string>();

        foreach (var line in lines)
        {
            var code = line.ProductCode?.Trim();
            if (string.IsNullOrEmpty(code))
            {
                problems.Add("Une ligne n'a pas de référence d'article.");
                continue;
            }
            if (line.CountedQuantity < 0 || decimal.Round(line.CountedQuantity, 4) != line.CountedQuantity)
                problems.Add(code + " : la quantité relevée doit être positive ou nulle (quatre décimales maximum).");
            else if (line.Observation?.Trim().Length > 500)
                problems.Add(code + " : l'observation ne doit pas dépasser 500 caractères.");
        }

        problems.AddRange(lines.Where(l => !string.IsNullOrWhiteSpace(l.ProductCode))
            .GroupBy(l => l.ProductCode.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key + " : l'article est relevé plusieurs fois."));

        if (problems.Count > 0)
            throw new DomainException(string.Join(Environment.NewLine, problems.Distinct()));
    }
}
