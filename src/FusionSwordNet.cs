using System;
using System.Collections.Generic;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using MelonLoader;
using UnityEngine;

namespace Dalvanix
{
    // Shared sword holster state between players, via our own mod-module messages.
    // A module message is addressed to every installed copy of this mod and ignored otherwise.
    //
    // SAFETY, same rule as FusionSword: nothing that references a LabFusion type lives in
    // this class, and nothing Fusion is touched unless FusionSword.FusionLoaded is true.
    internal static partial class FusionSwordNet
    {
        internal class RemoteSword
        {
            public bool Holstered;
            public float LastMsg;
            /// <summary>
            /// Go and Solid stay null until Apply finds the sword in the scene; they are reset only
            /// by a level unload.
            /// </summary>
            public GameObject Go;       // cached once the remote sword has spawned nearby
            public Collider[] Solid;    // its colliders, for clean toggling
            /// <summary>
            /// Only swords with Applied set have their colliders restored on unload, so colliders
            /// of swords never touched keep their own state.
            /// </summary>
            public bool Applied; // we changed its state, so we must restore it when it leaves the state
            public byte Sender;
        }
        // ownerEntityId -> remote sword state
        internal static readonly Dictionary<ushort, RemoteSword> Remote
            = new Dictionary<ushort, RemoteSword>();

        private static bool _registered;
        private static int _tries;
        // A remote sword whose sender has been quiet longer than this is dropped.
        private const float StateTimeout = 5f;
        private static float _nextUpdate;

        internal static void TryRegister()
        {
            // At most three register attempts; after that failures are not retried, so a broken
            // handler does not log an error on every send.
            if (_registered || _tries >= 3) return;
            if (!FusionSword.FusionLoaded) return;
            _tries++;
            try
            {
                FusionSwordNetImpl.Register();
                _registered = true;
                Melon<DalvanixMod>.Logger.Msg("[fusion] sword state handler + ownership validator registered");
            }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fusion sword net register: " + e); }
        }

        internal static void SendState(ushort id, bool holstered)
        {
            if (!FusionSword.InServer || id == 0) return;
            TryRegister();
            try { FusionSwordNetImpl.Send(id, holstered); }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fusion sword state send: " + e); }
        }

        internal static void OnState(ushort id, bool holstered, byte sender)
        {
            // Id 0 and our own sword are ignored, so a message for our own entity never lands in
            // Remote.
            if (id == 0 || id == FusionSword.MyEntityId) return; // our own echo
            if (!Remote.TryGetValue(id, out var rs))
            {
                rs = new RemoteSword();
                Remote[id] = rs;
            }
            // A fresh entry has LastMsg 0, so its first message always counts as a change and is
            // logged.
            bool changed = rs.Holstered != holstered || rs.LastMsg <= 0f;
            rs.Holstered = holstered;
            rs.LastMsg = Time.time;
            rs.Sender = sender;
            if (changed && Dropkick.DebugLog.Value)
                Melon<DalvanixMod>.Logger.Msg("[fusion] remote sword id=" + id + " from player " + sender +
                                " holstered=" + holstered);
            // Apply right away when we already know this instance (spawned nearby earlier).
            Apply(id, rs);
        }

        // Makes a remote player's sword match the state they report, as SetHolstered does for our
        // own: holstered, its solid colliders turn into triggers; drawn again, they turn back.
        // A sword that was never made a trigger here is left as it is.
        private static void Apply(ushort id, RemoteSword rs)
        {
            try
            {
                if (rs.Go == null)
                {
                    if (!FusionSword.FusionLoaded) return;
                    rs.Go = FusionSwordNetImpl.FindGameObject(id);
                    if (rs.Go == null) return;
                    rs.Solid = DalvanixMod.SolidSwordColliders(rs.Go);
                }
                if (!rs.Holstered && !rs.Applied) return;
                foreach (var c in rs.Solid) try { if (c != null) c.isTrigger = rs.Holstered; } catch { }
                rs.Applied = rs.Holstered;
            }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fusion sword state apply: " + e); }
        }

        // While the owner of a sword that is holstered keeps sending state, reject new ownership
        // requests through Fusion's transfer gate. Once the owner has been quiet for longer than
        // StateTimeout the gate is off.
        internal static bool AllowOwnershipTake(ushort id)
        {
            if (id == 0 || id == FusionSword.MyEntityId) return true;
            if (!Remote.TryGetValue(id, out var rs)) return true;
            // Example: holstered, last message at t=10, take request at t=14 is refused; at t=15.1
            // (over 5s quiet) it is allowed.
            if (!rs.Holstered || (Time.time - rs.LastMsg) > StateTimeout) return true;
            return false;
        }

        // Every 0.5s: time out senders that went quiet and re-apply onto remote swords as
        // they spawn into the scene.
        internal static void Update()
        {
            // With nothing tracked the loop is skipped entirely, and otherwise it runs at most
            // every 0.5s.
            if (Remote.Count == 0 || Time.time < _nextUpdate) return;
            _nextUpdate = Time.time + 0.5f;
            List<ushort> stale = null;
            foreach (var kv in Remote)
            {
                var rs = kv.Value;
                // Leaving the server times out every remote sword at once, no matter how recent
                // its last message.
                if (Time.time - rs.LastMsg > StateTimeout || !FusionSword.InServer)
                {
                    // Unholstered and applied one last time before removal, so a sword is not left
                    // in the holstered state after its entry is gone.
                    rs.Holstered = false; // they left or vanished: make sure it is not stuck holstered
                    try { Apply(kv.Key, rs); } catch { }
                    if (stale == null) stale = new List<ushort>();
                    stale.Add(kv.Key);
                    continue;
                }
                try { Apply(kv.Key, rs); } catch { }
            }
            // Removal happens after the loop because a Dictionary cannot be changed while it is
            // being enumerated.
            if (stale != null) foreach (var k in stale) Remote.Remove(k);
        }

        // Old-map ids and cached colliders do not carry into a new level: restore the
        // colliders we changed and drop the cache so swords are re-found.
        internal static void OnLevelUnloaded()
        {
            foreach (var kv in Remote)
            {
                var rs = kv.Value;
                if (rs.Solid != null && rs.Applied)
                    foreach (var c in rs.Solid) try { if (c != null) c.isTrigger = false; } catch { }
            }
            Remote.Clear();
        }
    }

    internal static class FusionSwordNetImpl
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            ModuleMessageManager.RegisterHandler<SwordStateMessage>();
            NetworkEntityManager.OwnershipTransferValidators.Register(new SwordOwnershipValidator());
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Send(ushort id, bool holstered)
        {
            MessageRelay.RelayModule<SwordStateMessage, SwordStateData>(
                new SwordStateData { Id = id, Holstered = holstered },
                CommonMessageRoutes.ReliableToOtherClients);
        }

        // Look up the sword GameObject by Fusion entity id through its marrow entity extender.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static GameObject FindGameObject(ushort id)
        {
            NetworkEntity ent = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(id);
            if (ent == null) return null;
            IMarrowEntityExtender ex = ent.GetExtender<IMarrowEntityExtender>();
            if (ex == null || ex.MarrowEntity == null) return null;
            return ex.MarrowEntity.gameObject;
        }
    }

    // Module message payload: a ushort id and a bool, 3 bytes.
    public class SwordStateData : INetSerializable
    {
        public ushort Id;
        public bool Holstered;
        /// <summary>
        /// 2 bytes for the ushort id plus 1 for the bool; this must match what Serialize writes.
        /// </summary>
        public int? GetSize() { return 3; }
        public void Serialize(INetSerializer serializer)
        {
            // Field order is the wire order; sender and receiver must serialize Id before
            // Holstered.
            serializer.SerializeValue(ref Id);
            serializer.SerializeValue(ref Holstered);
        }
    }

    public class SwordStateMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<SwordStateData>();
            if (data == null) return;
            // 255 marks an unknown sender when the message carries none or reading it fails.
            byte sender = 255;
            try { if (received.Sender.HasValue) sender = received.Sender.Value; } catch { }
            FusionSwordNet.OnState(data.Id, data.Holstered, sender);
        }
    }

    // Ownership transfer gate: refuses a take while the remote owner reports the sword holstered.
    public class SwordOwnershipValidator : IEntityValidator
    {
        public bool Validate(NetworkEntity entity, PlayerID player)
        {
            try
            {
                // Any null entity or exception allows the transfer, so a fault here never blocks
                // ownership.
                if (entity == null) return true;
                return FusionSwordNet.AllowOwnershipTake(entity.ID);
            }
            catch { return true; }
        }
    }
}
