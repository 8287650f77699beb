namespace Codon.Worker;

/// <summary>One named byte-count category metric.</summary>
public sealed record StorageCategoryEntry(string Name, long Bytes);
