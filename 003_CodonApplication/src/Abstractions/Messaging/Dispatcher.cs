using Microsoft.Extensions.DependencyInjection;

namespace Codon.Application.Abstractions.Messaging;

/// <summary>
/// Mediator-style <see cref="IDispatcher"/> implementation.
/// </summary>
public sealed class Dispatcher : IDispatcher
{
    private readonly IServiceProvider _provider;

    public Dispatcher(IServiceProvider provider) => _provider = provider;

    /// <summary>
    /// Resolves <c>ICommandHandler&lt;,&gt;</c> via reflection at runtime instead of asking the
    /// caller for the exact closed type, so the caller never names a handler type explicitly.
    /// </summary>
    public Task<TResult> SendAsync<TResult>(ICommand<TResult> command, CancellationToken cancellationToken = default)
        => InvokeAsync<TResult>(typeof(ICommandHandler<,>), command, cancellationToken);

    /// <summary>See <see cref="SendAsync{TResult}"/> — identical reflection-based handler discovery.</summary>
    public Task<TResult> QueryAsync<TResult>(IQuery<TResult> query, CancellationToken cancellationToken = default)
        => InvokeAsync<TResult>(typeof(IQueryHandler<,>), query, cancellationToken);

    private Task<TResult> InvokeAsync<TResult>(
        Type openHandler,
        object message,
        CancellationToken cancellationToken)
    {
        // The handler type is closed over the message's runtime type, not its static interface
        // type. For example, a message of runtime type X with TResult Unit resolves
        // ICommandHandler<X, Unit>.
        Type handlerType = openHandler.MakeGenericType(message.GetType(), typeof(TResult));
        // Throws when no handler is registered for that exact closed type.
        object handler = _provider.GetRequiredService(handlerType);
        System.Reflection.MethodInfo method = handlerType.GetMethod("HandleAsync")
            ?? throw new InvalidOperationException($"Handler '{handlerType}' has no HandleAsync method.");
        // Exceptions a handler throws synchronously arrive wrapped in TargetInvocationException.
        // Faults inside the returned task are not wrapped.
        return (Task<TResult>)method.Invoke(handler, [message, cancellationToken])!;
    }
}
