using Codon.Contracts.Assistant;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Domain.Assistant;

namespace Codon.Application.Assistant;

/// <summary>
/// One conversation message that matched a search, with the conversation it lives in (the handler
/// needs that to check project access — search spans every project the caller can see).
/// </summary>
public sealed record ChatMessageMatch(ConversationId ConversationId, Conversation Conversation, string Content);
