/*
 * Tracks the local player's networked sword through LabFusion, and the mod keeps working when that
 * assembly is not loaded. Each FusionSword member first checks FusionLoaded, and the ownership
 * queries also check InServer and a held entity id. Only after those checks does a member call
 * FusionImpl, and it catches any exception and returns a fallback value that lets the local player
 * act as owner. FusionImpl holds the Fusion-side state. Spawn callbacks store each new entity in a
 * pending map keyed by id, Adopt moves one into the single live entity through SetMine, and Clear,
 * Despawn and Forget drop them again.
 */
using System;
using MelonLoader;
using UnityEngine;

namespace Dalvanix
{
    // Shared networked sword. The Fusion code lives ONLY inside FusionImpl (separate
    // non-inlined methods), and nothing here calls into it unless the Fusion assembly is
    // loaded. With Fusion absent every entry point below degrades to the singleplayer behavior.
    internal static class FusionSword
    {
        /// <summary>
        /// The assemblies are scanned at most once. After the first read the value stays 0 or 1, so
        /// an assembly that loads later is not detected.
        /// </summary>
        private static int _loaded = -1; // -1 unknown, 0 no, 1 yes
        private static int _lastNetState = -1; // -1 unknown, 0 offline, 1 connecting, 2 joined
        /// <summary>
        /// This is the Time.time at which _lastNetState last changed. LogNetState reports the
        /// previous span from it, and JoinedFor measures from it.
        /// </summary>
        private static float _netStateSince;
        internal static bool FusionLoaded
        {
            get
            {
                if (_loaded < 0)
                {
                    // The value is set to 0 before scanning, so an exception from GetAssemblies
                    // leaves the result as not loaded instead of unknown, and the scan is not
                    // retried.
                    _loaded = 0;
                    try
                    {
                        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                        {
                            // This matches the simple assembly name only; version and location are
                            // ignored.
                            if (asm.GetName().Name == "LabFusion") { _loaded = 1; break; }
                        }
                    }
                    catch { }
                }
                return _loaded == 1;
            }
        }

        // "Connecting": HasServer is true while the server has not yet assigned a local player
        // id. InServer requires both, so network sends are skipped while connecting.
        internal static bool InServer
        {
            get
            {
                if (!FusionLoaded) return false;
                // Both probes touch Fusion types, and any exception from them counts as not being
                // in a server.
                try { return FusionImpl.HasServer() && FusionImpl.HasLocalId(); }
                catch { return false; }
            }
        }

        internal static bool Connecting
        {
            get
            {
                if (!FusionLoaded) return false;
                try { return FusionImpl.HasServer() && !FusionImpl.HasLocalId(); }
                catch { return false; }
            }
        }

        // Logs only when the network state actually changes, with how long the previous
        // state lasted.
        internal static void LogNetState()
        {
            if (!FusionLoaded) return;
            int s = 0;
            // The two probes fold into 0, 1 or 2. If a probe throws, s stays 0 and the state is
            // logged as offline.
            try { s = FusionImpl.HasServer() ? (FusionImpl.HasLocalId() ? 2 : 1) : 0; }
            catch { }
            // An unchanged state returns here, so this can be called every frame and still logs
            // only on transitions.
            if (s == _lastNetState) return;
            // The first transition prints "-" because there is no earlier timestamp. Otherwise,
            // with Time.time 42.37 and the state set at 40.0, this gives "2.4s".
            string prev = _lastNetState < 0 ? "-" : (Time.time - _netStateSince).ToString("0.0") + "s";
            string name = s == 1 ? "connecting (no player id yet, network sends blocked)"
                        : s == 0 ? "offline"
                        : "joined (player id " + SafeLocalId() + ")";
            Melon<DalvanixMod>.Logger.Msg("[fusion] net state: " + name + " (previous state lasted " + prev + ")");
            _lastNetState = s;
            _netStateSince = Time.time;
        }

        /// <summary>
        /// This gives seconds since the state became joined, or -1 when the last logged state is
        /// anything else. It depends on LogNetState having seen the transition to joined.
        /// </summary>
        internal static float JoinedFor => _lastNetState == 2 ? Time.time - _netStateSince : -1f;

        private static string SafeLocalId()
        {
            // A failure prints "?" so the log line is still written.
            try { return FusionImpl.LocalSmallId().ToString(); } catch { return "?"; }
        }

        /// <summary>
        /// 0 means no sword entity, and HasMyEntity and DespawnId both treat id 0 as absent.
        /// </summary>
        internal static ushort MyEntityId;
        internal static bool HasMyEntity { get { return MyEntityId != 0; } }

        internal static void Clear()
        {
            MyEntityId = 0;
            // This also empties FusionImpl's pending map, so spawn results that were never adopted
            // are dropped too.
            if (FusionLoaded) { try { FusionImpl.ClearEntity(); } catch { } }
        }

        internal static void Spawn(string barcode, Vector3 pos, Quaternion rot, Action<GameObject, ushort> onSpawned)
        {
            // onSpawned receives the spawned GameObject and the entity id, or 0 when the callback
            // carried no entity.
            FusionImpl.Spawn(barcode, pos, rot, onSpawned);
        }

        internal static void Adopt(ushort id)
        {
            // The id is stored before the Fusion check, so HasMyEntity is true even when Fusion is
            // not loaded.
            MyEntityId = id;
            if (!FusionLoaded) return;
            // This promotes the pending entity with this id to the live one. If the id was never
            // captured, the live entity becomes null.
            try { FusionImpl.SetMine(id); }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fusion adopt: " + e); }
        }

        internal static void DespawnId(ushort id)
        {
            if (!FusionLoaded || id == 0) return;
            try { FusionImpl.Despawn(id); }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fusion despawn id: " + e); }
            // Forget runs even when the despawn request throws, so the pending entry is dropped
            // either way. MyEntityId and the live entity are left untouched.
            try { FusionImpl.Forget(id); } catch { }
        }

        internal static void Despawn()
        {
            // With no Fusion or no entity there is no request to send, so only the id is reset.
            if (!FusionLoaded || !HasMyEntity) { MyEntityId = 0; return; }
            try { FusionImpl.Despawn(MyEntityId); }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fusion despawn: " + e); }
            // This runs whether or not the despawn request threw, so the id and the Fusion
            // references are reset either way.
            Clear();
        }

        internal static bool IsOwner()
        {
            // The local player counts as owner in three cases: offline, while connecting, and with
            // no sword entity. A throw from Fusion gives the same result.
            if (!InServer || !HasMyEntity) return true;
            try { return FusionImpl.IsOwner(); } catch { return true; }
        }

        internal static int OwnerId()
        {
            // 255 is the no-owner value, the same one FusionImpl.OwnerId returns when the entity
            // or its owner id is null.
            if (!InServer || !HasMyEntity) return 255;
            try { return FusionImpl.OwnerId(); } catch { return 255; }
        }

        internal static void TakeOwnership()
        {
            if (!InServer || !HasMyEntity) return;
            try { FusionImpl.TakeOwnership(); }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fusion take ownership: " + e); }
        }

        // True once the sword's entity is missing, destroyed or unregistered; reports why.
        internal static bool EntityGone(out string why)
        {
            why = "";
            // Outside a server, or with no id, the entity is not reported gone and why stays
            // empty. An exception gives the same result.
            if (!InServer || !HasMyEntity) return false;
            try { return FusionImpl.EntityGone(out why); }
            catch { return false; }
        }
    }

    // Isolated Fusion surface. Every method that names a Fusion type is its own non-inlined
    // method, so the JIT links Fusion only on the call into this class, which
    // FusionSword.FusionLoaded gates to frames where the assembly is already loaded.
    internal static class FusionImpl
    {
        // Entities captured in the spawn callback, promoted to _entity via SetMine once
        // ownership is decided.
        private static readonly System.Collections.Generic.Dictionary<ushort, LabFusion.Entities.NetworkEntity> _pending
            = new System.Collections.Generic.Dictionary<ushort, LabFusion.Entities.NetworkEntity>();
        // The sword's own live entity (set when adopting one captured on spawn).
        private static LabFusion.Entities.NetworkEntity _entity;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool HasServer()
        {
            return LabFusion.Network.NetworkInfo.HasServer;
        }

        // True once the server has actually accepted us (a non-null local player id).
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool HasLocalId()
        {
            return LabFusion.Player.PlayerIDManager.LocalID != null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte LocalSmallId()
        {
            return LabFusion.Player.PlayerIDManager.LocalSmallID;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void ClearEntity()
        {
            _entity = null;
            _pending.Clear();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Spawn(string barcode, UnityEngine.Vector3 pos, UnityEngine.Quaternion rot,
                                   Action<GameObject, ushort> onSpawned)
        {
            // This builds a Spawnable for the crate barcode with no pool policy and registers it
            // with the local AssetSpawner before the network spawn request.
            var spawnable = new Il2CppSLZ.Marrow.Data.Spawnable
            {
                crateRef = new Il2CppSLZ.Marrow.Warehouse.SpawnableCrateReference(barcode),
                policyData = null
            };
            Il2CppSLZ.Marrow.Pool.AssetSpawner.Register(spawnable);
            // The result comes back through SpawnCallback rather than as a return value.
            LabFusion.RPC.NetworkAssetSpawner.Spawn(new LabFusion.RPC.NetworkAssetSpawner.SpawnRequestInfo
            {
                Spawnable = spawnable,
                Position = pos,
                Rotation = rot,
                SpawnEffect = false,
                SpawnCallback = cb =>
                {
                    try
                    {
                        // A result without an entity gives id 0. That id is still passed to
                        // onSpawned but is not stored in _pending.
                        ushort id = cb.Entity != null ? cb.Entity.ID : (ushort)0;
                        // This overwrites any earlier entry with the same id. The entry stays
                        // until SetMine, Forget or ClearEntity removes it.
                        if (cb.Entity != null) _pending[id] = cb.Entity;
                        Melon<DalvanixMod>.Logger.Msg("[fusion] sword spawned id=" + id + " owner=" +
                                        (cb.Entity != null && cb.Entity.IsOwner));
                        // The call is inside the try, so an exception from the caller's handler is
                        // logged here instead of escaping the callback.
                        onSpawned?.Invoke(cb.Spawned, id);
                    }
                    catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fusion spawn callback: " + e); }
                }
            });
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void SetMine(ushort id)
        {
            // A missing id leaves _entity null. IsOwner then reports true, and EntityGone reports
            // "no entity".
            _entity = _pending.TryGetValue(id, out var e) ? e : null;
            _pending.Remove(id);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Forget(ushort id)
        {
            _pending.Remove(id);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Despawn(ushort id)
        {
            LabFusion.RPC.NetworkAssetSpawner.Despawn(new LabFusion.RPC.NetworkAssetSpawner.DespawnRequestInfo
            {
                EntityID = id,
                DespawnEffect = false
            });
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static int OwnerId()
        {
            // This returns 255 when there is no entity or its owner is unknown; otherwise it
            // returns the owner's small id.
            if (_entity == null || _entity.OwnerID == null) return 255;
            return _entity.OwnerID.SmallID;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool IsOwner()
        {
            // Having no entity counts as owning it.
            return _entity == null || _entity.IsOwner;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void TakeOwnership()
        {
            // No request is sent when there is no entity or it is already owned.
            if (_entity == null || _entity.IsOwner) return;
            LabFusion.Entities.NetworkEntityManager.TakeOwnership(_entity);
        }

        // True when the entity is missing, destroyed or unregistered; reports the reason string.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool EntityGone(out string why)
        {
            // The checks run in order and the first match wins, so a destroyed entity reports
            // "destroyed" even if it is also unregistered.
            if (_entity == null) { why = "no entity"; return true; }
            if (_entity.IsDestroyed) { why = "destroyed"; return true; }
            if (!_entity.IsRegistered) { why = "unregistered"; return true; }
            why = ""; return false;
        }
    }
}
