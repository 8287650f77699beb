/*
 * Checks that a worker message and a server message survive a protobuf binary round trip and a
 * JSON round trip. The JSON round trip is driven only by each message's descriptor, and both
 * results must equal the original message.
 */
using Codon.Worker.Contracts;
using Google.Protobuf;

namespace Codon.Tests.Contracts;

public class WorkerMessageTests
{
    public static TheoryData<IMessage> Messages => new()
    {
        new WorkerMessage
        {
            // Repeated and boolean fields are filled in, so the equality checks cover them too.
            Hello = new Hello { Name = "w1", Labels = { "gpu", "linux" }, Capacity = 2, Platform = "linux", ContainerFeatures = true },
        },
        new ServerMessage
        {
            Assign = new AssignJob
            {
                JobId = "j1", ProjectId = "p1", JobBranch = "feat/1", MergeSha = "abc", BrowserAutomation = true,
                Variables = { new Variable { Key = "K", Value = "V", Masked = true } },
            },
        },
    };

    [Theory]
    [MemberData(nameof(Messages))]
    public void Messages_round_trip_through_the_binary_and_descriptor_driven_json_parsers(IMessage message)
    {
        var descriptor = message.Descriptor;
        var fromBytes = descriptor.Parser.ParseFrom(message.ToByteArray());
        Assert.Equal(message, fromBytes);

        var json = JsonFormatter.Default.Format(fromBytes);
        // The JSON uses lowerCamelCase field names, so MergeSha appears as "mergeSha".
        Assert.Contains(message is WorkerMessage ? "\"hello\"" : "\"mergeSha\"", json);
        Assert.Equal(message, JsonParser.Default.Parse(json, descriptor));
    }
}
