namespace Codon.Domain.Common;

/// <summary>A fact an aggregate raised about a change it made.</summary>
public interface IDomainEvent
{
    DateTimeOffset OccurredAt { get; }
}

/// <summary>Something that collects domain events until persistence dispatches them.</summary>
public interface IHasDomainEvents
{
    IReadOnlyList<IDomainEvent> DomainEvents { get; }

    void ClearDomainEvents();
}

/// <summary>An aggregate that belongs to exactly one project.</summary>
public interface IProjectScoped
{
    ProjectId ProjectId { get; }
}

/// <summary>Identifies a user.</summary>
public readonly record struct UserId(Guid Value);
