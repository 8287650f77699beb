namespace Codon.Application.Abstractions.Messaging;

/// <summary>
/// Intent to change state, returning <typeparamref name="TResult"/> — dispatched through
/// <see cref="IDispatcher.SendAsync{TResult}"/>.
/// </summary>
/// <remarks>
/// A command is identified purely by its type, one concrete type per distinct operation,
/// resolved by <see cref="Dispatcher.SendAsync{TResult}"/> to its matching
/// <see cref="ICommandHandler{TCommand, TResult}"/> via DI.
/// </remarks>
/// <typeparam name="TResult">The value the corresponding handler returns for this command.</typeparam>
public interface ICommand<TResult>;
