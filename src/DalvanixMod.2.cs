/*
 * Spawns the avatar's sword as a LabFusion networked entity, relays whether it is holstered
 * between clients and uses that flag to veto ownership transfers, and, while one hand holds a
 * magazine and the other a gun, disables collisions between that hand and the gun. FusionSword is
 * the guarded front: it checks once for the LabFusion assembly, wraps calls in try/catch and
 * delegates to NoInlining methods that alone touch LabFusion types. A spawn callback parks the new
 * entity in a pending map until Adopt is called with its id. Remote holstered states arrive
 * through SwordStateMessage and are read by SwordOwnershipValidator, and both Update methods
 * expect per-frame calls.
 */
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.RPC;
using LabFusion.SDK.Modules;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace Dalvanix
{
    /// <summary>
    /// The actual network layer. Everything here references LabFusion types directly and is only ever
    /// called once Fusion is known to be present, so the methods carry NoInlining: if one of these ever
    /// got inlined into a caller it would resolve LabFusion on every machine instead of just the ones
    /// running with it.
    /// </summary>
    internal static class RailNetFxImpl
    {
        /// <summary>
        /// Registers a Spawnable for the barcode with AssetSpawner, then asks Fusion to spawn it
        /// networked at pos and rot with no spawn effect. onSpawned is only invoked from Fusion's
        /// callback. Unlike FusionImpl.Spawn, it keeps no record of the entity.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Spawn(string barcode, Vector3 pos, Quaternion rot,
            Action<GameObject, ushort> onSpawned)
        {
            var spawnable = new Spawnable
            {
                crateRef = new SpawnableCrateReference(barcode),
                policyData = null
            };
            AssetSpawner.Register(spawnable);

            NetworkAssetSpawner.Spawn(new NetworkAssetSpawner.SpawnRequestInfo
            {
                Spawnable = spawnable,
                Position = pos,
                Rotation = rot,
                SpawnEffect = false,
                SpawnCallback = cb =>
                {
                    // Exceptions from onSpawned are caught and logged here, so they never
                    // propagate into Fusion's spawn callback.
                    try
                    {
                        // A callback without an entity reports id 0, which the FusionSword methods
                        // treat as "no entity".
                        ushort nid = cb.Entity != null ? cb.Entity.ID : (ushort)0;
                        onSpawned?.Invoke(cb.Spawned, nid);
                    }
                    catch (Exception e) { Melon<DalvanixMod>.Logger.Error("railgun net fx callback: " + (e == null ? null : e.ToString())); }
                }
            });
        }
    }

    /// <summary>
    /// The Energy Blade, as its own networked object. The owner spawns it and Fusion replicates it to
    /// everyone else.
    ///
    /// On the spawner's own machine, everything falls back to what it did before.
    /// </summary>
    internal static class FusionSword
    {
        // -1 unknown, 0 no, 1 yes
        private static int _loaded = -1;
        /// <summary>
        /// Fusion entity id of this machine's own sword, where 0 means none. Clear and Despawn
        /// reset it to 0.
        /// </summary>
        internal static ushort MyEntityId;

        /// <summary>
        /// Scans the loaded assemblies only on the first read and caches the result in _loaded. An
        /// assembly loaded after that first read is never noticed.
        /// </summary>
        internal static bool FusionLoaded
        {
            get
            {
                if (_loaded < 0)
                {
                    // Set to 0 before scanning, so a scan that throws still caches a definite "not
                    // loaded" for the rest of the session.
                    _loaded = 0;
                    try
                    {
                        foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                            if (a.GetName().Name == "LabFusion") { _loaded = 1; break; }
                    }
                    catch { }
                }
                return _loaded == 1;
            }
        }

        /// <summary>
        /// True only with both a server and an assigned local id. A missing Fusion install and any
        /// exception both read as not in a server.
        /// </summary>
        internal static bool InServer
        {
            get
            {
                if (!FusionLoaded) return false;
                try { return FusionImpl.HasServer() && FusionImpl.HasLocalId(); }
                catch { return false; }
            }
        }

        /// <summary>In a server but without a LocalID yet.</summary>
        internal static bool Connecting
        {
            get
            {
                if (!FusionLoaded) return false;
                try { return FusionImpl.HasServer() && !FusionImpl.HasLocalId(); }
                catch { return false; }
            }
        }

        // Whether Fusion has a server and a usable player id, and since when.
        private static float _netStateSince;
        /// <summary>
        /// -1 before the first log, then 0 offline, 1 connecting and 2 joined, matching the codes
        /// LogNetState computes.
        /// </summary>
        private static int _lastNetState = -1;

        /// <summary>
        /// Logs only on transitions, so it can be called every frame. Example: the state becomes 1
        /// at t=10.0 and 2 at t=12.3. The second log reads "previous state lasted 2.3s", and
        /// JoinedFor then counts from 12.3.
        /// </summary>
        internal static void LogNetState()
        {
            if (!FusionLoaded) return;
            int s = 0;
            // A failing check leaves s at 0, so errors are logged as offline.
            try { s = FusionImpl.HasServer() ? (FusionImpl.HasLocalId() ? 2 : 1) : 0; } catch { }
            if (s == _lastNetState) return;
            // "-" on the first log, since there is no previous state to time.
            string held = _lastNetState < 0 ? "-" : (Time.time - _netStateSince).ToString("0.0") + "s";
            string state = s == 0 ? "offline" : s == 1 ? "connecting (no player id yet, network sends blocked)" : "joined (player id " + SafeLocalId() + ")";
            Melon<DalvanixMod>.Logger.Msg("[fusion] net state: " + state + " (previous state lasted " + held + ")");
            _lastNetState = s; _netStateSince = Time.time;
        }

        /// <summary>How long this machine has had a joined net state, or -1 if it does not.</summary>
        internal static float JoinedFor => _lastNetState == 2 ? Time.time - _netStateSince : -1f;

        /// <summary>
        /// Returns "?" instead of throwing when the id can't be read, because it is only used
        /// inside a log line.
        /// </summary>
        private static string SafeLocalId()
        {
            try { return FusionImpl.LocalSmallId().ToString(); } catch { return "?"; }
        }

        internal static bool HasMyEntity => MyEntityId != 0;

        /// <summary>
        /// When Fusion is present, this also drops FusionImpl's tracked entity and every pending
        /// spawn, not just the local id.
        /// </summary>
        internal static void Clear()
        {
            MyEntityId = 0;
            if (FusionLoaded) { try { FusionImpl.ClearEntity(); } catch { } }
        }

        /// <summary>
        /// Spawns a networked sword. onSpawned fires with the local GameObject AND its Fusion entity id.
        /// </summary>
        internal static void Spawn(string barcode, Vector3 pos, Quaternion rot,
            Action<GameObject, ushort> onSpawned)
        {
            // This call has no FusionLoaded check of its own, so the caller must confirm LabFusion
            // is present before calling it.
            FusionImpl.Spawn(barcode, pos, rot, onSpawned);
        }

        /// <summary>Call this once the entity reports itself registered.</summary>
        internal static void Adopt(ushort id)
        {
            // MyEntityId is set even without Fusion, so HasMyEntity becomes true either way.
            MyEntityId = id;
            if (!FusionLoaded) return;
            // Moves the entity the spawn callback parked under this id into the tracked slot that
            // IsOwner, OwnerId, TakeOwnership and EntityGone read. An id the callback never saw
            // leaves that slot null.
            try { FusionImpl.SetMine(id); }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fusion adopt: " + (e == null ? null : e.ToString())); }
        }

        /// <summary>
        /// Despawns an arbitrary entity by id.
        /// </summary>
        internal static void DespawnId(ushort id)
        {
            // Id 0 is the spawn callback's "no entity" value, so it is ignored.
            if (!FusionLoaded || id == 0) return;
            try { FusionImpl.Despawn(id); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fusion despawn id: " + (e == null ? null : e.ToString())); }
            // Otherwise the pending map only shrinks when the entity is cleared.
            try { FusionImpl.Forget(id); } catch { }
        }

        /// <summary>
        /// Despawns this machine's own sword, then Clear zeroes MyEntityId and empties both the
        /// tracked entity and the pending map. Without Fusion or an adopted id, it only zeroes the
        /// id.
        /// </summary>
        internal static void Despawn()
        {
            if (!FusionLoaded || !HasMyEntity) { MyEntityId = 0; return; }
            try { FusionImpl.Despawn(MyEntityId); }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fusion despawn: " + (e == null ? null : e.ToString())); }
            Clear();
        }

        /// <summary>
        /// Whether this machine currently simulates the sword.
        ///
        /// Returns true until registered, in which case the sword is still local and belongs to us by
        /// definition.
        /// </summary>
        internal static bool IsOwner()
        {
            if (!InServer || !HasMyEntity) return true;
            // Errors also count as ownership, so a failing query never takes local control away.
            try { return FusionImpl.IsOwner(); }
            catch { return true; }
        }

        /// <summary>Who owns the sword right now: 255 when unknown, otherwise a player small id.</summary>
        internal static int OwnerId()
        {
            if (!InServer || !HasMyEntity) return 255;
            try { return FusionImpl.OwnerId(); }
            catch { return 255; }
        }

        internal static void TakeOwnership()
        {
            // Does nothing until joined and adopted. FusionImpl also skips the request when this
            // machine already owns the entity.
            if (!InServer || !HasMyEntity) return;
            try { FusionImpl.TakeOwnership(); }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fusion take ownership: " + (e == null ? null : e.ToString())); }
        }

        /// <summary>
        /// Reports the sword as gone only when in a server with an adopted id and the tracked
        /// entity is missing, destroyed or unregistered. In every other case, including errors, it
        /// says not gone with an empty reason.
        /// </summary>
        internal static bool EntityGone(out string why)
        {
            why = "";
            if (!InServer || !HasMyEntity) return false;
            try { return FusionImpl.EntityGone(out why); }
            catch { return false; }
        }
    }

    /// <summary>
    /// LabFusion calls, kept in their own type so the methods can carry NoInlining. Without that the
    /// JIT could inline a call into FusionSword and resolve LabFusion where it is not loaded.
    /// </summary>
    internal static class FusionImpl
    {
        /// <summary>
        /// The one entity this machine tracks as its own sword. Only SetMine sets it and only
        /// ClearEntity clears it.
        /// </summary>
        private static NetworkEntity _entity;
        // spawns still waiting for their entity
        private static readonly Dictionary<ushort, NetworkEntity> _pending = new Dictionary<ushort, NetworkEntity>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool HasServer() => NetworkInfo.HasServer;

        /// <summary>True once the local player has been assigned its network id.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool HasLocalId() => PlayerIDManager.LocalID != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static byte LocalSmallId() => PlayerIDManager.LocalSmallID;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ClearEntity()
        {
            _entity = null;
            _pending.Clear();
        }

        /// <summary>
        /// Makes the same spawn request as RailNetFxImpl.Spawn, but the callback also stores the
        /// entity under its id in _pending and logs whether this machine owns it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Spawn(string barcode, Vector3 pos, Quaternion rot,
            Action<GameObject, ushort> onSpawned)
        {
            var spawnable = new Spawnable
            {
                crateRef = new SpawnableCrateReference(barcode),
                policyData = null
            };
            AssetSpawner.Register(spawnable);

            NetworkAssetSpawner.Spawn(new NetworkAssetSpawner.SpawnRequestInfo
            {
                Spawnable = spawnable,
                Position = pos,
                Rotation = rot,
                SpawnEffect = false,
                SpawnCallback = cb =>
                {
                    try
                    {
                        ushort nid = cb.Entity != null ? cb.Entity.ID : (ushort)0;
                        // keep the entity keyed by id until SetMine picks it up
                        if (cb.Entity != null) _pending[nid] = cb.Entity;
                        Melon<DalvanixMod>.Logger.Msg("[fusion] sword spawned id=" + nid
                            + " owner=" + (cb.Entity != null && cb.Entity.IsOwner));
                        onSpawned?.Invoke(cb.Spawned, nid);
                    }
                    catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fusion spawn callback: " + (e == null ? null : e.ToString())); }
                }
            });
        }

        /// <summary>
        /// Takes the entry out of _pending whether or not it was found, so each pending entity is
        /// adopted at most once. Example: the callback stores id 37, and Adopt(37) sets _entity and
        /// removes the entry. A second Adopt(37) finds nothing and sets _entity to null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetMine(ushort id)
        {
            _entity = _pending.TryGetValue(id, out var e) ? e : null;
            _pending.Remove(id);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Forget(ushort id) => _pending.Remove(id);

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Despawn(ushort id)
        {
            NetworkAssetSpawner.Despawn(new NetworkAssetSpawner.DespawnRequestInfo { EntityID = id, DespawnEffect = false });
        }

        /// <summary>The small id that owns the sword, or 255 when there is no entity or owner.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int OwnerId()
        {
            if (_entity == null || _entity.OwnerID == null) return 255;
            return _entity.OwnerID.SmallID;
        }

        /// <summary>
        /// A null entity counts as owned, consistent with FusionSword.IsOwner treating an
        /// unregistered sword as local.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsOwner() => _entity == null || _entity.IsOwner;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void TakeOwnership()
        {
            // Repeated calls only reach NetworkEntityManager while another player owns the entity.
            if (_entity == null || _entity.IsOwner) return;
            NetworkEntityManager.TakeOwnership(_entity);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool EntityGone(out string why)
        {
            // The checks run in order, so why names the first failing condition.
            if (_entity == null) { why = "no entity"; return true; }
            if (_entity.IsDestroyed) { why = "destroyed"; return true; }
            if (!_entity.IsRegistered) { why = "unregistered"; return true; }
            why = ""; return false;
        }
    }

    /// <summary>
    /// Replication of the sword's held-ness. Fusion carries the blade's transform, but not whether it
    /// is holstered, so every owner sends that state and every other client applies it to its copy.
    /// </summary>
    internal static partial class FusionSwordNet
    {
        /// <summary>
        /// Last known state of another player's sword, keyed in Remote by entity id. Solid and
        /// Applied decide which colliders OnLevelUnloaded turns back into solid ones.
        /// </summary>
        internal class RemoteSword
        {
            public bool Holstered;
            /// <summary>
            /// Time.time of the latest state message, or 0 on a fresh entry. OnState treats 0 as a
            /// change, so the first message for an id is always logged.
            /// </summary>
            public float LastMsg;
            public GameObject Go;
            public Collider[] Solid;
            public bool Applied;           // have we ever applied a holstered state
            public byte Sender;            // small id of whoever sent this blade's state, 255 = host
        }

        /// <summary>
        /// OnState creates the entries. Update drops them after StateTimeout seconds of silence or
        /// when out of a server, and OnLevelUnloaded drops them all.
        /// </summary>
        internal static readonly Dictionary<ushort, RemoteSword> Remote = new Dictionary<ushort, RemoteSword>();

        private static bool _registered;
        /// <summary>
        /// Caps registration at three attempts, after which TryRegister stops trying for the
        /// session.
        /// </summary>
        private static int _tries;
        // a sword that has been silent this long is no longer being held, regardless of what we last read
        private const float StateTimeout = 5f;
        /// <summary>
        /// Throttles Update to one pass every 0.5 seconds.
        /// </summary>
        private static float _nextUpdate;

        /// <summary>Registers the module handler and the ownership validator once Fusion is usable.</summary>
        internal static void TryRegister()
        {
            // Also gated on FusionLoaded, so no LabFusion type is touched when Fusion is absent.
            if (_registered || _tries >= 3 || !FusionSword.FusionLoaded) return;
            _tries++;
            try
            {
                FusionSwordNetImpl.Register();
                _registered = true;
                Melon<DalvanixMod>.Logger.Msg("[fusion] sword state handler + ownership validator registered");
            }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fusion sword net register: " + (e == null ? null : e.ToString())); }
        }

        /// <summary>Sends this sword's current held-ness, reliably, to the other clients.</summary>
        internal static void SendState(ushort id, bool holstered)
        {
            // Nothing is sent outside a joined server or for id 0. The handler is also registered
            // lazily here, in case it wasn't registered before the first send.
            if (!FusionSword.InServer || id == 0) return;
            TryRegister();
            try { FusionSwordNetImpl.Send(id, holstered); }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fusion sword state send: " + (e == null ? null : e.ToString())); }
        }

        /// <summary>Inbound. sender is the small id of whoever sent the state; 255 stands in for the host.</summary>
        internal static void OnState(ushort id, bool holstered, byte sender)
        {
            // States for our own sword are dropped, so Remote only ever holds other players'
            // swords.
            if (id == 0 || id == FusionSword.MyEntityId) return;
            if (!Remote.TryGetValue(id, out var r)) { r = new RemoteSword(); Remote[id] = r; }
            // Example: the first message for id 12 says holstered=false. The new entry already has
            // Holstered=false, but LastMsg is 0, so changed is still true.
            bool changed = r.Holstered != holstered || r.LastMsg <= 0f;
            r.Holstered = holstered;
            r.LastMsg = Time.time;
            r.Sender = sender;
            if (changed && Dropkick.DebugLog.Value)
                Melon<DalvanixMod>.Logger.Msg("[fusion] remote sword id=" + id + " from player " + sender + " holstered=" + holstered);
            // Applied immediately, not only on the next throttled Update.
            Apply(id, r);
        }

        /// <summary>
        /// Whether this sword's ownership may be taken. Every client derives the same answer from the
        /// holstered state it was sent: a holstered sword with a recent state message is refused, anything
        /// else (our own sword, an unknown one, a drawn or silent one) is allowed.
        /// </summary>
        internal static bool AllowOwnershipTake(ushort id)
        {
            if (id == 0 || id == FusionSword.MyEntityId) return true;
            if (!Remote.TryGetValue(id, out var r)) return true;
            // Example: holstered=true arrives at t=100. A take request at t=103 is refused, but
            // one at t=105.1 is allowed because 5.1 exceeds StateTimeout.
            if (!r.Holstered || Time.time - r.LastMsg > StateTimeout) return true;
            return false;
        }

        /// <summary>Applied continuously rather than once, so the state comes back if the sword's object
        /// changes.</summary>
        internal static void Update()
        {
            // Returns at once when there are no remote swords, so the per-frame cost is nil until
            // a state arrives.
            if (Remote.Count == 0 || Time.time < _nextUpdate) return;
            _nextUpdate = Time.time + 0.5f;
            // Stale ids are collected and removed after the loop, because Remote can't be modified
            // while it is being enumerated.
            var stale = new List<ushort>();
            foreach (var kv in Remote)
            {
                var r = kv.Value;
                // Leaving a server also counts as stale, so every remote sword is unholstered and
                // forgotten.
                if (Time.time - r.LastMsg > StateTimeout || !FusionSword.InServer)
                {
                    // nobody has said anything about this sword recently, so do not leave it holstered
                    // forever on the strength of one message that might have been lost
                    r.Holstered = false;
                    // The false state is applied before the entry is removed, because nothing
                    // applies states for this id once it is gone.
                    try { Apply(kv.Key, r); } catch { }
                    stale.Add(kv.Key);
                    continue;
                }
                try { Apply(kv.Key, r); } catch { }
            }
            foreach (ushort k in stale) Remote.Remove(k);
        }

        /// <summary>Called from the level-unload path. The sword entities do not survive a scene change,
        /// so the states do not either; colliders that were made triggers are put back first.</summary>
        internal static void OnLevelUnloaded()
        {
            // Only entries that were applied and have a Solid array are touched. Destroyed
            // colliders are skipped by the null check and the per-collider try.
            foreach (var kv in Remote)
            {
                var r = kv.Value;
                if (r.Solid == null || !r.Applied) continue;
                foreach (var c in r.Solid) { try { if (c != null) c.isTrigger = false; } catch { } }
            }
            Remote.Clear();
        }
    }

    /// <summary>LabFusion message APIs, isolated for MethodImpl(NoInlining): same reason as
    /// RailNetFxImpl and FusionImpl.</summary>
    internal static class FusionSwordNetImpl
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            // Adds the message handler and adds the validator to NetworkEntityManager's
            // ownership-transfer validators. After the first success, FusionSwordNet.TryRegister's
            // flag keeps this from running again.
            ModuleMessageManager.RegisterHandler<SwordStateMessage>();
            NetworkEntityManager.OwnershipTransferValidators.Register(new SwordOwnershipValidator());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Send(ushort id, bool holstered)
        {
            // Routed reliably to the other clients only. OnState would drop the sender's own id
            // anyway, through its MyEntityId check.
            MessageRelay.RelayModule<SwordStateMessage, SwordStateData>(new SwordStateData
            {
                Id = id,
                Holstered = holstered
            }, CommonMessageRoutes.ReliableToOtherClients);
        }

        /// <summary>
        /// Looks the id up among Fusion's registered entities and returns the Marrow entity's
        /// GameObject. It returns null when the id isn't registered or has no Marrow extender.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static GameObject FindGameObject(ushort id)
        {
            var e = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(id);
            if (e == null) return null;
            var marrow = e.GetExtender<IMarrowEntityExtender>();
            if (marrow == null || marrow.MarrowEntity == null) return null;
            return marrow.MarrowEntity.gameObject;
        }
    }

    /// <summary>The payload.</summary>
    public class SwordStateData : LabFusion.Network.Serialization.INetSerializable
    {
        public ushort Id;
        public bool Holstered;
        /// <summary>
        /// 2 bytes for the ushort Id plus 1 for the bool, matching the two fields Serialize writes.
        /// </summary>
        public int? GetSize() => 3;

        /// <summary>
        /// Field order is the wire order, Id then Holstered, and GetSize must stay in step with it.
        /// </summary>
        public void Serialize(LabFusion.Network.Serialization.INetSerializer serializer)
        {
            serializer.SerializeValue(ref Id);
            serializer.SerializeValue(ref Holstered);
        }
    }

    public class SwordStateMessage : LabFusion.SDK.Modules.ModuleMessageHandler
    {
        protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage received)
        {
            // Unreadable data is ignored. A sender that can't be read falls back to 255, the same
            // value OnState's callers and logs use for the host.
            var data = received.ReadData<SwordStateData>();
            if (data == null) return;
            byte sender = 255;
            try { if (received.Sender.HasValue) sender = received.Sender.Value; } catch { }
            FusionSwordNet.OnState(data.Id, data.Holstered, sender);
        }
    }

    /// <summary>
    /// Stops ownership taking a sword away while it is holstered. The answer comes from the sword's own
    /// state, received from its owner, so every client computes the same thing.
    /// </summary>
    public class SwordOwnershipValidator : LabFusion.Entities.IEntityValidator
    {
        /// <summary>
        /// Any error or a null entity allows the transfer, so the only refusal is a known, recently
        /// reported, holstered sword.
        /// </summary>
        public bool Validate(LabFusion.Entities.NetworkEntity entity, LabFusion.Player.PlayerID player)
        {
            try
            {
                if (entity == null) return true;
                return FusionSwordNet.AllowOwnershipTake(entity.ID);
            }
            catch { return true; }
        }
    }
}
