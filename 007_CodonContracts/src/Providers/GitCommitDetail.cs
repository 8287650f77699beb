/*
 * One commit's metadata, with a nullable commit time and parent SHAs.
 */
namespace Codon.Contracts.Providers;

public sealed record GitCommitDetail(
    string Sha,
    string Title,
    string AuthorName,
    DateTimeOffset? CommittedAt,
    IReadOnlyList<string> ParentShas);
