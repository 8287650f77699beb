/*
 * Reports whether the caller authenticated, and their external user id.
 */
namespace Codon.Application.Access;

public interface ICurrentUser
{
    bool IsAuthenticated { get; }
    string ExternalId { get; }
}
