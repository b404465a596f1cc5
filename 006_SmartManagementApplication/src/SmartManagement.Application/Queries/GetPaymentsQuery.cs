namespace SmartManagement.Application.Queries;

/// <summary>Lista los cobros, opcionalmente filtrando por tercero (cliente).</summary>
public sealed record GetPaymentsQuery(Guid? ThirdId = null);
