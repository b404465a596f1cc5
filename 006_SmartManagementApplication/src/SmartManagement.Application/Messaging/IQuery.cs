namespace SmartManagement.Application.Messaging;

/// <summary>Marque une requête applicative (lecture seule) et le résultat qu'elle rend.</summary>
public interface IQuery<TResult>;
