namespace Codon.Application.Abstractions.Messaging;

/// <summary>
/// Void operation result — for <see cref="ICommand{TResult}"/> operations that succeed or fail
/// with nothing further to return.
/// </summary>
public readonly record struct Unit
{
    /// <summary>
    /// Equal to default. Having no fields, every Unit compares equal to every other.
    /// </summary>
    public static Unit Value => default;
}
