namespace Codon.Application.Abstractions.Messaging;

/// <summary>
/// Executes one concrete <typeparamref name="TQuery"/> — see <see cref="IQuery{TResult}"/>'s
/// remarks for how the two map onto each other via <see cref="IDispatcher"/>.
/// </summary>
/// <typeparam name="TQuery">The query type this handler executes.</typeparam>
/// <typeparam name="TResult">The value <see cref="IQuery{TResult}"/>'s matching query declares.</typeparam>
public interface IQueryHandler<in TQuery, TResult>
    where TQuery : IQuery<TResult>
{
    /// <summary>Executes <paramref name="query"/> and returns its <typeparamref name="TResult"/>.</summary>
    Task<TResult> HandleAsync(TQuery query, CancellationToken cancellationToken);
}
