namespace Codon.Application.Abstractions.Messaging;

/// <summary>
/// Read-only request for <typeparamref name="TResult"/> — dispatched through
/// <see cref="IDispatcher.QueryAsync{TResult}"/>.
/// </summary>
/// <typeparam name="TResult">The value the corresponding handler returns for this query.</typeparam>
public interface IQuery<TResult>;
