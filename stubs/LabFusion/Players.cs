// Stand-in for the multiplayer library's player side: player ids, the joined players and their
// rigs, the combat rule, player damage sent to another player (recorded), and the local player's
// knockout ragdoll.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Headless;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using LabFusion.Entities;
using UnityEngine;

namespace LabFusion.Player
{
    public sealed class PlayerID
    {
        internal PlayerID(byte smallId, string username) { SmallID = smallId; Username = username; }

        public byte SmallID { get; }
        internal string Username { get; }

        public override string ToString() { return SmallID + " (" + Username + ")"; }
    }

    public static class PlayerIDManager
    {
        // Null while offline or while connecting; set by the harness on Join.
        public static PlayerID LocalID { get; internal set; }

        public static byte LocalSmallID { get { return LocalID != null ? LocalID.SmallID : (byte)0; } }
    }

    public static class NetworkCombatManager
    {
        public static bool CanAttack(NetworkPlayer player)
        {
            return player != null && player.PlayerID != null && !player.IsLocal;
        }
    }

    // The local player's knockout: ragdolls the local rig until the time is up.
    public static class LocalRagdoll
    {
        private static RigManager _rig;
        private static float _until;

        static LocalRagdoll()
        {
            UnityEngine.Headless.Engine.FrameEnded += Tick;
        }

        public static bool KnockedOut { get; private set; }

        public static void Knockout(float length, bool overrideExisting)
        {
            if (KnockedOut && !overrideExisting) return;
            RigManager rig = Level.Player;
            if (rig == null || rig.physicsRig == null || length <= 0f) return;
            rig.physicsRig.RagdollRig();
            _rig = rig;
            _until = Time.time + length;
            KnockedOut = true;
            LabFusion.Headless.Server.Record("[fusion] local player knocked out for " + length.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "s");
        }

        private static void Tick()
        {
            if (!KnockedOut || Time.time < _until) return;
            KnockedOut = false;
            if (_rig != null && _rig.physicsRig != null) _rig.physicsRig.UnRagdollRig();
            _rig = null;
            LabFusion.Headless.Server.Record("[fusion] local player knockout over");
        }

        internal static void Reset()
        {
            KnockedOut = false;
            _rig = null;
        }
    }
}

namespace LabFusion.Entities
{
    public sealed class RigRefs
    {
        private readonly Func<RigManager> _rig;

        internal RigRefs(Func<RigManager> rig) { _rig = rig; }

        public RigManager RigManager { get { return _rig(); } }
    }

    public sealed class NetworkPlayer
    {
        internal NetworkPlayer(LabFusion.Player.PlayerID id, bool isLocal, Func<RigManager> rig)
        {
            PlayerID = id;
            IsLocal = isLocal;
            RigRefs = new RigRefs(rig);
        }

        public LabFusion.Player.PlayerID PlayerID { get; }
        public RigRefs RigRefs { get; }
        public string Username { get { return PlayerID.Username; } }
        internal bool IsLocal { get; }
    }

    public static class NetworkPlayerManager
    {
        // The joined players, local included (filled by the harness).
        internal static readonly List<NetworkPlayer> Players = new List<NetworkPlayer>();

        public static bool TryGetPlayer(byte smallId, out NetworkPlayer player)
        {
            foreach (var p in Players)
                if (p.PlayerID.SmallID == smallId) { player = p; return true; }
            player = null;
            return false;
        }

        public static bool TryGetPlayer(RigManager rigManager, out NetworkPlayer player)
        {
            player = null;
            if (rigManager == null) return false;
            foreach (var p in Players)
            {
                RigManager rm = p.RigRefs.RigManager;
                if (rm != null && ReferenceEquals(rm, rigManager)) { player = p; return true; }
            }
            return false;
        }

        public static bool HasExternalPlayer(RigManager rigManager)
        {
            return TryGetPlayer(rigManager, out NetworkPlayer p) && !p.IsLocal;
        }
    }
}

namespace LabFusion.Senders
{
    public static class PlayerSender
    {
        public static void SendPlayerDamage(byte target, Attack attack)
        {
            Send(target, attack, null);
        }

        public static void SendPlayerDamage(byte target, Attack attack, PlayerDamageReceiver.BodyPart part)
        {
            Send(target, attack, part.ToString());
        }

        /// <summary>
        /// Only adds a line to the harness log. In LabFusion, SendPlayerDamage sends a damage
        /// message to the target player, so here nothing reaches the target and its health stays as
        /// it was.
        /// </summary>
        private static void Send(byte target, Attack attack, string part)
        {
            string who = LabFusion.Entities.NetworkPlayerManager.TryGetPlayer(target, out var p) ? p.Username : "unknown";
            string line = "[fusion] -> player damage to " + target + " (" + who + "): "
                + (attack != null ? attack.damage.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + attack.attackType : "no attack");
            if (part != null) line += " part=" + part;
            if (!LabFusion.Network.NetworkInfo.HasServer) line += " dropped (no server)";
            LabFusion.Headless.Server.Record(line);
        }
    }
}
