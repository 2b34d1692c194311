/*
 * Shares material discoveries between players over one Jotunn RPC, with the host keeping the
 * persistent history. Tick runs every frame from the plugin. It resets state when the ZNet
 * instance, world id or local player changes, and opens the world store on the host. The host then
 * replays history onto its own player. A client instead applies received ids, sends hello until
 * history arrives, and sends queued discoveries every two seconds. Observe turns items into entry
 * ids and commits or queues them. Incoming packets pass through Read, then go to the
 * DiscoveryAuthority on the host or to the DiscoveryClient on a client.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace VikingCodex.Sharing
{
    internal sealed class DiscoverySync
    {
        readonly Plugin plugin; readonly CustomRPC rpc;
        Core.WorldKnowledgeStore store; Core.DiscoveryAuthority authority; Core.DiscoveryClient client;
        /// <summary>
        /// session, sessionWorld, character and characterId record what the current state belongs
        /// to. applying marks an Apply in progress. failed turns sharing off until the session or
        /// world changes.
        /// </summary>
        ZNet session; Player character; long characterId; long sessionWorld; int hostCursor; bool applying, failed, hostStarted;
        int sentPackets, receivedPackets, rejectedPackets, appliedItems;
        float nextPoll, nextPeerPrune, nextApplyAttempt;
        internal string Diagnostics => $"Sent {sentPackets}; received {receivedPackets}; malformed {rejectedPackets}; applied {appliedItems}; encountered {encountered.Count}; incoming {client?.HasHistory}; pending {client?.PendingCount}";
        internal string Status { get; private set; } = "Waiting for character";
        bool Enabled => plugin.Settings.Sharing.Value && plugin.Settings.Materials.Value && store != null && !failed;
        /// <summary>
        /// Entry ids already committed or queued for this character, so the same item is not sent
        /// again.
        /// </summary>
        readonly HashSet<string> encountered = new HashSet<string>(StringComparer.Ordinal);
        internal DiscoverySync(Plugin owner)
        {
            plugin = owner;
            rpc = NetworkManager.Instance.AddRPC("Discovery.v2", ServerReceive, ClientReceive);
        }
        internal void Tick()
        {
            var network = ZNet.instance; var player = Player.m_localPlayer;
            // A client always uses 0 as its world id, so only the host opens or reopens a store
            // when the world changes.
            long id = player ? player.GetPlayerID() : 0, worldId = network && network.IsServer() ? network.GetWorldUID() : 0;
            // A new session or world drops the store and authority and clears failed, so an error
            // in one world does not disable sharing in the next.
            if (session != network || sessionWorld != worldId) { session = network; sessionWorld = worldId; store = null; authority = null; failed = false; ResetCharacter(player, id); }
            else if (character != player || characterId != id) ResetCharacter(player, id);
            if (!network || !plugin.Registry.Ready || (network.IsServer() && (network.GetWorld() == null || network.GetWorld().m_menu))) { Status = "Waiting for world"; return; }
            if (network.IsServer() && store == null && !failed && worldId != 0)
            {
                try { store = new Core.WorldKnowledgeStore(Path.Combine(BepInEx.Paths.ConfigPath, "VikingCodex", "worlds"), worldId);
                    authority = new Core.DiscoveryAuthority(store, plugin.Registry.Materials.ContainsKey);
                    if (store.Recovered) Plugin.Log.LogWarning("Shared history recovered from backup. Review the latest discoveries.");
                }
                catch (Exception e) { Fail("History unavailable", e); }
            }
            if (network.IsServer() && Time.unscaledTime >= nextPeerPrune)
            {
                // Authority state is kept only for peers that are still connected and ready,
                // checked every two seconds.
                authority?.RemoveDisconnected(network.GetPeers().Where(p => p.IsReady()).Select(p => p.m_uid));
                nextPeerPrune = Time.unscaledTime + 2f;
            }
            if (network.IsServer()) Status = failed ? "Sharing unavailable: history error" : Enabled ? $"Sharing enabled; history {store.Count}" : "Sharing disabled";
            if (!player || id == 0) return;
            if (network.IsServer()) { HostTick(); return; }
            if (client == null) return;
            if (!plugin.Settings.Sharing.Value || !plugin.Settings.Materials.Value) client.Pause();
            if (Time.unscaledTime >= nextApplyAttempt && client.HasHistory)
            {
                // Applies at most four ids per attempt. If none were applied and history remains,
                // it waits two seconds before trying again.
                try { if (client.Drain(Apply, 4) == 0 && client.HasHistory) nextApplyAttempt = Time.unscaledTime + 2f; }
                catch (Exception e) { nextApplyAttempt = Time.unscaledTime + 2f; Plugin.Warn("Native discovery application will retry", e); }
            }
            Status = !plugin.Settings.Sharing.Value ? "Sharing disabled" : client.World == 0 ? "Connecting discovery history" : client.Enabled ? $"Shared history cursor {client.Cursor}; pending {client.PendingCount}" : "Server sharing disabled";
            // Polls at most once every two seconds, and only while the server peer exists and is
            // ready.
            if (Time.unscaledTime < nextPoll || network.GetServerPeer() == null || !network.GetServerPeer().IsReady()) return;
            nextPoll = Time.unscaledTime + 2f;
            long target = network.GetServerPeer().m_uid;
            // Hello is sent again on every poll until the client has history.
            if (!client.HasHistory) Send(target, client.Hello());
            if (client.Enabled && plugin.Settings.Sharing.Value && plugin.Settings.Materials.Value && client.PendingCount > 0) Send(target, client.Discover());
        }

        void ResetCharacter(Player player, long id)
        {
            // client is null while the id is 0, which stops all client-side work until a real
            // character appears. The encountered set and the host replay state start over for each
            // character.
            character = player; characterId = id; client = id == 0 ? null : new Core.DiscoveryClient(id); encountered.Clear(); hostStarted = false; hostCursor = 0; nextPoll = 0; nextApplyAttempt = 0; plugin.Tracker.Reset(player);
        }
        /// <summary>
        /// Clearing hostStarted makes the host recompute its cursor, and a nextPoll of 0 makes the
        /// client poll on the next tick.
        /// </summary>
        internal void RegistryChanged() { client?.RebuildHistory(); hostStarted = false; nextPoll = 0; }
        void HostTick()
        {
            Status = failed ? "Sharing unavailable: history error" : Enabled ? $"Sharing enabled; history {store.Count}" : "Sharing disabled";
            if (!Enabled) return;
            // With catch-up on, the host replays the whole history from index 0. Otherwise it
            // starts at the current count and applies only discoveries made after that.
            if (!hostStarted) { hostCursor = plugin.Settings.CatchUp.Value ? 0 : store.Count; hostStarted = true; }
            if (Time.unscaledTime < nextApplyAttempt) return;
            try
            {
                // The cursor advances only after Apply succeeds. A false result ends the batch and
                // leaves that id to be retried two seconds later.
                foreach (string id in store.Since(hostCursor).Take(4))
                {
                    if (!Apply(id)) { nextApplyAttempt = Time.unscaledTime + 2f; break; }
                    hostCursor++;
                }
            }
            catch (Exception e) { nextApplyAttempt = Time.unscaledTime + 2f; Plugin.Warn("Host catch-up will retry", e); }
        }

        internal void Observe(ItemDrop.ItemData item)
        {
            // The applying check skips items learned through Apply, so replayed history is not
            // observed and recorded again.
            if (applying || !session || !character || !plugin.Registry.Ready || !plugin.Settings.Materials.Value || !plugin.Settings.Sharing.Value || item?.m_shared == null) return;
            string prefab = item.m_dropPrefab ? Utils.GetPrefabName(item.m_dropPrefab) : null;
            string entryId = plugin.Registry.MaterialIdentity.Resolve(item.m_shared.m_name, prefab);
            // Resolve returns null for an unknown key, and for a key several ids share unless the
            // drop prefab matches one of them.
            if (entryId == null || encountered.Contains(entryId)) return;
            // On the host, the id is marked encountered only if the commit left sharing working.
            // On a client, it is marked only when Queue accepts it.
            if (session.IsServer()) { if (Enabled) { CommitHost(new[] { entryId }); if (!failed) encountered.Add(entryId); } }
            else if (client != null && client.Queue(entryId)) encountered.Add(entryId);
        }

        void CommitHost(string[] ids)
        {
            if (!Enabled) return;
            // Any store error sets failed, which turns Enabled off until the session or world
            // changes.
            try { store.CommitBatch(ids); }
            catch (Exception e) { Fail("Discovery commit failed", e); }
        }
        void Fail(string operation, Exception e)
        {
            failed = true; Status = "Sharing unavailable: history error"; Plugin.Warn(operation + "; sharing disabled", e);
        }
        void Send(long target, Core.Message message)
        {
            var package = new ZPackage(); package.Write(Core.Protocol.Encode(message)); rpc.SendPackage(target, package); sentPackets++;
        }
        static Core.Message Read(ZPackage package)
        {
            int remaining = package.Size() - package.GetPos();
            // A frame is a four-byte length followed by the payload. The upper bound of 16388
            // allows 4 bytes plus at most 16384 payload bytes.
            if (remaining < 4 || remaining > 16_388) throw new InvalidDataException("Oversized or truncated transport frame");
            int encoded = package.ReadInt();
            // The declared length is checked against the bytes left in the frame before any
            // payload is read.
            Core.Protocol.ValidateTransportFrame(remaining, encoded);
            var bytes = package.ReadByteArray(encoded);
            return Core.Protocol.Decode(bytes);
        }
        IEnumerator ServerReceive(long sender, ZPackage package)
        {
            try
            {
                // Ignores packets when this side is not the host, has no authority, has failed, or
                // when the sender is not a ready non-server peer.
                if (!session || !session.IsServer() || authority == null || failed) yield break;
                var peer = session.GetPeer(sender);
                if (peer == null || !peer.IsReady() || peer.m_server) yield break;
                var message = Read(package); receivedPackets++;
                Core.ServerResult result;
                // An exception from the authority disables sharing. Read errors go to the outer
                // handler and are counted as malformed packets instead.
                try { result = authority.Handle(sender, true, message, Time.unscaledTimeAsDouble, Enabled, plugin.Settings.CatchUp.Value); }
                catch (Exception e) { Fail("Shared history transaction failed", e); yield break; }
                if (result.Committed.Length > 0) Plugin.Log.LogInfo($"Shared history committed {result.Committed.Length} discoveries; total {store.Count}.");
                foreach (var reply in result.Replies) Send(sender, reply);
            }
            catch (Exception e) { rejectedPackets++; Plugin.Warn("Rejected discovery packet", e); }
        }
        IEnumerator ClientReceive(long sender, ZPackage package)
        {
            try
            {
                var network = ZNet.instance;
                // Accepts packets only from the current server peer, and only when this side is a
                // client with an active DiscoveryClient.
                if (network && !network.IsServer() && client != null && network.GetServerPeer() != null && sender == network.GetServerPeer().m_uid)
                {
                    var message = Read(package); receivedPackets++;
                    // After an accepted non-empty history message, the next poll comes 0.25 s
                    // later instead of the usual two seconds.
                    if (client.Receive(message, id => Plugin.Log.LogWarning($"Server does not support discovery {id}")) && message.Kind == Core.MessageKind.History && message.Ids.Length > 0)
                        nextPoll = Time.unscaledTime + 0.25f;
                }
            }
            catch (Exception e) { rejectedPackets++; Plugin.Warn("Rejected history packet", e); }
            yield break;
        }
        /// <summary>
        /// Returns true when an id needs no more work: the entry is unknown, has no item, or is
        /// already known. It returns false only when there is no local player or when AddKnownItem
        /// did not make the material known. Both callers retry on false.
        /// </summary>
        bool Apply(string id)
        {
            var player = Player.m_localPlayer;
            if (!player) return false;
            if (!plugin.Registry.Materials.TryGetValue(id, out var entry) || !entry.Item) return true;
            if (player.IsMaterialKnown(entry.Item.m_itemData.m_shared.m_name)) return true;
            applying = true;
            try
            {
                player.AddKnownItem(entry.Item.m_itemData); appliedItems++;
                plugin.Tracker.Changed();
                return player.IsMaterialKnown(entry.Item.m_itemData.m_shared.m_name);
            }
            finally { applying = false; }
        }
    }
}
