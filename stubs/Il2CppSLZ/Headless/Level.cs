// Stand-in for the host game's level (harness, not game API): loads a level with the player's rig,
// places enemies, props and crates, runs the plain per-frame model (floor, rig poses, puppets, hands,
// held objects, one-frame controller edges) and unloads, raising the hooks the helper library forwards.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using UnityEngine.Headless;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace Il2CppSLZ.Headless
{
    public static class Level
    {
        public const float FloorY = 0f;

        private static readonly List<RigManager> Rigs = new List<RigManager>();
        private static readonly List<AIBrain> Enemies = new List<AIBrain>();
        private static bool _loaded;
        private static int _enemyCount, _rigCount;

        static Level()
        {
            Engine.FrameStarted += SyncAll;
            Engine.FixedStepped += OnFixedStepped;
            Engine.FrameEnded += BaseController.ClearEdges;
        }

        public static RigManager Player { get; private set; }
        public static event Action Unloaded;
        public static event Action<Avatar> AvatarSwapped;
        // Harness: every crate placed (the multiplayer stand-in syncs it as an entity).
        public static event Action<GameObject> CrateSpawned;

        // Harness: one line per game event ("[game] ..."), also raised as Logged.
        public static readonly List<string> Log = new List<string>();
        public static event Action<string> Logged;

        public static RigManager Load(string avatarName)
        {
            Unload();
            _loaded = true;
            Player = Build.Rig("Player", avatarName, Vector3.zero);
            Rigs.Add(Player);
            Note("level loaded, player avatar " + avatarName);
            Player.SwapAvatar(Player.avatar);
            return Player;
        }

        public static void Unload()
        {
            if (!_loaded) return;
            _loaded = false;
            foreach (var go in Engine.SceneObjects.Where(g => g.transform.parent == null).ToList())
                if (go != null) Engine.DestroyImmediate(go);
            Rigs.Clear();
            Enemies.Clear();
            Player = null;
            CylinderGrip.Forget();
            Note("level unloaded");
            Unloaded?.Invoke();
        }

        // Another rig (another player's body); its stats are computed, no swap hook is raised.
        public static RigManager SpawnRig(string avatarName, Vector3 at)
        {
            var rm = Build.Rig("Rig " + (++_rigCount), avatarName, at);
            Rigs.Add(rm);
            rm.SwapAvatar(rm.avatar);
            return rm;
        }

        public static AIBrain SpawnEnemy(Vector3 at)
        {
            var brain = Build.Enemy("Enemy " + (++_enemyCount), at);
            Enemies.Add(brain);
            Note("enemy " + brain.gameObject.name + " at " + Fmt(at));
            return brain;
        }

        public static GameObject SpawnProp(Vector3 at)
        {
            var go = Build.Prop(at);
            Note("prop " + go.name + " at " + Fmt(at));
            return go;
        }

        // Builds the crate's placeholder with a Poolee naming its crate; null for an unknown barcode.
        public static GameObject SpawnCrate(string barcode, Vector3 pos, Quaternion rot)
        {
            if (!Crates.TryBuild(barcode, out GameObject go, out string title))
            {
                Note("no crate " + barcode);
                return null;
            }
            go.transform.SetPositionAndRotation(pos, rot);
            var poolee = go.GetComponent<Poolee>() ?? go.AddComponent<Poolee>();
            poolee.SpawnableCrate = new SpawnableCrate { Barcode = new Barcode(barcode), Title = title };
            if (go.GetComponent<MarrowEntity>() == null) go.AddComponent<MarrowEntity>();
            Note("spawned " + barcode + " as " + go.name + " at " + Fmt(pos));
            CrateSpawned?.Invoke(go);
            return go;
        }

        // Harness: a fresh avatar (not on any rig yet), for RigManager.SwapAvatar.
        public static Avatar MakeAvatar(string avatarName) => Build.NewAvatar(avatarName);

        internal static void RaiseAvatarSwapped(Avatar a) => AvatarSwapped?.Invoke(a);

        internal static void Note(string s)
        {
            string line = "[game] " + s;
            Log.Add(line);
            Logged?.Invoke(line);
        }

        internal static string F(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);
        public static string Fmt(Vector3 v) => "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";
        internal static string Fmt(Attack a) => a == null ? "no attack" : a.attackType + " " + F(a.damage);

        // ---- per frame ----

        private static void OnFixedStepped()
        {
            Floor();
            Rigs.RemoveAll(r => r == null);
            foreach (var rm in Rigs) if (rm.gameObject.activeInHierarchy && rm.physicsRig != null) rm.physicsRig.Step();
            Enemies.RemoveAll(e => e == null);
            foreach (var e in Enemies)
                if (e.gameObject.activeInHierarchy && e.puppetMaster != null) e.puppetMaster.Step(Time.fixedDeltaTime);
            SyncAll();
        }

        // Nothing falls through y = 0; a body on the floor stops falling and slides to a halt.
        private static void Floor()
        {
            float keep = Mathf.Clamp01(1f - 8f * Time.fixedDeltaTime);
            foreach (var go in Engine.SceneObjects)
            {
                var rb = go.GetComponent<Rigidbody>();
                if (rb == null || rb.isKinematic || !go.activeInHierarchy) continue;
                Vector3 p = go.transform.position;
                if (p.y >= FloorY) continue;
                p.y = FloorY;
                go.transform.position = p;
                Vector3 v = rb.velocity;
                rb.velocity = new Vector3(v.x * keep, Mathf.Max(0f, v.y), v.z * keep);
            }
        }

        private static void SyncAll()
        {
            Rigs.RemoveAll(r => r == null);
            foreach (var rm in Rigs) if (rm.physicsRig != null) rm.physicsRig.Sync();
        }
    }

    // The content packs' crates: barcode -> title and a builder for a placeholder object.
    public static class Crates
    {
        private static readonly Dictionary<string, (string title, Func<GameObject> build)> Map =
            new Dictionary<string, (string, Func<GameObject>)>();

        static Crates() { Build.RegisterPlaceholders(); }

        public static void Register(string barcode, string title, Func<GameObject> build) => Map[barcode] = (title, build);
        public static bool Exists(string barcode) => barcode != null && Map.ContainsKey(barcode);

        internal static bool TryBuild(string barcode, out GameObject go, out string title)
        {
            go = null; title = null;
            if (!Exists(barcode)) return false;
            (title, var build) = Map[barcode];
            go = build();
            return go != null;
        }
    }
}
