namespace SmartManagement.Domain.ValueObjects;

/// <summary>
/// A product's technical specification — every measurement is optional and only filled in
/// when relevant.
/// </summary>
public sealed record ProductSpecifications(
    decimal? NetWeight = null,
    decimal? GrossWeight = null,
    decimal? Length = null,
    decimal? Width = null,
    decimal? Height = null,
    decimal? Volume = null,
    decimal? Power = null,
    decimal? Debit = null,
    decimal? Temperature = null,
    decimal? Speed = null)
{
    public static readonly ProductSpecifications None = new();

    public bool IsEmpty => this == None;
}
