using System.Text.Json.Serialization;

namespace Codon.Contracts.Delivery;

/// <summary>
/// Request body for posting a global or inline PR/MR review entry.
/// <para>
/// <paramref name="StartLine"/> and <paramref name="EndLine"/> locate an inline entry
/// within <paramref name="File"/>.
/// </para>
/// </summary>
public sealed record PostReviewEntryRequest(
    string Kind,
    string File,
    int? StartLine,
    int? EndLine,
    string Text);
