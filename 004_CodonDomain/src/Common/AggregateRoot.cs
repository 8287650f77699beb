namespace Codon.Domain.Common;

/// <summary>
/// An aggregate root: an entity that owns a consistency boundary and raises the
/// domain events of the changes it makes. Persistence dispatches those events.
/// </summary>
public abstract class AggregateRoot<TId> : IHasDomainEvents
    where TId : struct
{
    private readonly List<IDomainEvent> _domainEvents = [];

    public TId Id { get; protected init; } = default!;

    /// <summary>
    /// This is a read-only view over the live list, not a copy. Events raised later appear in it,
    /// and clearing empties it.
    /// </summary>
    public IReadOnlyList<IDomainEvent> DomainEvents => _domainEvents.AsReadOnly();

    protected void Raise(IDomainEvent domainEvent) => _domainEvents.Add(domainEvent);

    public void ClearDomainEvents() => _domainEvents.Clear();
}
