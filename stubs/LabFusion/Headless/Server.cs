// Harness for the multiplayer library stand-in (not part of the library's surface): joins a
// server with the local player and one other player, records everything the local side sends,
// and plays the other player's side (messages from it, ownership requests by it, crates placed in
// the level as its entities).
using System;
using System.Collections.Generic;
using Il2CppSLZ.Headless;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.SDK.Modules;
using UnityEngine;
using PlayerID = LabFusion.Player.PlayerID;
using PlayerIDManager = LabFusion.Player.PlayerIDManager;

namespace LabFusion.Headless
{
    // One message the local side relayed: message type name, route ("reliable"/"unreliable"), payload.
    public sealed class SentMessage
    {
        public SentMessage(string type, string route, byte[] bytes) { Type = type; Route = route; Bytes = bytes; }
        public string Type { get; }
        public string Route { get; }
        public byte[] Bytes { get; }
    }

    public static class Server
    {
        public const byte LocalSmallId = 0;
        public const byte OtherSmallId = 1;
        public const string OtherName = "Other";
        public const string OtherAvatar = "dalvanix_Other";
        public static readonly Vector3 OtherRigPosition = new Vector3(0f, 0f, 2f);

        // Every line: relayed messages, deliveries, spawns/despawns, ownership, damage, knockouts,
        // handler registrations, join/leave.
        public static readonly List<string> Log = new List<string>();
        public static event Action<string> Sent;
        public static readonly List<SentMessage> Messages = new List<SentMessage>();

        // The other player's rig (null before Join or when no level was loaded at Join).
        public static RigManager OtherRig { get; private set; }

        public static bool Joined { get { return NetworkInfo.HasServer && PlayerIDManager.LocalID != null; } }

        // How many times each message handler type was registered (by simple type name).
        public static IReadOnlyDictionary<string, int> HandlerRegistrations { get { return ModuleMessageManager.RegisterCounts; } }

        public static int ValidatorCount { get { return NetworkEntityManager.OwnershipTransferValidators.Count; } }

        // Joins a server: local player 0, other player 1 with a rig of its own in the level.
        // Calling it again while joined only re-spawns the other rig if it is gone (e.g. after a level load).
        public static void Join()
        {
            Level.CrateSpawned -= SyncCrate;
            Level.CrateSpawned += SyncCrate;
            if (!Joined)
            {
                var local = new PlayerID(LocalSmallId, "Local");
                var other = new PlayerID(OtherSmallId, OtherName);
                NetworkPlayerManager.Players.Clear();
                NetworkPlayerManager.Players.Add(new NetworkPlayer(local, true, () => Level.Player));
                NetworkPlayerManager.Players.Add(new NetworkPlayer(other, false, () => OtherRig));
                NetworkInfo.HasServer = true;
                PlayerIDManager.LocalID = local;
                Record("[fusion] joined server: local player " + local + ", other player " + other);
            }
            if (OtherRig == null && Level.Player != null)
            {
                OtherRig = Level.SpawnRig(OtherAvatar, OtherRigPosition);
                Record("[fusion] player " + OtherSmallId + " (" + OtherName + ") rig at " + Level.Fmt(OtherRigPosition));
            }
        }

        // In a server, a crate placed in the level (not through the network spawner) is the other
        // player's entity, as the other player's own weapon is.
        private static void SyncCrate(GameObject go)
        {
            if (!Joined || LabFusion.RPC.NetworkAssetSpawner.Answering || !NetworkPlayerManager.TryGetPlayer(OtherSmallId, out var other)) return;
            var e = NetworkEntityManager.IDManager.RegisteredEntities.Create(other.PlayerID, go, go.name);
            e.AddExtender(new MarrowEntityExtender(go.GetComponent<Il2CppSLZ.Marrow.Interaction.MarrowEntity>()));
            Record("[fusion] crate " + go.name + " synced as " + e + ", owner " + other.PlayerID);
        }

        public static void Leave()
        {
            if (!NetworkInfo.HasServer) return;
            NetworkInfo.HasServer = false;
            PlayerIDManager.LocalID = null;
            NetworkPlayerManager.Players.Clear();
            NetworkEntityManager.IDManager.RegisteredEntities.Clear();
            PuppetMasterExtender.Cache.Clear();
            if (OtherRig != null) UnityEngine.Object.Destroy(OtherRig.gameObject);
            OtherRig = null;
            Record("[fusion] left server");
        }

        // Delivers a message from sender, its data given as one typed value per string in wire order.
        public static bool Deliver(string messageTypeName, byte sender, string[] values)
        {
            values = values ?? new string[0];
            return DeliverCore(messageTypeName, sender, new ReceivedMessage(sender, null, values), values.Length + " values", " values");
        }

        // Delivers a message from sender, its data given as the serialized bytes.
        public static bool Deliver(string messageTypeName, byte sender, byte[] bytes)
        {
            bytes = bytes ?? new byte[0];
            return DeliverCore(messageTypeName, sender, new ReceivedMessage(sender, bytes, null), bytes.Length + " bytes", " bytes");
        }

        private static bool DeliverCore(string type, byte sender, ReceivedMessage msg, string what, string unit)
        {
            ModuleMessageHandler h = ModuleMessageManager.Find(type);
            string head = "[fusion] <- " + type + " from " + sender + " (" + what + ")";
            if (h == null)
            {
                Record(head + " dropped: no handler registered");
                return false;
            }
            Record(head);
            try { h.Dispatch(msg); }
            catch (Exception e)
            {
                Record("[fusion] " + h.GetType().Name + " failed: " + e.Message);
                return false;
            }
            if (msg.Unread > 0) Record("[fusion] " + h.GetType().Name + ": " + msg.Unread + unit + " left unread");
            return true;
        }

        // Registered entities (for tests and the host's listing).
        public static IEnumerable<NetworkEntity> Entities { get { return NetworkEntityManager.IDManager.RegisteredEntities.All; } }

        // ---- used by the library stand-in ----

        internal static PlayerID NpcOwner
        {
            get { return NetworkPlayerManager.TryGetPlayer(OtherSmallId, out var p) ? p.PlayerID : null; }
        }

        internal static string BarcodeOf(Spawnable s)
        {
            if (s == null || s.crateRef == null) return null;
            return s.crateRef.Barcode.ID;
        }

        internal static void RecordMessage(string type, string route, byte[] bytes, string line)
        {
            Messages.Add(new SentMessage(type, route, bytes));
            Record(line);
        }

        internal static void Record(string line)
        {
            Log.Add(line);
            Sent?.Invoke(line);
        }
    }
}
