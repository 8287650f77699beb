/*
 * Lists, reveals, sets and deletes a project's variables, and each operation awaits the project
 * access check before touching the repository. Values are stored only in the protector's encrypted
 * form. Writes protect the plaintext before saving, and reads unprotect it, except that listing
 * withholds masked values. Caller keys pass through ProjectVariable.NormalizeKey on reveal, set
 * and delete so lookups match stored keys. Writes save through the unit of work and only then
 * publish "variablesChanged" for the project.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Realtime;
using Codon.Application.Security;
using Codon.Contracts.Delivery;
using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>Lists a project's variables; masked values are reported but never revealed.</summary>
public sealed record ListProjectVariablesQuery(ProjectId ProjectId) : IQuery<IReadOnlyList<ProjectVariableView>>;

/// <summary>Reveals one variable's plaintext value after the caller's project access is checked.</summary>
public sealed record RevealProjectVariableQuery(ProjectId ProjectId, string Key) : IQuery<string?>;

/// <summary>Creates a project-scoped variable or replaces its value and masking. The key is normalized.</summary>
public sealed record SetProjectVariableCommand(
    ProjectId ProjectId, string Key, string Value, bool Masked) : ICommand<Unit>;

/// <summary>Deletes a project variable. Unknown keys are treated as success.</summary>
public sealed record DeleteProjectVariableCommand(ProjectId ProjectId, string Key) : ICommand<Unit>;

/// <summary>Serves and reveals a project's encrypted variables.</summary>
public sealed class ProjectVariableQueryHandler :
    IQueryHandler<ListProjectVariablesQuery, IReadOnlyList<ProjectVariableView>>,
    IQueryHandler<RevealProjectVariableQuery, string?>
{
    private readonly IProjectVariableRepository _variables;
    private readonly ISecretProtector _protector;
    private readonly IProjectAccessPolicy _access;

    /// <summary>Creates the handler.</summary>
    public ProjectVariableQueryHandler(
        IProjectVariableRepository variables, ISecretProtector protector, IProjectAccessPolicy access)
    {
        _variables = variables;
        _protector = protector;
        _access = access;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ProjectVariableView>> HandleAsync(
        ListProjectVariablesQuery query, CancellationToken cancellationToken)
    {
        // Awaited before any read, so if the check throws, no variable is loaded or decrypted.
        await _access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);
        var variables = await _variables.ListByProjectAsync(query.ProjectId, cancellationToken);
        var views = new List<ProjectVariableView>();
        foreach (ProjectVariable variable in variables)
        {
            // Masked variables get a null value and are never decrypted here; unmasked ones are
            // decrypted one by one. A project with no variables yields an empty list.
            views.Add(new ProjectVariableView(
                variable.Key, variable.Masked, variable.Masked ? null : _protector.Unprotect(variable.Value)));
        }
        return views;
    }

    /// <inheritdoc />
    public async Task<string?> HandleAsync(RevealProjectVariableQuery query, CancellationToken cancellationToken)
    {
        await _access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);
        // Uses the same key normalization as the set and delete handlers, so a caller's key
        // matches the stored entry.
        var variable = await _variables.GetAsync(
            query.ProjectId, ProjectVariable.NormalizeKey(query.Key), cancellationToken);
        // A missing key returns null instead of throwing, so callers cannot tell an absent key
        // from a present one through an error.
        return variable is null ? null : _protector.Unprotect(variable.Value);
    }
}

/// <summary>Writes a project's encrypted variables.</summary>
public sealed class ProjectVariableCommandHandler :
    ICommandHandler<SetProjectVariableCommand, Unit>,
    ICommandHandler<DeleteProjectVariableCommand, Unit>
{
    private readonly IProjectVariableRepository _variables;
    private readonly ISecretProtector _protector;
    private readonly IProjectAccessPolicy _access;
    private readonly IRealtimeNotifier _notifier;
    private readonly IUnitOfWork _unitOfWork;

    /// <summary>Creates the handler.</summary>
    public ProjectVariableCommandHandler(
        IProjectVariableRepository variables, ISecretProtector protector,
        IProjectAccessPolicy access, IRealtimeNotifier notifier, IUnitOfWork unitOfWork)
    {
        _variables = variables;
        _protector = protector;
        _access = access;
        _notifier = notifier;
        _unitOfWork = unitOfWork;
    }

    /// <inheritdoc />
    public async Task<Unit> HandleAsync(SetProjectVariableCommand command, CancellationToken cancellationToken)
    {
        await _access.EnsureCanAccessAsync(command.ProjectId, cancellationToken);
        var key = ProjectVariable.NormalizeKey(command.Key);
        // Validation runs on the raw plaintext before encryption and lookup, so a rejected value
        // is never protected or stored.
        ValidateValue(command.Value, command.Masked);
        var encrypted = _protector.Protect(command.Value);

        // Acts as an upsert. A missing key adds a new variable, while an existing one is updated
        // in place with the new ciphertext and masking flag. Either change becomes durable only at
        // SaveChangesAsync.
        var existing = await _variables.GetAsync(command.ProjectId, key, cancellationToken);
        if (existing is null)
        {
            _variables.Add(ProjectVariable.Create(command.ProjectId, key, encrypted, command.Masked));
        }
        else
        {
            existing.Update(encrypted, command.Masked);
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);
        // Published after the save, so subscribers that re-read the variables see the new state.
        // If saving throws, nothing is published.
        await _notifier.PublishAsync(command.ProjectId, "variablesChanged", cancellationToken);
        return Unit.Value;
    }

    /// <inheritdoc />
    public async Task<Unit> HandleAsync(DeleteProjectVariableCommand command, CancellationToken cancellationToken)
    {
        await _access.EnsureCanAccessAsync(command.ProjectId, cancellationToken);
        var variable = await _variables.GetAsync(
            command.ProjectId, ProjectVariable.NormalizeKey(command.Key), cancellationToken);
        // Unknown keys skip both the save and the notification. A repeated delete therefore
        // succeeds quietly and emits no second notice.
        if (variable is not null)
        {
            _variables.Remove(variable);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _notifier.PublishAsync(command.ProjectId, "variablesChanged", cancellationToken);
        }
        return Unit.Value;
    }

    /// <summary>
    /// Checks, in order: the value is non-empty, it is at most 8192 characters, and a masked value
    /// also has at least 8 characters and no whitespace. For example, a masked "abc 12345" (9
    /// characters) fails on the space, while the same string unmasked passes.
    /// </summary>
    private static void ValidateValue(string value, bool masked)
    {
        if (string.IsNullOrEmpty(value))
        {
            throw new DomainException("A variable value cannot be empty.");
        }
        if (value.Length > 8192)
        {
            throw new DomainException("A variable value cannot exceed 8192 characters.");
        }
        if (masked && (value.Length < 8 || value.Any(char.IsWhiteSpace)))
        {
            throw new DomainException(
                "A masked value must be at least 8 characters and contain no whitespace so it can be reliably hidden.");
        }
    }
}
