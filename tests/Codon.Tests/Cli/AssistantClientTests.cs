/*
 * Tests AssistantClient against a FakeServer. The first test checks the exact routes, bearer
 * header and JSON bodies the client sends. The others check how HTTP refusals, an unreadable body
 * and a closed server become AssistantHttpError kinds. FakeServer records each request in Seen as
 * "METHOD path|authorization|body", and the first test compares that list whole.
 */
using Codon.Cli;
using Codon.Contracts.Assistant;

namespace Codon.Tests.Cli;

public sealed class AssistantClientTests
{
    [Fact]
    public async Task Starts_a_conversation_and_sends_on_the_fixed_routes_with_the_bearer_token()
    {
        var (conversation, run) = (Guid.NewGuid(), Guid.NewGuid());
        // The project id "p 1" must reach the server escaped as p%201; any other path gets a 404,
        // which would fail the calls.
        using var server = new FakeServer((request, _) => request.Url!.AbsolutePath switch
        {
            "/base/api/projects/p%201/assistant/conversations" => (200, $$"""{"id":"{{conversation}}"}"""),
            var path when path == $"/base/api/assistant/conversations/{conversation}/messages" => (200, $$"""{"runId":"{{run}}"}"""),
            _ => (404, null),
        });
        // The base URI ends in "base/" so relative routes resolve under /base/. Without the
        // trailing slash, Uri resolution would replace the last segment instead of appending to
        // it.
        using var client = new AssistantClient(new Uri(server.Url, "base/"), "tok");

        Assert.Equal(conversation, await client.StartConversationAsync("p 1", "Plan", CancellationToken.None));
        Assert.Equal(run, await client.SendMessageAsync(conversation, "hello", CancellationToken.None));
        Assert.Equal(
            [$"POST /base/api/projects/p%201/assistant/conversations|Bearer tok|{{\"title\":\"Plan\"}}",
             $"POST /base/api/assistant/conversations/{conversation}/messages|Bearer tok|{{\"text\":\"hello\"}}"],
            server.Seen);
    }

    [Theory]
    [InlineData(400, "BadRequest")]
    [InlineData(401, "Unauthorized")]
    [InlineData(403, "AccessDenied")]
    [InlineData(404, "NotFound")]
    [InlineData(409, "Rejected")]
    [InlineData(429, "RateLimited")]
    [InlineData(500, "Failed")]
    public async Task Maps_each_refusal_to_its_error_kind_with_the_servers_detail(int status, string kind)
    {
        // Every request gets the same status plus a detail field, so any client call exercises the
        // mapping; cancel is the one used here.
        using var server = new FakeServer((_, _) => (status, """{"detail":"because"}"""));
        using var client = new AssistantClient(server.Url, "tok");

        var error = await Assert.ThrowsAsync<AssistantHttpError>(
            () => client.CancelRunAsync(Guid.NewGuid(), CancellationToken.None));
        Assert.Equal((Enum.Parse<AssistantErrorKind>(kind), "because"), (error.Kind, error.Detail));
    }

    [Fact]
    public async Task An_unreachable_server_and_an_unreadable_answer_are_errors_too()
    {
        // A 200 whose body is not JSON is still reported as Failed.
        using var server = new FakeServer((_, _) => (200, "not json"));
        using var client = new AssistantClient(server.Url, "tok");
        Assert.Equal(AssistantErrorKind.Failed, (await Assert.ThrowsAsync<AssistantHttpError>(
            () => client.GetConversationAsync(Guid.NewGuid(), CancellationToken.None))).Kind);

        // Disposing closes the listener, so the next call cannot connect and reports Unreachable
        // instead of Failed.
        server.Dispose();
        Assert.Equal(AssistantErrorKind.Unreachable, (await Assert.ThrowsAsync<AssistantHttpError>(
            () => client.ListConversationsAsync("p", CancellationToken.None))).Kind);
    }
}
