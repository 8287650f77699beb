namespace Codon.Worker;

/// <summary>
/// Whether an action that reaches beyond the workspace on the host may go ahead: always, or only
/// once the user confirms it.
/// </summary>
public sealed class HostAccess
{
    private readonly Func<string, CancellationToken, Task<bool>>? _confirm;

    private HostAccess(Func<string, CancellationToken, Task<bool>>? confirm) => _confirm = confirm;

    /// <summary>Allows every action without asking; a container's holes are the container's problem.</summary>
    public static HostAccess Unrestricted { get; } = new(null);

    /// <summary>Asks the user about each action; the answer decides.</summary>
    public static HostAccess Asking(Func<string, CancellationToken, Task<bool>> confirm) => new(confirm);

    /// <summary>True when the action, phrased for the user, may go ahead.</summary>
    public Task<bool> ConfirmAsync(string action, CancellationToken cancellationToken) =>
        _confirm is null ? Task.FromResult(true) : _confirm(action, cancellationToken);
}
