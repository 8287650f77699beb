/*
 * Drives the assistant's conversation commands and queries through the shared JobHost. The steps
 * cover start, message, cancel, answer, edit and delete, with FinishRuns completing queued agent
 * runs between steps that need no active run.
 */
using Codon.Application.Assistant;
using Codon.Contracts.Assistant;
using Codon.Domain.Assistant;
using Codon.Domain.Common;

namespace Codon.Tests.Application.Jobs;

public class AssistantJobTests
{
    private readonly JobHost host = new();

    /// <summary>
    /// Completes only queued runs. A run that is already cancelled stays as it is.
    /// </summary>
    private void FinishRuns() => host.AgentRuns.Rows.Where(r => r.Status == AgentRunStatus.Queued).ToList().ForEach(r => r.MarkCompleted());

    [Fact]
    public async Task A_conversation_is_started_messaged_cancelled_answered_edited_and_pruned()
    {
        // A blank title gives the default "Assistant". A second start for the same project returns
        // the same conversation instead of making another.
        var conversation = new ConversationId(await host.Send(new StartConversationCommand(JobHost.Project, " ")));
        Assert.Equal(conversation.Value, await host.Send(new StartConversationCommand(JobHost.Project, "Other")));
        Assert.Equal("Assistant", Assert.Single(await host.Query(new ListConversationsQuery(JobHost.Project))).Title);

        var run = new AgentRunId(await host.Send(new SendMessageCommand(conversation, "Plan the login\nwith details")));
        // Notices records the side effects the host saw; "Signal" appears once a message is sent.
        Assert.Contains("Signal", host.Notices);
        // A second message while the first run is still active is refused.
        await Assert.ThrowsAsync<DomainException>(() => host.Send(new SendMessageCommand(conversation, "again")));
        await host.Send(new CancelRunCommand(run));
        Assert.Equal(AgentRunStatus.Cancelled, host.AgentRuns.Rows.Single().Status);
        // The answer becomes a user message in the form "Here are my answers:\n- Scope: web — and
        // mobile", as the later check shows.
        await host.Send(new AnswerQuestionCommand(conversation, "q1", [new("Scope", ["web"], "and mobile")]));
        FinishRuns();

        var detail = (await host.Query(new GetConversationQuery(conversation)))!;
        // The title comes from the first line of the first message.
        Assert.Equal("Plan the login", detail.Title);
        Assert.Equal(["Plan the login\nwith details", "Here are my answers:\n- Scope: web — and mobile"], detail.Messages.Select(m => m.Content));
        Assert.Equal(run.Value, Assert.Single(detail.EndedRuns).Id);

        var first = new ChatMessageId(detail.Messages[0].Id);
        // Editing the first message drops the ones after it and queues a new run. Deleting is
        // refused until FinishRuns completes that run.
        await host.Send(new EditMessageCommand(conversation, first, "Plan sign-up"));
        await Assert.ThrowsAsync<DomainException>(() => host.Send(new DeleteMessageCommand(conversation, first)));
        FinishRuns();
        Assert.Equal("Plan sign-up", Assert.Single((await host.Query(new GetConversationQuery(conversation)))!.Messages).Content);
        await host.Send(new DeleteMessageCommand(conversation, first));
        Assert.Empty((await host.Query(new GetConversationQuery(conversation)))!.Messages);
    }
}
