/*
 * Message shapes exchanged with the assistant. Send and edit requests carry plain text. A question
 * set groups structured questions under a QuestionId, and an answer set or answer request refers
 * back to it by that same QuestionId.
 */
namespace Codon.Contracts.Assistant;

/// <summary>
/// Explicit numbers keep each state's integer value fixed even if members are reordered.
/// </summary>
public enum AssistantActivityState
{
    Idle = 0,
    Working = 1,
    WaitingForAnswer = 2
}

public sealed record SendMessageRequest(string Text);

public sealed record EditMessageRequest(string Text);

public sealed record AssistantQuestionOption(
    string Label,
    string Description,
    bool Recommended);

public sealed record AssistantQuestion(
    string Header,
    string Question,
    string Message,
    IReadOnlyList<AssistantQuestionOption> Options,
    bool MultiSelect,
    bool AllowFreeformInput);

public sealed record AssistantQuestionSet(
    string QuestionId,
    IReadOnlyList<AssistantQuestion> Questions);

public sealed record AssistantAnswer(
    string Header,
    IReadOnlyList<string> SelectedOptions,
    string? FreeformText);

public sealed record AssistantAnswerSet(
    string QuestionId,
    IReadOnlyList<AssistantAnswer> Answers);

public sealed record AnswerQuestionRequest(
    string QuestionId,
    IReadOnlyList<AssistantAnswer> Answers);
