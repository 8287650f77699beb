/*
 * Pairs a name with an optional size in bytes, where null means no size is present.
 */
namespace Codon.Contracts.Storage;

public sealed record VolumeUsageView(string Name, long? SizeBytes);
