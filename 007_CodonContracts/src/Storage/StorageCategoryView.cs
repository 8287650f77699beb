/*
 * Pairs a name with a byte count; record equality compares both values.
 */
namespace Codon.Contracts.Storage;

public sealed record StorageCategoryView(string Name, long Bytes);
