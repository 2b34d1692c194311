/*
 * Output of one Handle call: replies for the sender and the ids newly stored.
 */
namespace VikingCodex.Core;

public sealed class ServerResult
{
    public readonly List<Message> Replies = new();
    public string[] Committed = Array.Empty<string>();
}
