using Codon.Domain.Common;

namespace Codon.Domain.Delivery;

/// <summary>
/// A kind the user has switched off across the whole project (spec section 13). Like an
/// <see cref="NotificationAcknowledgement"/>, owned per user: muting <c>failed</c> silences scary
/// young errors for the person who muted it, without hiding them from the rest of the project.
/// </summary>
public sealed class NotificationMutedKind
{
    private NotificationMutedKind() { }

    public string UserId { get; private init; }

    public string Kind { get; private init; }

    /// <summary>
    /// A mute is just the user and kind pair, both non-blank; it carries no project id and no
    /// timestamp.
    /// </summary>
    public static NotificationMutedKind Create(string userId, string kind) =>
        new() { UserId = Guard.NotBlank(userId), Kind = Guard.NotBlank(kind) };
}
