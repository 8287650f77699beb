/*
 * A query naming one conversation by id, answered with a ConversationDetail contract view.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Access;
using Codon.Contracts.Assistant;
using Codon.Domain.Assistant;
using Codon.Domain.Common;

namespace Codon.Application.Assistant;

public sealed record GetConversationQuery(ConversationId ConversationId) : IQuery<ConversationDetail>;
