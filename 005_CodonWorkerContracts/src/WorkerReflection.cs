#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Codon.Worker.Contracts {

  /// <summary>Holder for reflection information generated from Protos/worker.proto</summary>
  public static partial class WorkerReflection {

    #region Descriptor
    /// <summary>File descriptor for Protos/worker.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the descriptor built in the static constructor. C# runs that constructor before
      // the first access to any static member, so a caller never sees the field before it is
      // assigned. If construction threw, every read here throws TypeInitializationException
      // instead of returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned once, in the static constructor, and read only through Descriptor. It is private
    /// and set before any outside access, so nothing outside this class can replace it, even though
    /// it is not declared readonly.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime executes this at most once per application domain and blocks other threads until
    /// it finishes, so concurrent first reads of Descriptor all see the same instance. Decoding
    /// must come before the FromGeneratedCode call, which needs the complete byte array. Neither
    /// step is retried, so a failure leaves the class unusable for the rest of the process.
    /// </summary>
    static WorkerReflection() {
      // string.Concat joins the base64 chunks in the order written, and only the full
      // concatenation is valid input. Each chunk is an arbitrary slice of one encoded stream, so
      // dropping, reordering or editing any of them changes the decoded bytes or makes
      // FromBase64String throw FormatException. The result is a serialized FileDescriptorProto,
      // the format that FromGeneratedCode parses.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChNQcm90b3Mvd29ya2VyLnByb3RvEg9jb2Rvbi53b3JrZXIudjEiggYKDVdv", 
            "cmtlck1lc3NhZ2USJwoFaGVsbG8YASABKAsyFi5jb2Rvbi53b3JrZXIudjEu", 
            "SGVsbG9IABIvCgloZWFydGJlYXQYAiABKAsyGi5jb2Rvbi53b3JrZXIudjEu", 
            "SGVhcnRiZWF0SAASNgoKam9iX3N0YXR1cxgDIAEoCzIgLmNvZG9uLndvcmtl", 
            "ci52MS5Kb2JTdGF0dXNVcGRhdGVIABIyCglqb2JfZXZlbnQYBCABKAsyHS5j", 
            "b2Rvbi53b3JrZXIudjEuSm9iVGVsZW1ldHJ5SAASKgoEZmxhZxgFIAEoCzIa", 
            "LmNvZG9uLndvcmtlci52MS5SYWlzZUZsYWdIABIrCgRub3RlGAYgASgLMhsu", 
            "Y29kb24ud29ya2VyLnYxLlJldmlld05vdGVIABIqCgVkZWx0YRgHIAEoCzIZ", 
            "LmNvZG9uLndvcmtlci52MS5Kb2JEZWx0YUgAEjEKB2ZpbmRpbmcYCCABKAsy", 
            "Hi5jb2Rvbi53b3JrZXIudjEuUmVwb3J0RmluZGluZ0gAEjcKC3Rvb2xfcmVw", 
            "b3J0GAkgASgLMiAuY29kb24ud29ya2VyLnYxLlJlcG9ydFRvb2xJc3N1ZUgA", 
            "EjcKCnNjcmVlbnNob3QYCiABKAsyIS5jb2Rvbi53b3JrZXIudjEuUmVwb3J0", 
            "U2NyZWVuc2hvdEgAEjIKC2pvYl9yZXF1ZXN0GAsgASgLMhsuY29kb24ud29y", 
            "a2VyLnYxLkpvYlJlcXVlc3RIABI/Cg5yZWNsYWltX3Jlc3VsdBgMIAEoCzIl", 
            "LmNvZG9uLndvcmtlci52MS5SZXBvcnRTdG9yYWdlUmVjbGFpbUgAEkMKFGZl", 
            "dGNoX3Jldmlld19lbnRyaWVzGA0gASgLMiMuY29kb24ud29ya2VyLnYxLkZl", 
            "dGNoUmV2aWV3RW50cmllc0gAEjwKEGFwcHJvdmFsX3JlcXVlc3QYDiABKAsy", 
            "IC5jb2Rvbi53b3JrZXIudjEuQXBwcm92YWxSZXF1ZXN0SABCCQoHcGF5bG9h", 
            "ZCJ3CgVIZWxsbxIMCgRuYW1lGAEgASgJEg4KBmxhYmVscxgCIAMoCRIQCghj", 
            "YXBhY2l0eRgDIAEoBRIQCghiYWNrZW5kcxgEIAMoCRIQCghwbGF0Zm9ybRgF", 
            "IAEoCRIaChJjb250YWluZXJfZmVhdHVyZXMYBiABKAgisgEKCUhlYXJ0YmVh", 
            "dBIZChFkb2NrZXJfZnJlZV9ieXRlcxgBIAEoAxIaChJkb2NrZXJfdG90YWxf", 
            "Ynl0ZXMYAiABKAMSHAoUd29ya3NwYWNlX2ZyZWVfYnl0ZXMYAyABKAMSHQoV", 
            "d29ya3NwYWNlX3RvdGFsX2J5dGVzGAQgASgDEjEKB3N0b3JhZ2UYBSADKAsy", 
            "IC5jb2Rvbi53b3JrZXIudjEuU3RvcmFnZUNhdGVnb3J5Ii4KD1N0b3JhZ2VD", 
            "YXRlZ29yeRIMCgRuYW1lGAEgASgJEg0KBWJ5dGVzGAIgASgDIkcKCkpvYlJl", 
            "cXVlc3QSEgoKcHJvamVjdF9pZBgBIAEoCRIOCgZqb2JfaWQYAiABKAkSFQoN", 
            "Y2hlY2tvdXRfcGF0aBgDIAEoCSJhCgxNZXJnZU91dGNvbWUSEgoKbWVyZ2Vk", 
            "X3NoYRgBIAEoCRIdChViYXNlX3NoYV9iZWZvcmVfbWVyZ2UYAiABKAkSHgoW", 
            "bWVyZ2VkX2ludGVncmF0aW9uX3NoYRgDIAEoCSJ3Cg9Kb2JTdGF0dXNVcGRh", 
            "dGUSDgoGam9iX2lkGAEgASgJEg4KBnN0YXR1cxgCIAEoCRIOCgZkZXRhaWwY", 
            "AyABKAkSNAoNbWVyZ2Vfb3V0Y29tZRgEIAEoCzIdLmNvZG9uLndvcmtlci52", 
            "MS5NZXJnZU91dGNvbWUiSAoMSm9iVGVsZW1ldHJ5Eg4KBmpvYl9pZBgBIAEo", 
            "CRIMCgRraW5kGAIgASgJEgwKBHRleHQYAyABKAkSDAoEZGF0YRgEIAEoCSJZ", 
            "CghKb2JEZWx0YRIOCgZqb2JfaWQYASABKAkSEgoKc2VnbWVudF9pZBgCIAEo", 
            "CRIMCgRraW5kGAMgASgJEg0KBWFnZW50GAQgASgJEgwKBHRleHQYBSABKAki", 
            "YAoJUmFpc2VGbGFnEg4KBmpvYl9pZBgBIAEoCRIMCgRmaWxlGAIgASgJEhIK", 
            "CnN0YXJ0X2xpbmUYAyABKAUSEAoIZW5kX2xpbmUYBCABKAUSDwoHbWVzc2Fn", 
            "ZRgFIAEoCSI4CgpSZXZpZXdOb3RlEg4KBmpvYl9pZBgBIAEoCRIMCgRraW5k", 
            "GAIgASgJEgwKBHRleHQYAyABKAkiOAoSRmV0Y2hSZXZpZXdFbnRyaWVzEg4K", 
            "BmpvYl9pZBgBIAEoCRISCgpyZXF1ZXN0X2lkGAIgASgJImgKD0FwcHJvdmFs", 
            "UmVxdWVzdBIOCgZqb2JfaWQYASABKAkSEgoKcmVxdWVzdF9pZBgCIAEoCRIM", 
            "CgRraW5kGAMgASgJEhMKC2Rlc2NyaXB0aW9uGAQgASgJEg4KBmRldGFpbBgF", 
            "IAEoCSJjCg1SZXBvcnRGaW5kaW5nEg4KBmpvYl9pZBgBIAEoCRINCgV0aXRs", 
            "ZRgCIAEoCRITCgtkZXNjcmlwdGlvbhgDIAEoCRIMCgRhcmVhGAQgASgJEhAK", 
            "CHNldmVyaXR5GAUgASgJIqABCg9SZXBvcnRUb29sSXNzdWUSDgoGam9iX2lk", 
            "GAEgASgJEg0KBWFnZW50GAIgASgJEhEKCXRvb2xfbmFtZRgDIAEoCRINCgV0", 
            "aXRsZRgEIAEoCRITCgtkZXNjcmlwdGlvbhgFIAEoCRISCgpyZXF1ZXN0X2lk", 
            "GAYgASgJEhEKCXJlcG9ydF9pZBgHIAEoCRIQCgh3aXRoZHJhdxgIIAEoCCJX", 
            "ChBSZXBvcnRTY3JlZW5zaG90Eg4KBmpvYl9pZBgBIAEoCRIOCgZ0YXJnZXQY", 
            "AiABKAkSFAoMY29udGVudF90eXBlGAMgASgJEg0KBWltYWdlGAQgASgMIjQK", 
            "DlJlY2xhaW1TdG9yYWdlEhIKCnJlcXVlc3RfaWQYASABKAkSDgoGc2NvcGVz", 
            "GAIgAygJIl0KE1JlY2xhaW1TY29wZU91dGNvbWUSDQoFc2NvcGUYASABKAkS", 
            "DgoGc3RhdHVzGAIgASgJEhcKD2J5dGVzX3JlY2xhaW1lZBgDIAEoAxIOCgZk", 
            "ZXRhaWwYBCABKAkiigEKFFJlcG9ydFN0b3JhZ2VSZWNsYWltEhIKCnJlcXVl", 
            "c3RfaWQYASABKAkSFwoPYnl0ZXNfcmVjbGFpbWVkGAIgASgDEjQKBnNjb3Bl", 
            "cxgDIAMoCzIkLmNvZG9uLndvcmtlci52MS5SZWNsYWltU2NvcGVPdXRjb21l", 
            "Eg8KB21lc3NhZ2UYBCABKAkiywMKDVNlcnZlck1lc3NhZ2USLAoGYXNzaWdu", 
            "GAEgASgLMhouY29kb24ud29ya2VyLnYxLkFzc2lnbkpvYkgAEiwKBmNhbmNl", 
            "bBgCIAEoCzIaLmNvZG9uLndvcmtlci52MS5DYW5jZWxKb2JIABIlCgRwaW5n", 
            "GAMgASgLMhUuY29kb24ud29ya2VyLnYxLlBpbmdIABI/ChJ0b29sX3JlcG9y", 
            "dF9yZXN1bHQYBCABKAsyIS5jb2Rvbi53b3JrZXIudjEuVG9vbFJlcG9ydFJl", 
            "c3VsdEgAEjoKD3JlY2xhaW1fc3RvcmFnZRgFIAEoCzIfLmNvZG9uLndvcmtl", 
            "ci52MS5SZWNsYWltU3RvcmFnZUgAEkMKFHJldmlld19lbnRyaWVzX3JlcGx5", 
            "GAYgASgLMiMuY29kb24ud29ya2VyLnYxLlJldmlld0VudHJpZXNSZXBseUgA", 
            "EjAKCnJ1bl9ub3RpY2UYByABKAsyGi5jb2Rvbi53b3JrZXIudjEuUnVuTm90", 
            "aWNlSAASOAoOYXBwcm92YWxfcmVwbHkYCCABKAsyHi5jb2Rvbi53b3JrZXIu", 
            "djEuQXBwcm92YWxSZXBseUgAQgkKB3BheWxvYWQicQoJUnVuTm90aWNlEg4K", 
            "BnJ1bl9pZBgBIAEoCRISCgpwcm9qZWN0X2lkGAIgASgJEgwKBGtpbmQYAyAB", 
            "KAkSDQoFdGl0bGUYBCABKAkSDwoHbWVzc2FnZRgFIAEoCRISCgphY3Rpb25f", 
            "dXJpGAYgASgJIjkKElJldmlld0VudHJpZXNSZXBseRISCgpyZXF1ZXN0X2lk", 
            "GAEgASgJEg8KB2VudHJpZXMYAiABKAkiSgoNQXBwcm92YWxSZXBseRISCgpy", 
            "ZXF1ZXN0X2lkGAEgASgJEhAKCGFwcHJvdmVkGAIgASgIEhMKC2Fuc3dlcmVk", 
            "X2J5GAMgASgJIjcKEFRvb2xSZXBvcnRSZXN1bHQSEgoKcmVxdWVzdF9pZBgB", 
            "IAEoCRIPCgdtZXNzYWdlGAIgASgJItIECglBc3NpZ25Kb2ISDgoGam9iX2lk", 
            "GAEgASgJEhIKCnByb2plY3RfaWQYAiABKAkSFgoOcmVwb19jbG9uZV91cmwY", 
            "AyABKAkSEwoLYmFzZV9icmFuY2gYBCABKAkSEgoKam9iX2JyYW5jaBgFIAEo", 
            "CRIXCg93b3JrX2l0ZW1fdGl0bGUYBiABKAkSHQoVd29ya19pdGVtX2Rlc2Ny", 
            "aXB0aW9uGAcgASgJEhQKDGxsbV9iYXNlX3VybBgIIAEoCRIRCglsbG1fdG9r", 
            "ZW4YCSABKAkSEwoLY29tbWl0X25hbWUYCiABKAkSFAoMY29tbWl0X2VtYWls", 
            "GAsgASgJEhEKCWxsbV9tb2RlbBgMIAEoCRINCgVwaGFzZRgNIAEoCRIWCg5y", 
            "ZXZpZXdfY29udGV4dBgOIAEoCRIbChNkZXNrdG9wX2Vudmlyb25tZW50GA8g", 
            "ASgIEhoKEmJyb3dzZXJfYXV0b21hdGlvbhgQIAEoCBIZChFleGlzdGluZ19m", 
            "aW5kaW5ncxgRIAEoCRIsCgl2YXJpYWJsZXMYEiADKAsyGS5jb2Rvbi53b3Jr", 
            "ZXIudjEuVmFyaWFibGUSDwoHcmVzdW1lZBgTIAEoCBIbChNyZXBvcnRfdG9v", 
            "bF9lbmFibGVkGBQgASgIEhYKDmV4ZWN1dGlvbl9tb2RlGBUgASgJEhsKE2xv", 
            "Y2FsX2NoZWNrb3V0X3BhdGgYFiABKAkSIgoabWVyZ2VfYWR2YW5jZXNfYmFz", 
            "ZV9icmFuY2gYFyABKAgSEQoJbWVyZ2Vfc2hhGBggASgJIjYKCFZhcmlhYmxl", 
            "EgsKA2tleRgBIAEoCRINCgV2YWx1ZRgCIAEoCRIOCgZtYXNrZWQYAyABKAgi", 
            "GwoJQ2FuY2VsSm9iEg4KBmpvYl9pZBgBIAEoCSIGCgRQaW5nMl4KDVdvcmtl", 
            "ckdhdGV3YXkSTQoHQ29ubmVjdBIeLmNvZG9uLndvcmtlci52MS5Xb3JrZXJN", 
            "ZXNzYWdlGh4uY29kb24ud29ya2VyLnYxLlNlcnZlck1lc3NhZ2UoATABQhmq", 
            "AhZDb2Rvbi5Xb3JrZXIuQ29udHJhY3RzYgZwcm90bzM="));
      // The empty array means the descriptor is built with no other files to resolve against, so
      // it can reference only its own messages. The outer GeneratedClrTypeInfo passes null for
      // file-level enums and extensions and lists one entry per top-level message. Entries pair
      // with the descriptor's messages by position, and each name array pairs with that message's
      // fields in order, so a new field or message needs its name at the matching index. For
      // example, WorkerMessage names 14 properties and the oneof Payload, ServerMessage names 8,
      // and Ping passes null because it declares no fields.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.WorkerMessage), global::Codon.Worker.Contracts.WorkerMessage.Parser, new[]{ "Hello", "Heartbeat", "JobStatus", "JobEvent", "Flag", "Note", "Delta", "Finding", "ToolReport", "Screenshot", "JobRequest", "ReclaimResult", "FetchReviewEntries", "ApprovalRequest" }, new[]{ "Payload" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.Hello), global::Codon.Worker.Contracts.Hello.Parser, new[]{ "Name", "Labels", "Capacity", "Backends", "Platform", "ContainerFeatures" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.Heartbeat), global::Codon.Worker.Contracts.Heartbeat.Parser, new[]{ "DockerFreeBytes", "DockerTotalBytes", "WorkspaceFreeBytes", "WorkspaceTotalBytes", "Storage" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.StorageCategory), global::Codon.Worker.Contracts.StorageCategory.Parser, new[]{ "Name", "Bytes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.JobRequest), global::Codon.Worker.Contracts.JobRequest.Parser, new[]{ "ProjectId", "JobId", "CheckoutPath" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.MergeOutcome), global::Codon.Worker.Contracts.MergeOutcome.Parser, new[]{ "MergedSha", "BaseShaBeforeMerge", "MergedIntegrationSha" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.JobStatusUpdate), global::Codon.Worker.Contracts.JobStatusUpdate.Parser, new[]{ "JobId", "Status", "Detail", "MergeOutcome" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.JobTelemetry), global::Codon.Worker.Contracts.JobTelemetry.Parser, new[]{ "JobId", "Kind", "Text", "Data" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.JobDelta), global::Codon.Worker.Contracts.JobDelta.Parser, new[]{ "JobId", "SegmentId", "Kind", "Agent", "Text" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.RaiseFlag), global::Codon.Worker.Contracts.RaiseFlag.Parser, new[]{ "JobId", "File", "StartLine", "EndLine", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.ReviewNote), global::Codon.Worker.Contracts.ReviewNote.Parser, new[]{ "JobId", "Kind", "Text" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.FetchReviewEntries), global::Codon.Worker.Contracts.FetchReviewEntries.Parser, new[]{ "JobId", "RequestId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.ApprovalRequest), global::Codon.Worker.Contracts.ApprovalRequest.Parser, new[]{ "JobId", "RequestId", "Kind", "Description", "Detail" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.ReportFinding), global::Codon.Worker.Contracts.ReportFinding.Parser, new[]{ "JobId", "Title", "Description", "Area", "Severity" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.ReportToolIssue), global::Codon.Worker.Contracts.ReportToolIssue.Parser, new[]{ "JobId", "Agent", "ToolName", "Title", "Description", "RequestId", "ReportId", "Withdraw" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.ReportScreenshot), global::Codon.Worker.Contracts.ReportScreenshot.Parser, new[]{ "JobId", "Target", "ContentType", "Image" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.ReclaimStorage), global::Codon.Worker.Contracts.ReclaimStorage.Parser, new[]{ "RequestId", "Scopes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.ReclaimScopeOutcome), global::Codon.Worker.Contracts.ReclaimScopeOutcome.Parser, new[]{ "Scope", "Status", "BytesReclaimed", "Detail" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.ReportStorageReclaim), global::Codon.Worker.Contracts.ReportStorageReclaim.Parser, new[]{ "RequestId", "BytesReclaimed", "Scopes", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.ServerMessage), global::Codon.Worker.Contracts.ServerMessage.Parser, new[]{ "Assign", "Cancel", "Ping", "ToolReportResult", "ReclaimStorage", "ReviewEntriesReply", "RunNotice", "ApprovalReply" }, new[]{ "Payload" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.RunNotice), global::Codon.Worker.Contracts.RunNotice.Parser, new[]{ "RunId", "ProjectId", "Kind", "Title", "Message", "ActionUri" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.ReviewEntriesReply), global::Codon.Worker.Contracts.ReviewEntriesReply.Parser, new[]{ "RequestId", "Entries" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.ApprovalReply), global::Codon.Worker.Contracts.ApprovalReply.Parser, new[]{ "RequestId", "Approved", "AnsweredBy" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.ToolReportResult), global::Codon.Worker.Contracts.ToolReportResult.Parser, new[]{ "RequestId", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.AssignJob), global::Codon.Worker.Contracts.AssignJob.Parser, new[]{ "JobId", "ProjectId", "RepoCloneUrl", "BaseBranch", "JobBranch", "WorkItemTitle", "WorkItemDescription", "LlmBaseUrl", "LlmToken", "CommitName", "CommitEmail", "LlmModel", "Phase", "ReviewContext", "DesktopEnvironment", "BrowserAutomation", "ExistingFindings", "Variables", "Resumed", "ReportToolEnabled", "ExecutionMode", "LocalCheckoutPath", "MergeAdvancesBaseBranch", "MergeSha" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.Variable), global::Codon.Worker.Contracts.Variable.Parser, new[]{ "Key", "Value", "Masked" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.CancelJob), global::Codon.Worker.Contracts.CancelJob.Parser, new[]{ "JobId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Codon.Worker.Contracts.Ping), global::Codon.Worker.Contracts.Ping.Parser, null, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
