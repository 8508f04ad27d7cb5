// Stand-in for the multiplayer library's synced entities: network entity ids and owners, the id
// registry, ownership transfer with its validators, the marrow-entity and NPC extenders, and the
// network asset spawner that spawns crates as entities (through the host game stand-in's crate
// registry) and despawns them.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Headless;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using LabFusion.Entities;
using LabFusion.Network;
using UnityEngine;
using PlayerID = LabFusion.Player.PlayerID;
using PlayerIDManager = LabFusion.Player.PlayerIDManager;

namespace LabFusion.Entities
{
    public interface IMarrowEntityExtender
    {
        MarrowEntity MarrowEntity { get; }
    }

    public interface IEntityValidator
    {
        bool Validate(NetworkEntity entity, PlayerID player);
    }

    internal sealed class MarrowEntityExtender : IMarrowEntityExtender
    {
        internal MarrowEntityExtender(MarrowEntity entity) { MarrowEntity = entity; }
        public MarrowEntity MarrowEntity { get; }
    }

    public sealed class NetworkEntity
    {
        private readonly List<object> _extenders = new List<object>();
        private bool _destroyed;

        internal NetworkEntity(ushort id, PlayerID owner, GameObject go, string name)
        {
            ID = id;
            OwnerID = owner;
            GameObject = go;
            Name = name;
        }

        public ushort ID { get; }
        public PlayerID OwnerID { get; internal set; }

        public bool IsOwner
        {
            get
            {
                PlayerID local = PlayerIDManager.LocalID;
                return local != null && OwnerID != null && OwnerID.SmallID == local.SmallID;
            }
        }

        // Destroyed by a despawn, or its object is gone (destroyed locally, level unloaded).
        public bool IsDestroyed { get { return _destroyed || GameObject == null; } }
        public bool IsRegistered { get { return Registered && !IsDestroyed; } }

        public T GetExtender<T>() where T : class
        {
            foreach (object x in _extenders)
                if (x is T t) return t;
            return null;
        }

        internal GameObject GameObject { get; }
        internal string Name { get; }
        internal bool Registered { get; set; }
        internal void AddExtender(object x) { _extenders.Add(x); }
        internal void MarkDestroyed() { _destroyed = true; Registered = false; }

        public override string ToString() { return "entity " + ID + " (" + Name + ")"; }
    }

    public sealed class EntityIDList
    {
        private readonly Dictionary<ushort, NetworkEntity> _byId = new Dictionary<ushort, NetworkEntity>();
        private ushort _next = 1;

        public NetworkEntity GetEntity(ushort id)
        {
            return _byId.TryGetValue(id, out var e) && e.IsRegistered ? e : null;
        }

        internal NetworkEntity Create(PlayerID owner, GameObject go, string name)
        {
            if (_next == 0) _next = 1; // 0 means "no entity"
            var e = new NetworkEntity(_next++, owner, go, name) { Registered = true };
            _byId[e.ID] = e;
            return e;
        }

        internal void Remove(NetworkEntity e)
        {
            if (e == null) return;
            e.MarkDestroyed();
            _byId.Remove(e.ID);
        }

        internal IEnumerable<NetworkEntity> All { get { return new List<NetworkEntity>(_byId.Values); } }

        internal void Clear()
        {
            foreach (var e in _byId.Values) e.Registered = false;
            _byId.Clear();
        }
    }

    public sealed class EntityIDManager
    {
        public EntityIDList RegisteredEntities { get; } = new EntityIDList();
    }

    public sealed class EntityValidationList
    {
        private readonly List<IEntityValidator> _validators = new List<IEntityValidator>();

        public void Register(IEntityValidator validator)
        {
            if (validator != null) _validators.Add(validator);
        }

        internal int Count { get { return _validators.Count; } }

        // The first refusing validator, or null when all allow.
        internal IEntityValidator FirstRefusal(NetworkEntity entity, PlayerID player)
        {
            foreach (var v in _validators)
                if (!v.Validate(entity, player)) return v;
            return null;
        }
    }

    public static class NetworkEntityManager
    {
        public static EntityIDManager IDManager { get; } = new EntityIDManager();
        public static EntityValidationList OwnershipTransferValidators { get; } = new EntityValidationList();

        // The local player asks for ownership; granted at once unless a validator refuses.
        public static void TakeOwnership(NetworkEntity entity)
        {
            PlayerID local = PlayerIDManager.LocalID;
            if (entity == null || local == null || !NetworkInfo.HasServer) return;
            Transfer(entity, local);
        }

        // Moves ownership to player if the entity is registered and all validators allow.
        private static bool Transfer(NetworkEntity entity, PlayerID player)
        {
            string head = "[fusion] ownership of " + entity + " -> " + player;
            if (!entity.IsRegistered)
            {
                LabFusion.Headless.Server.Record(head + " refused (not registered)");
                return false;
            }
            if (entity.OwnerID != null && entity.OwnerID.SmallID == player.SmallID) return true;
            IEntityValidator refusal = OwnershipTransferValidators.FirstRefusal(entity, player);
            if (refusal != null)
            {
                LabFusion.Headless.Server.Record(head + " refused by " + refusal.GetType().Name);
                return false;
            }
            entity.OwnerID = player;
            LabFusion.Headless.Server.Record(head);
            return true;
        }
    }
}

namespace LabFusion.Marrow.Extenders
{
    // Component -> entity lookup for one kind of synced component.
    public sealed class EntityComponentCache<TComponent, TExtender>
        where TComponent : Component
        where TExtender : class
    {
        private readonly Dictionary<object, NetworkEntity> _map = new Dictionary<object, NetworkEntity>(ReferenceEqualityComparer.Instance);
        private readonly Func<TComponent, NetworkEntity> _firstSeen;

        internal EntityComponentCache(Func<TComponent, NetworkEntity> firstSeen) { _firstSeen = firstSeen; }

        public bool TryGet(TComponent component, out NetworkEntity entity)
        {
            entity = null;
            if (component == null) return false;
            if (_map.TryGetValue(component, out entity) && entity.IsRegistered) return true;
            _map.Remove(component);
            entity = _firstSeen != null ? _firstSeen(component) : null;
            if (entity == null) return false;
            _map[component] = entity;
            return true;
        }

        internal void Clear() { _map.Clear(); }
    }

    public sealed class PuppetMasterExtender
    {
        // In a server, an NPC seen for the first time becomes an entity owned by the other player
        // (the host of the NPCs), so the mod has to ask for ownership before it may damage it.
        public static readonly EntityComponentCache<PuppetMaster, PuppetMasterExtender> Cache =
            new EntityComponentCache<PuppetMaster, PuppetMasterExtender>(FirstSeen);

        internal PuppetMasterExtender(PuppetMaster pm) { Component = pm; }

        internal PuppetMaster Component { get; }

        private static NetworkEntity FirstSeen(PuppetMaster pm)
        {
            if (!NetworkInfo.HasServer || PlayerIDManager.LocalID == null) return null;
            PlayerID owner = LabFusion.Headless.Server.NpcOwner;
            if (owner == null) return null;
            GameObject go = pm.gameObject;
            var e = NetworkEntityManager.IDManager.RegisteredEntities.Create(owner, go, go.name);
            e.AddExtender(new PuppetMasterExtender(pm));
            MarrowEntity me = pm.GetComponentInParent<MarrowEntity>();
            if (me != null) e.AddExtender(new MarrowEntityExtender(me));
            LabFusion.Headless.Server.Record("[fusion] npc " + go.name + " synced as " + e + ", owner " + owner);
            return e;
        }
    }
}

namespace LabFusion.RPC
{
    public static class NetworkAssetSpawner
    {
        public struct SpawnRequestInfo
        {
            public Il2CppSLZ.Marrow.Data.Spawnable Spawnable;
            public Vector3 Position;
            public Quaternion Rotation;
            public bool SpawnEffect;
            public Action<SpawnCallbackInfo> SpawnCallback;
        }

        public struct SpawnCallbackInfo
        {
            public GameObject Spawned;
            public NetworkEntity Entity;
        }

        public struct DespawnRequestInfo
        {
            public ushort EntityID;
            public bool DespawnEffect;
        }

        // Spawns answer on the next frame, as a server round trip would.
        private static readonly List<SpawnRequestInfo> _pending = new List<SpawnRequestInfo>();
        // True while a crate is placed for a request here (it becomes the requester's entity).
        internal static bool Answering;

        static NetworkAssetSpawner()
        {
            UnityEngine.Headless.Engine.FrameStarted += Flush;
        }

        public static void Spawn(SpawnRequestInfo info)
        {
            // Only queues the request and sends nothing. In LabFusion, a spawn request goes to the
            // server, which spawns the crate for all players and then answers.
            _pending.Add(info);
        }

        internal static void Flush()
        {
            if (_pending.Count == 0) return;
            var batch = new List<SpawnRequestInfo>(_pending);
            _pending.Clear();
            foreach (var info in batch) Answer(info);
        }

        private static void Answer(SpawnRequestInfo info)
        {
            string barcode = LabFusion.Headless.Server.BarcodeOf(info.Spawnable);
            var cb = new SpawnCallbackInfo();
            PlayerID local = PlayerIDManager.LocalID;
            if (!NetworkInfo.HasServer || local == null)
                LabFusion.Headless.Server.Record("[fusion] spawn " + barcode + " failed: not in a server");
            else
            {
                Answering = true;
                GameObject go;
                try { go = string.IsNullOrEmpty(barcode) ? null : Level.SpawnCrate(barcode, info.Position, info.Rotation); }
                finally { Answering = false; }
                if (go == null)
                    LabFusion.Headless.Server.Record("[fusion] spawn " + barcode + " failed: unknown crate");
                else
                {
                    NetworkEntity e = NetworkEntityManager.IDManager.RegisteredEntities.Create(local, go, go.name);
                    MarrowEntity me = go.GetComponent<MarrowEntity>();
                    if (me == null) me = go.AddComponent<MarrowEntity>();
                    e.AddExtender(new MarrowEntityExtender(me));
                    cb.Spawned = go;
                    cb.Entity = e;
                    LabFusion.Headless.Server.Record("[fusion] spawn " + barcode + " -> " + e + " owner " + local);
                }
            }
            info.SpawnCallback?.Invoke(cb);
        }

        public static void Despawn(DespawnRequestInfo info)
        {
            NetworkEntity e = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(info.EntityID);
            if (e == null)
            {
                LabFusion.Headless.Server.Record("[fusion] despawn entity " + info.EntityID + ": no such entity");
                return;
            }
            GameObject go = e.GameObject;
            NetworkEntityManager.IDManager.RegisteredEntities.Remove(e);
            if (go != null)
            {
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
            }
            LabFusion.Headless.Server.Record("[fusion] despawn " + e);
        }
    }
}
