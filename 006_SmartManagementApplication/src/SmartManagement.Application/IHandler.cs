namespace SmartManagement.Application;

/// <summary>Traitement d'une commande ou d'une requête applicative.</summary>
public interface IHandler<in TInput, TResult> where TInput : class
{
    Task<TResult> HandleAsync(TInput input, CancellationToken cancellationToken = default);
}
