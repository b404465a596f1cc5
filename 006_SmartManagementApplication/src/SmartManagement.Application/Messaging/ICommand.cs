namespace SmartManagement.Application.Messaging;

/// <summary>Marque une commande applicative (écriture) et le résultat qu'elle rend.</summary>
public interface ICommand<TResult>;
