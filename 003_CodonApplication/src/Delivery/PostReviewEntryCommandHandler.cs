/*
 * Rejects a job that belongs to another project as not found and checks access. It then refuses
 * closed threads and picks one of four JobReviewEntry factories from the entry kind and the
 * channel. The entry is saved first, so the audit event and the jobChanged notification are sent
 * only if SaveChangesAsync returns.
 */
using System.Text.Json;
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Realtime;
using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>
/// Posts a flag or message into a job's review thread, recording the event in
/// the job audit log.
/// </summary>
public sealed class PostReviewEntryCommandHandler(
    IJobRepository jobs,
    IProjectAccessPolicy access,
    IJobReviewRepository review,
    IJobEventLog events,
    IRealtimeNotifier notifier,
    ICurrentUser currentUser,
    IUnitOfWork unitOfWork) : ICommandHandler<PostReviewEntryCommand, Unit>
{
    public async Task<Unit> HandleAsync(PostReviewEntryCommand command, CancellationToken cancellationToken)
    {
        var job = await jobs.GetAsync(command.JobId, cancellationToken)
            ?? throw new NotFoundException($"Job '{command.JobId.Value}' was not found.");
        // A job from another project gets the same NotFoundException as a missing job, so the
        // response does not tell the two cases apart.
        if (job.ProjectId != command.ProjectId)
        {
            throw new NotFoundException($"Job '{command.JobId.Value}' was not found.");
        }
        await access.EnsureCanAccessAsync(job.ProjectId, cancellationToken);

        // The thread counts as closed if the job has succeeded, failed or been cancelled, has no
        // work item, or is in any phase other than Implementing or Fixing. All three conditions
        // must be clear before posting is allowed.
        var isClosed = job.Status is JobStatus.Succeeded or JobStatus.Failed or JobStatus.Cancelled
            || job.WorkItemId is null || job.Phase is not (JobPhase.Implementing or JobPhase.Fixing);
        if (isClosed)
        {
            throw new DomainException("This job can no longer be influenced, so its review thread is closed.");
        }

        // An unauthenticated caller is recorded with a null ExternalId.
        var postedByExternalId = currentUser.IsAuthenticated ? currentUser.ExternalId : null;
        // The Review channel makes a human entry and any other channel an assistant entry. Flags
        // carry a file and a line range, with a null File stored as an empty string, while
        // messages carry only text.
        var entry = command.Kind == ReviewEntryKind.Flag
            ? command.Channel == ReviewPostChannel.Review
                ? JobReviewEntry.HumanFlag(job.Id, job.ReviewRound, postedByExternalId, command.File ?? string.Empty, command.StartLine, command.EndLine, command.Text)
                : JobReviewEntry.AssistantFlag(job.Id, job.ReviewRound, postedByExternalId, command.File ?? string.Empty, command.StartLine, command.EndLine, command.Text)
            : command.Channel == ReviewPostChannel.Review
                ? JobReviewEntry.HumanMessage(job.Id, job.ReviewRound, postedByExternalId, command.Text)
                : JobReviewEntry.AssistantMessage(job.Id, job.ReviewRound, postedByExternalId, command.Text);
        review.Add(entry);
        await unitOfWork.SaveChangesAsync(cancellationToken);

        // The event name is the entry kind in lower case. For a message the detail is its text.
        // For a flag the detail is the file alone when StartLine is null, otherwise the file and
        // range, such as "src/a.cs:10-12".
        await events.AppendAsync(
            job.Id,
            entry.Kind.ToString().ToLowerInvariant(),
            entry.Kind == ReviewEntryKind.Flag ? entry.StartLine is null ? entry.File : $"{entry.File}:{entry.StartLine}-{entry.EndLine}" : entry.Text,
            InterventionData(entry),
            cancellationToken);
        await notifier.PublishAsync(job.ProjectId, "jobChanged", cancellationToken);
        return Unit.Value;
    }

    /// <summary>The audit log entry's data; a flag also carries its text, which a message already has as the event's detail.</summary>
    private static string InterventionData(JobReviewEntry entry) =>
        entry.Kind == ReviewEntryKind.Flag
            ? JsonSerializer.Serialize(new { text = entry.Text, author = entry.Author.ToString(), addedBy = entry.PostedByExternalId })
            : JsonSerializer.Serialize(new { author = entry.Author.ToString(), addedBy = entry.PostedByExternalId });
}
