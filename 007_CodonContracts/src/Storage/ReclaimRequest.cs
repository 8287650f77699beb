/*
 * Request record holding a read-only list of scope strings; nothing here checks or limits them.
 */
namespace Codon.Contracts.Storage;

public sealed record ReclaimRequest(IReadOnlyList<string> Scopes);
