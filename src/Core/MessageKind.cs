/*
 * Defines the message type codes and a filter for discovered or undiscovered entries.
 */
namespace VikingCodex.Core
{
  public enum MessageKind : byte
  {
    Hello = 1,
    Discover,
    History,
    Acknowledge,
    Rejected,
  }
  public enum DiscoveryFilter
  {
    All,
    Discovered,
    Undiscovered,
  }
}
