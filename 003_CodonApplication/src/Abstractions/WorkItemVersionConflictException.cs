/*
 * Reports a failed work item version check: the constructor writes the work item and both versions
 * into the message and keeps them, with the project id, as read-only properties.
 */
using Codon.Domain.Common;

namespace Codon.Application.Abstractions;

/// <summary>Raised when a work item's expected version does not match its current version.</summary>
public sealed class WorkItemVersionConflictException : Exception
{
    /// <summary>
    /// With expected 3 and current 5, the message says the item is at version 5, not the expected
    /// 3; the project id appears only in ProjectId.
    /// </summary>
    public WorkItemVersionConflictException(
        ProjectId projectId, WorkItemId workItemId, int expectedVersion, int currentVersion, Exception? innerException)
        : base($"Work item '{workItemId.Value}' is at version {currentVersion}, not the expected {expectedVersion}.", innerException)
    {
        ProjectId = projectId;
        WorkItemId = workItemId;
        ExpectedVersion = expectedVersion;
        CurrentVersion = currentVersion;
    }

    public ProjectId ProjectId { get; }

    public WorkItemId WorkItemId { get; }

    public int ExpectedVersion { get; }

    public int CurrentVersion { get; }
}
