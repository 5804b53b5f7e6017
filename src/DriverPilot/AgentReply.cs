/*
 * Assembles the agent's reply text from streamed notifications: delta events append chunks to a
 * per-item buffer, and completed items overwrite that buffer with the final text and then block
 * further deltas. The messages are joined in the order they were first seen, with a blank line
 * between them.
 */
using System.Linq;
using System.Text.Json;

namespace DriverPilot;

internal sealed class AgentReply
{
    private readonly Dictionary<string, string> messages = new();
    private readonly List<string> order = new();
    private readonly HashSet<string> completed = new();
    public string Text => string.Join("\n\n", order.Select(id => messages[id]));

    public void Clear()
    {
        messages.Clear();
        order.Clear();
        completed.Clear();
    }

    public bool Apply(string? method, JsonElement args)
    {
        if (method == "item/agentMessage/delta")
        {
            var id = args.GetProperty("itemId").GetString()!;
            // Deltas that arrive after an item has completed are dropped, so they are not appended
            // on top of the final text.
            if (completed.Contains(id)) return false;
            Ensure(id);
            messages[id] += args.GetProperty("delta").GetString();
            return true;
        }
        if (method == "item/completed" && args.TryGetProperty("item", out var item)) return Complete(item);
        if (method == "turn/completed")
        {
            var turn = args.GetProperty("turn");
            if (turn.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                var changed = false;
                // The |= operator, unlike ||, does not short-circuit, so every item in the turn is
                // completed and not only those up to the first message.
                foreach (var value in items.EnumerateArray()) changed |= Complete(value);
                return changed;
            }
        }
        return false;
    }

    private bool Complete(JsonElement item)
    {
        if (!item.TryGetProperty("type", out var type) || type.GetString() != "agentMessage") return false;
        var id = item.GetProperty("id").GetString()!;
        Ensure(id);
        messages[id] = item.GetProperty("text").GetString() ?? "";
        completed.Add(id);
        return true;
    }

    private void Ensure(string id)
    {
        // TryAdd succeeds only for a new id, so order records each message once, at its first
        // appearance.
        if (messages.TryAdd(id, "")) order.Add(id);
    }
}
