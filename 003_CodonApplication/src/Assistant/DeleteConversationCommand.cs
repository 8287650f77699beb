/*
 * A command naming the conversation to delete; it yields only Unit.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Domain.Assistant;

namespace Codon.Application.Assistant;

public sealed record DeleteConversationCommand(ConversationId ConversationId) : ICommand<Unit>;
