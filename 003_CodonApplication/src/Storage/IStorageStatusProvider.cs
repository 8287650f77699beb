using Codon.Contracts.Storage;

namespace Codon.Application.Storage;

/// <summary>
/// Exposes the latest computed storage status view, so dashboards and CLI commands can read it cheaply.
/// </summary>
public interface IStorageStatusProvider
{
    /// <summary>The most recent status snapshot.</summary>
    StorageStatusView Current { get; }
}
