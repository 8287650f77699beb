namespace Codon.Application.Abstractions.Messaging;

/// <summary>
/// A minimal command/query API — callers hand over an intent (<see cref="ICommand{TResult}"/> or
/// <see cref="IQuery{TResult}"/>) and await the result of the handler resolved by the concrete
/// message's own type at runtime, rather than each call site naming its handler directly.
/// </summary>
/// <remarks>
/// See
/// <see href="https://en.wikipedia.org/wiki/Command_pattern">
/// command pattern</see> for the overall model.
/// The generic parameter on <see cref="SendAsync{TResult}"/> and <see cref="QueryAsync{TResult}"/>
/// is inferred from the concrete command/query type.
/// </remarks>
public interface IDispatcher
{
    /// <summary>
    /// Executes a state-changing <paramref name="command"/> and returns the
    /// <typeparamref name="TResult"/> its <see cref="ICommand{TResult}"/> declares.
    /// </summary>
    Task<TResult> SendAsync<TResult>(
        ICommand<TResult> command,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Executes a read-only <paramref name="query"/> and returns the
    /// <typeparamref name="TResult"/> its <see cref="IQuery{TResult}"/> declares.
    /// </summary>
    Task<TResult> QueryAsync<TResult>(
        IQuery<TResult> query,
        CancellationToken cancellationToken = default);
}
