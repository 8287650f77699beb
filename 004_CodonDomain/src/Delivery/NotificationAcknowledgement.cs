using Codon.Domain.Common;

namespace Codon.Domain.Delivery;

/// <summary>
/// A grouped family the workbench shows as one collapsible row (spec section 13). Owned on the
/// user's side rather than the project's: another member of the same project must keep seeing
/// their own acknowledged families, so clearing one is a per-user act.
/// </summary>
public sealed class NotificationAcknowledgement
{
    private NotificationAcknowledgement() { }

    public string UserId { get; private init; }

    public string Family { get; private init; }

    /// <summary>
    /// When the family was acknowledged: the next time it appears empty it is deleted, so a re-raised
    /// member arrives under a fresh, un-acknowledged row instead of silently stealing this one's
    /// old <c>createdAt</c> (ordering) and <c>clearedAt</c> (visibility).
    /// </summary>
    public DateTimeOffset ClearedAt { get; set; }

    /// <summary>
    /// Both keys must be non-blank. ClearedAt is the only settable member, so a repeat
    /// acknowledgement can move the timestamp on the existing row.
    /// </summary>
    public static NotificationAcknowledgement Create(string userId, string family, DateTimeOffset clearedAt) =>
        new() { UserId = Guard.NotBlank(userId), Family = Guard.NotBlank(family), ClearedAt = clearedAt };
}
