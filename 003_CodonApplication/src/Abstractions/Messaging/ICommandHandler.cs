namespace Codon.Application.Abstractions.Messaging;

/// <summary>
/// Executes one concrete <typeparamref name="TCommand"/> — see <see cref="ICommand{TResult}"/>'s
/// remarks for how the two map onto each other via <see cref="IDispatcher"/>.
/// </summary>
/// <typeparam name="TCommand">The command type this handler executes.</typeparam>
/// <typeparam name="TResult">The value <see cref="ICommand{TResult}"/>'s matching command declares.</typeparam>
public interface ICommandHandler<in TCommand, TResult>
    where TCommand : ICommand<TResult>
{
    /// <summary>Executes <paramref name="command"/> and returns its <typeparamref name="TResult"/>.</summary>
    Task<TResult> HandleAsync(TCommand command, CancellationToken cancellationToken);
}
