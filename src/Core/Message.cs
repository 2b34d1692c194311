/*
 * Single envelope shape used for every message kind; fields a kind does not use keep their
 * defaults.
 */
namespace VikingCodex.Core;

public sealed class Message
{
    public MessageKind Kind;
    public long World;
    public long Character;
    public string Epoch = "";
    public int Cursor;
    public bool Enabled;
    public string[] Ids = Array.Empty<string>();
}
