using Codon.Domain.Instance;

namespace Codon.Application.Abstractions.Persistence;

/// <summary>Access to the singleton <see cref="InstanceSettings"/> row. The schema and its services
/// read provisioning defaults from it; the bootstrapper seeds the initial row once each; nothing
/// below the API edit it afterwards.</summary>
public interface IInstanceSettingsRepository
{
    /// <summary>The persisted row, or <c>null</c> until it has been seeded.</summary>
    Task<InstanceSettings> GetAsync(CancellationToken cancellationToken = default);

    /// <summary>Queues the singleton for insertion; the caller owns the unit-of-work boundary.</summary>
    void Add(InstanceSettings settings);
}
