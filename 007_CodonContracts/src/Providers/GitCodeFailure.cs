/*
 * The kinds of failure a git provider call can report.
 */
namespace Codon.Contracts.Providers;

public enum GitCodeFailure
{
    ProviderUnavailable = 0,
    NotFound = 1,
    RateLimited = 2,
    Unsupported = 3,
    MalformedResponse = 4
}
