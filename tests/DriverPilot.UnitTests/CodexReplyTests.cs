using System.Text.Json;
using Xunit;

namespace DriverPilot.UnitTests;

/// <summary>Runs alone: the Codex start test points PATH at a stand-in codex.exe.</summary>
[CollectionDefinition(nameof(CodexReplyTests), DisableParallelization = true)]
[Collection(nameof(CodexReplyTests))]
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

    [Fact]
    public async Task FailedInitializeIsRetriedOnTheNextStart()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var codex = Path.Combine(dir, "codex.exe");
        File.WriteAllText(codex, """
            #!/bin/sh
            while read -r line; do id=${line#*\"id\":}; echo "{\"id\":${id%%,*},\"error\":{\"message\":\"nicht bereit\"}}"; done
            """);
        File.SetUnixFileMode(codex, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", dir + ";" + path);
        using var client = new CodexClient();
        try
        {
            Assert.Equal("nicht bereit", (await Assert.ThrowsAsync<Exception>(client.Start)).Message);
            await Assert.ThrowsAnyAsync<Exception>(client.Start);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); Directory.Delete(dir, true); }
    }
}
