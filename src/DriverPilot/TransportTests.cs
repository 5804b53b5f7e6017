/*
 * Self-test of the UTF-8 pipe transport to a child copy of this process. Run starts the child
 * through CodexClient.CreatePipeStartInfo with --pipe-fixture and sends Sample on stdin. It feeds
 * each newline-delimited JSON notification from stdout into an AgentReply and checks stderr.
 * EmitFixture is the child side: it checks stdin, writes four notifications in 3-byte chunks, then
 * writes Sample to stderr.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DriverPilot;

internal static class TransportTests {
    /// <summary>
    /// Sample mixes 2-, 3- and 4-byte UTF-8 characters. Complete begins with the same line and adds
    /// 8000 'x' characters, so the final item is far longer than the streamed delta.
    /// </summary>
    private const string Sample = "Grüße ÄÖÜ äöü ß – „Treiber prüfen“ 🛠";
    private static readonly string Complete = "Grüße ÄÖÜ äöü ß – „Treiber prüfen“ 🛠\n" +
        new string('x', 8000) + "\nDiese Bewertung basiert ausschließlich auf lokalen Messdaten. ENDE.";

    public static async Task EmitFixture() {
        // The decoder throws on invalid bytes, so a corrupted stdin fails instead of being
        // silently repaired.
        using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false, true));
        if (await input.ReadLineAsync() != Sample) throw new("UTF-8 stdin mismatch / BOM.");
        using var output = Console.OpenStandardOutput();
        var options = new JsonSerializerOptions {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        // Order matters. Run expects the first delta to be the whole text, the first completed
        // item to replace it and the later delta for message1 to be dropped. The second item must
        // be appended after a blank line.
        object[] notifications = {
            new { method = "item/agentMessage/delta", @params = new { itemId = "message1", delta = Sample } },
            new { method = "item/completed", @params = new { item = new { type = "agentMessage",
                id = "message1", text = Complete } } },
            // After the final item, a late delta must be ignored: commentary is never appended again.
            new { method = "item/agentMessage/delta", @params = new { itemId = "message1", delta = "MUST NOT APPEAR" } },
            // A second Codex message is appended as a separate paragraph, not merged into the first.
            new { method = "item/completed", @params = new { item = new { type = "agentMessage", id = "message2",
                text = "Zweite Nachricht vollständig." } } },
        };
        foreach (var notification in notifications) {
            var bytes = Encoding.UTF8.GetBytes(
                JsonSerializer.Serialize(notification, options) + "\n");
            // Split UTF-8 code points inside 2-, 3- and 4-byte sequences.
            for (int offset = 0; offset < bytes.Length; offset += 3)
                await output.WriteAsync(bytes.AsMemory(
                    offset, Math.Min(3, bytes.Length - offset)));
            // Flushing after each notification sends it through the pipe before the next one is
            // written.
            await output.FlushAsync();
        }
        using var error = Console.OpenStandardError();
        await error.WriteAsync(Encoding.UTF8.GetBytes(Sample));
    }

    /// <summary>
    /// Reading stderr starts before any writes so the child cannot block on a full stderr pipe.
    /// Closing stdin marks the end of input. Each stdout read and the exit wait time out after 20
    /// seconds. Any mismatch throws; the report is returned only when all checks pass.
    /// </summary>
    public static async Task<string> Run() {
        var start = CodexClient.CreatePipeStartInfo(Environment.ProcessPath!);
        start.ArgumentList.Add("--pipe-fixture");
        using var child = System.Diagnostics.Process.Start(start) ??
            throw new("Test transport did not start.");
        var errorTask = child.StandardError.ReadToEndAsync();
        await child.StandardInput.WriteLineAsync(Sample);
        await child.StandardInput.FlushAsync();
        child.StandardInput.Close();
        var reply = new AgentReply();
        int messages = 0;
        string? line;
        while ((line = await child.StandardOutput.ReadLineAsync()
                .WaitAsync(TimeSpan.FromSeconds(20))) != null) {
            using var notification = JsonDocument.Parse(line);
            reply.Apply(notification.RootElement.GetProperty("method").GetString(),
                notification.RootElement.GetProperty("params"));
            // After the first notification the reply must equal Sample exactly, which shows the
            // 3-byte chunks were reassembled without damage.
            if (++messages == 1 && reply.Text != Sample)
                throw new("UTF-8 stdout was corrupted.");
        }
        await child.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(20));
        if (child.ExitCode != 0) throw new("Transport child failed.");
        if (await errorTask != Sample) throw new("UTF-8 stderr was corrupted.");
        // Expected text is Complete, a blank line, then the second message, with the late delta
        // absent.
        if (reply.Text != Complete + "\n\nZweite Nachricht vollständig.")
            throw new("Final answer incomplete, duplicated or reordered.");
        // Clear must leave an empty reply so one turn's text cannot carry into the next.
        reply.Clear();
        if (reply.Text != "") throw new("Previous turn leaked into next response.");
        return "PASS: UTF-8 stdin/stdout/stderr, split multibyte characters, umlauts, ß, quotes and emoji.\n" +
               "PASS: 8 KB final reply replaces incomplete stream; late delta ignored; separate messages preserved; next turn cleared.\n" +
               "No Codex, Git, network request or driver action was started.";
    }
}
