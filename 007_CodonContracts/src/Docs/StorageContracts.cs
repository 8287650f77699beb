/*
 * String constants for two namespaces. Doc page history records which action changed a page and
 * which kind of editor made the change. Storage covers problem codes, target kinds, reclaim
 * outcomes and scope names. A three-step threshold level enum completes the set.
 */
using System.Text.Json;

namespace Codon.Contracts.Docs
{
    public static class DocPageActions
    {
        public const string Created = "created";
        public const string Updated = "updated";
        public const string Deleted = "deleted";
        public const string Rollback = "rollback";
    }

    public static class DocPageEditorKinds
    {
        public const string Human = "human";
        public const string AgentJob = "agent-job";
        public const string Assistant = "assistant";
        public const string DocsPass = "docs-pass";
    }
}

namespace Codon.Contracts.Storage
{
    public static class DatabaseUnavailableProblem
    {
        public const string Code = "database-unavailable";
    }

    public static class StorageTargetKinds
    {
        public const string ControlPlane = "control-plane";
        public const string Worker = "worker";
    }

    public static class StorageReclaimOutcomes
    {
        /// <summary>
        /// Unlike the delivery ReclaimScopeStatus codes, these outcomes add pending, timed-out and
        /// not-connected states.
        /// </summary>
        public const string Pending = "pending";
        public const string Succeeded = "succeeded";
        public const string Refused = "refused";
        public const string Failed = "failed";
        public const string TimedOut = "timed-out";
        public const string NotConnected = "not-connected";
    }

    public static class ReclaimScopeNames
    {
        /// <summary>
        /// Scope names use camelCase, while the other codes in this file use lowercase with
        /// hyphens.
        /// </summary>
        public const string BuildCache = "buildCache";
        public const string DanglingImages = "danglingImages";
        public const string CodonImages = "codonImages";
        public const string ContainerLogs = "containerLogs";
        public const string StoppedContainers = "stoppedContainers";
    }

    /// <summary>
    /// Levels rise with severity, so None &lt; Warning &lt; Critical also holds when compared as
    /// integers.
    /// </summary>
    public enum StorageThresholdLevel
    {
        None = 0,
        Warning = 1,
        Critical = 2
    }
}
