using System.Text.Json;
using Xunit;

namespace DriverPilot.UnitTests;

public class CodexReplyTests
{
    static bool Apply(AgentReply reply, string method, string json)
    {
        using var document = JsonDocument.Parse(json);
        return reply.Apply(method, document.RootElement);
    }

    [Fact]
    public void ReplyAssemblesStreamAndCompletedMessages()
    {
        var reply = new AgentReply();
        Apply(reply, "item/agentMessage/delta", """{"itemId":"m1","delta":"Grüße "}""");
        Apply(reply, "item/agentMessage/delta", """{"itemId":"m1","delta":"ÄÖÜ"}""");
        Assert.Equal("Grüße ÄÖÜ", reply.Text);
        Apply(reply, "item/completed", """{"item":{"type":"agentMessage","id":"m1","text":"Vollständig."}}""");
        Assert.False(Apply(reply, "item/agentMessage/delta", """{"itemId":"m1","delta":"SPÄT"}"""));
        Apply(reply, "turn/completed", """{"turn":{"items":[{"type":"agentMessage","id":"m2","text":"Zweite."},{"type":"reasoning","id":"r"}]}}""");
        Assert.Equal("Vollständig.\n\nZweite.", reply.Text);
        reply.Clear();
        Assert.Equal("", reply.Text);
    }
}
