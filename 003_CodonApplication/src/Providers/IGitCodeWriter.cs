namespace Codon.Application.Providers;

/// <summary>Branch management on the provider: create from a base and delete branches.</summary>
public interface IGitCodeWriter
{
    /// <summary>Creates a branch from a ref (branch, tag or full commit SHA).</summary>
    Task CreateBranchAsync(string projectId, string branch, string fromRef, CancellationToken cancellationToken = default);

    /// <summary>Deletes a branch.</summary>
    Task DeleteBranchAsync(string projectId, string branch, CancellationToken cancellationToken = default);
}
