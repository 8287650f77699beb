namespace Codon.Contracts.Delivery;

/// <summary>One streamed segment of an agent's reply text. <paramref name="SegmentId"/> is the agent message id:
/// feed consecutive deltas with the same id into one message bubble in order; a new id starts the next bubble.</summary>
public sealed record JobDeltaView(string JobId, string SegmentId, string Kind, string Agent, string Text);
