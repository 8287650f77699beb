using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Application.Abstractions.Persistence;

/// <summary>
/// Job persistence plus the conditional writes that coordinate workers. TryClaimAsync and
/// TryCancelActiveAsync change a job's lease. When the job has already moved on, each returns false
/// instead of throwing, so a duplicate or late command does nothing. The LLM-token lookups resolve
/// the job, and through it the project, from the token hash alone. The token sums aggregate in the
/// database, so the board's read cost does not grow as job telemetry accrues.
/// </summary>
public interface IJobRepository
{
    /// <summary>
    /// Loads one job by id. Claiming and cancelling go through the Try* writes instead, because
    /// callers depend on their one-winner guarantee.
    /// </summary>
    Task<Job> GetAsync(JobId id, CancellationToken cancellationToken = default);
    /// <summary>
    /// One run's jobs, at one round trip per call. When several runs are on screen, use
    /// ListByRunIdsAsync, which answers them all in a single query instead of one query per run.
    /// </summary>
    Task<IReadOnlyList<Job>> ListByRunAsync(DevelopmentRunId runId, CancellationToken cancellationToken = default);

    /// <summary>All jobs whose run is in <paramref name="runIds"/> — one query for every run's work,
    /// where calling <see cref="ListByRunAsync"/> per run issues a round-trip each. The board's
    /// materialise uses this to name every running job's worker without touching the database per run.</summary>
    Task<IReadOnlyList<Job>> ListByRunIdsAsync(IReadOnlyCollection<DevelopmentRunId> runIds, CancellationToken cancellationToken = default);

    /// <summary>Grouped token totals for the run, one summed row per work item. The tokens line is a
    /// fold over the run's jobs that the items need regrouped by their owning item; this aggregates
    /// in the database so the query returns only those sums (no per-job detail to regroup) and the
    /// board's token read cost will not grow as copilot-token reports accrue job telemetry.</summary>
    Task<IReadOnlyList<RunJobTokenTotal>> SumTokensByWorkItemAsync(DevelopmentRunId runId, CancellationToken cancellationToken = default);

    /// <summary>Grouped token totals for the run, one summed row per job kind — the per-Copilot-agent
    /// breakdown of a run (research, planning, task + recovery, review, QA, merge, push, PR, finalise,
    /// decomposition). The same grouped-SUM pattern as <see cref="SumTokensByWorkItemAsync"/> but keyed
    /// by <see cref="JobKind"/> rather than work item; the normalized sums persisted onto the
    /// Job aggregate feed it, so it never re-substitutes the chars fallback an adapter leaving one side
    /// at zero silently relies on. Groups exclude job kinds with no token activity (the caller substitutes
    /// the zero).</summary>
    Task<IReadOnlyList<RunJobKindTokenTotal>> SumTokensByKindAsync(DevelopmentRunId runId, CancellationToken cancellationToken = default);

    /// <summary>Every token the project has consumed, summed once over all durable token records grouped
    /// by run and folded once per family in the domain — the project's spend is the sum of its runs'
    /// spend, and re-folding per run is what made the token sweep's per-step poll scale with the
    /// project's history. Scopes match the per-run fold: Copilot usage from any job; self-consumption
    /// from code and planning work. Read only by the token sweep's cached program ceiling; never on a
    /// request path.</summary>
    Task<long> SumTokensByProjectAsync(ProjectId projectId, CancellationToken cancellationToken = default);

    /// <summary>The most recent job for the work item (recovery attempts included), or <c>null</c>.
    /// The board uses it to tell a recovering item (its job terminal) from one merely superseded by
    /// decomposition, where no job exists.</summary>
    Task<Job> GetLatestByWorkItemAsync(ProjectId projectId, WorkItemId workItemId, CancellationToken cancellationToken = default);

    /// <summary>Every job for the project irrespective of its run — the activity page's project
    /// scope, which surfaces whole-project sweep jobs (qa-sweep, qa-triage) alongside per-run delivery
    /// jobs. The page takes a bounded recent window rather than unbounded history.</summary>
    Task<IReadOnlyList<Job>> ListByProjectAsync(ProjectId projectId, CancellationToken cancellationToken = default);

    /// <summary>How many of the project's jobs hold an execution lease right now — the count the
    /// project concurrency ceiling is measured against when admitting a new job.</summary>
    Task<int> CountActiveByProjectAsync(ProjectId projectId, CancellationToken cancellationToken = default);

    /// <summary>How many of the run's jobs hold an execution lease right now — the count a run's
    /// lifecycle is gated on (stopping waits on it reaching zero). Counted per run rather than per
    /// project so one run draining never waits out a sibling's in-flight job.</summary>
    Task<int> CountActiveByRunAsync(DevelopmentRunId runId, CancellationToken cancellationToken = default);

    /// <summary>Every job a worker still holds an execution lease on, across all projects — the set
    /// its eviction drains (re-queue or cancel), the project-agnostic counterpart to the per-project
    /// <see cref="CountActiveByProjectAsync"/>. Ordered by <see cref="Job.AssignedAt"/> ascending so
    /// the queue re-admits the oldest in-flight job first once capacity returns.</summary>
    Task<IReadOnlyList<Job>> ListActiveByWorkerAsync(WorkerNodeId workerId, CancellationToken cancellationToken = default);

    /// <summary>The job a bound LLM token was minted for, or <c>null</c>. This is the resolution that
    /// scopes every use of a project token: the job it names fixes the project, so nothing beyond the
    /// token alone is trusted for project access.</summary>
    Task<Job> GetByLlmTokenHashAsync(string tokenHash, CancellationToken cancellationToken = default);

    /// <summary>Adds <paramref name="tokens"/> to the job owning the LLM token with the given
    /// <paramref name="tokenHash"/> and returns that job's project — both in one statement, so the
    /// usage is attributed to whatever project the job named when the report was persisted, never
    /// re-derived from a later lookup that could point at a different job. Null when no job carries
    /// that token (or it was revoked on finalise).</summary>
    Task<ProjectId?> AddTokensByLlmTokenHashAsync(string tokenHash, long tokens, CancellationToken cancellationToken = default);

    /// <summary>Atomically claims a pending job for a worker — the insert-if-absent discipline that
    /// mints the per-job credential and execution lease. Only one caller returns <c>true</c>;
    /// everyone else sees the job already leased. Persists the hashed credential and lease with the
    /// move to <see cref="JobStatus.Executing"/>, so either both land or neither. The shared
    /// working-branch name, when pool routing minted one, lands in the same write — never before, so a
    /// run torn down mid-claim can't leave a job posting to a branch it never had.</summary>
    /// <param name="llmModel">The Copilot catalogue model the claim resolves for the dispatched phase —
    /// the effective per-phase override persisted onto the job in the same write (so restarts and
    /// worker rebuilds reuse it), where NULL leaves the autonomous-path columns untouched.</param>
    Task<bool> TryClaimAsync(JobId id, WorkerNodeId workerId, string branch, string tokenHash, string llmModel, CancellationToken cancellationToken = default);

    /// <summary>Atomically moves a still-active job to <see cref="JobStatus.Cancelling"/> — the
    /// one-retry stop command's conditional write. <paramref name="workerId"/> names the worker that
    /// settled its take-over grace with the engineer (item 4d): the move applies only while the
    /// worker still <em>holds the job</em>, so a stop for a worker evicted since can't yank the job
    /// out from under its re-admitted successor on another worker. Only the applicant returns
    /// <c>true</c>; anything else — the job already cancelling or terminal, or held by someone else —
    /// returns <c>false</c>, which doubles as the redelivery guard: a duplicate stop is a no-op.
    /// Tokens revoke at the worker's confirmed <c>cancelled</c>, not here.</summary>
    Task<bool> TryCancelActiveAsync(JobId id, WorkerNodeId workerId, CancellationToken cancellationToken = default);

    /// <summary>The most recent jobs against the project's work by a single term — each case- never
    /// accent-sensitively matched against the job's origin item and the job's own durable content —
    /// most recently created first: the job search, every query one indexed Postgres statement
    /// so each indexed kind stays ranked and the combined base-level sort decides what survives the
    /// cap. Stopwords are stripped and larger terms win a case-insensitive tie. Blank/all-stopword
    /// term, empty scope, or a non-positive <paramref name="limit"/> → empty. The caller prunes to
    /// projects its user can open before the term runs, so rows of unreadable projects match nothing.</summary>
    Task<IReadOnlyList<JobSearchMatch>> SearchAsync(IReadOnlyCollection<ProjectId> projectIds, string term, int limit, CancellationToken cancellationToken = default);

    /// <summary>
    /// Queues a new job for insertion. Nothing is persisted until the unit of work saves. The job
    /// is claimed later through TryClaimAsync, which writes the credential hash, lease, branch and
    /// model in one statement.
    /// </summary>
    void Add(Job job);
}
