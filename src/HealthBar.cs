/*
 * Keeps a networked bar object floating above the local player's head that shows health in eleven
 * steps (0..10), and a separate local-only bar that appears when the player looks up. Update reads
 * health every 0.2 s, works out the target pose, and asks for a new spawn whenever the level
 * changes or the current object is older than 5 s. The previous object stays in _old until the new
 * one arrives, so the bar never vanishes between swaps. FixedUpdate then steers both objects'
 * rigidbodies to that pose. A spawn that fails, or gets no answer within 4 s, pauses all spawning
 * for 30 s. Init must run before BuildMenu or Update, since both read the preference entries.
 */
using System.Collections.Generic;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace Dalvanix
{
    // Health bar above your head, spawned as a networked object by health level (0..10)
    // so other players see it. Its renderers are hidden on your side.
    // Looking up shows a separate local bar on your own screen only.
    internal static class HealthBar
    {
        internal static MelonPreferences_Category Cat;
        internal static MelonPreferences_Entry<bool> Enabled;
        internal static MelonPreferences_Entry<float> Height;
        internal static MelonPreferences_Entry<bool> LookUpShow;
        internal static MelonPreferences_Entry<float> LookUpAngle;
        internal static MelonPreferences_Entry<float> LocalHeight;

        /// <summary>
        /// The barcode is this prefix plus level × 10, so level 7 spawns "...dalvanixHealthBar70"
        /// and level 0 ends in "0".
        /// </summary>
        private const string Prefix = "dalvanix.ralroLin.Spawnable.dalvanixHealthBar";
        /// <summary>
        /// Seconds after which the current object is replaced even if the level has not changed.
        /// </summary>
        private const float Respawn = 5f;
        private const float CheckInterval = 0.2f;
        private const float SpawnTimeout = 4f;
        private const float FailPause = 30f;

        /// <summary>
        /// One spawn request and its result. Requested is true from Spawn until the callback or the
        /// timeout. Dead marks it as killed, so a callback that arrives late despawns the object at
        /// once.
        /// </summary>
        private class NetObj
        {
            public ushort Id; public GameObject Go; public Rigidbody Rb;
            public int Level; public float SpawnTime;
            public bool Requested, Dead;
            /// <summary>
            /// Renderers this code turned off on arrival, kept so exactly these are turned back on
            /// before despawn.
            /// </summary>
            public readonly List<Renderer> HiddenR = new List<Renderer>();
        }
        /// <summary>
        /// _cur is the newest request. _old is the previous live object, kept until _cur's object
        /// exists.
        /// </summary>
        private static NetObj _cur, _old;
        private static float _nextCheck;
        private static bool _loggedFail;
        /// <summary>
        /// Target position, written by Update and read by Drive in FixedUpdate.
        /// </summary>
        private static Vector3 _pos;

        // local bar layout (metres)
        private const float LBarLen = 0.6f;
        private const float LBarH = 0.07f;
        private const float LBarT = 0.02f;
        private static GameObject _lRoot;
        private static Transform _lFill, _lEmpty;

        internal static void Init()
        {
            Cat = MelonPreferences.CreateCategory("dalvanixHealthBar", "dalvanix TelleVo - Health bar");
            Enabled = Cat.CreateEntry("Enabled", true, display_name: "Health bar", description: "Multiplayer: show a health bar above your head to everyone (spawned from the mod.io pack v1.4.0+)");
            Height = Cat.CreateEntry("Height", 0.35f, display_name: "Height above head", description: "How high (m) above your head the health bar floats");
            LookUpShow = Cat.CreateEntry("LookUpShow", true, display_name: "Show mine when looking up", description: "Look up to see your own health bar (your screen only)");
            LookUpAngle = Cat.CreateEntry("LookUpAngle", 45f, display_name: "Look up angle", description: "How far (degrees) you must look up to see your own health bar");
            LocalHeight = Cat.CreateEntry("LocalHeight", 1f, display_name: "My bar height", description: "How high (m) above your head your own bar shows on your screen when looking up");
            Cat.SaveToFile(false);
        }

        private static void Save() { try { Cat.SaveToFile(false); } catch { } }
        /// <summary>
        /// Logs only when Dropkick's debug entry exists and is on. Logging errors are swallowed.
        /// </summary>
        private static void Log(string s) { try { if (Dropkick.DebugLog != null && Dropkick.DebugLog.Value) Melon<DalvanixMod>.Logger.Msg("[healthbar] " + s); } catch { } }

        internal static void BuildMenu(Page top)
        {
            var page = top.CreatePage("Health Bar", new Color(0.3f, 1f, 0.3f), 0);
            // Turning the bar off despawns the network objects at once instead of waiting for the
            // next disallowed Update.
            page.CreateBool("Health bar (multi)", Color.white, Enabled.Value, v => { Enabled.Value = v; Save(); if (!v) KillAll(); });
            // Slider values are rounded before saving, for example 0.35000002 becomes 0.35.
            page.CreateFloat("Height above head", Color.white, Height.Value, 0.05f, 0.1f, 1f, v => { Height.Value = (float)System.Math.Round(v, 2); Save(); });
            page.CreateBool("Show mine when looking up", Color.cyan, LookUpShow.Value, v => { LookUpShow.Value = v; Save(); if (!v) HideLocal(); });
            page.CreateFloat("Look up angle (deg)", Color.cyan, LookUpAngle.Value, 5f, 10f, 85f, v => { LookUpAngle.Value = (float)System.Math.Round(v, 1); Save(); });
            page.CreateFloat("My bar height (m)", Color.cyan, LocalHeight.Value, 0.1f, 0.3f, 3f, v => { LocalHeight.Value = (float)System.Math.Round(v, 2); Save(); });
        }

        /// <summary>
        /// Setting _level to -1 blocks spawning and hides the local bar until ReadLevel runs again.
        /// </summary>
        internal static void OnLevelUnloaded() { KillAll(); _level = -1; DestroyLocal(); }

        /// <summary>
        /// Also false during the failure pause set by CheckTimeout or a failed spawn callback.
        /// </summary>
        private static bool Allowed { get { return Enabled != null && Enabled.Value && FusionSword.InServer && Time.time >= _failUntil; } }

        internal static void Update()
        {
            Avatar avatar = null;
            try { avatar = BoneLib.Player.Avatar; } catch { }
            // Any frame that is not allowed tears everything down, rather than leaving a stale bar
            // in the world.
            if (!Allowed || !DalvanixMod.IsTarget(avatar))
            {
                KillAll(); _level = -1; HideLocal(); return;
            }
            Transform head = null;
            try { head = BoneLib.Player.Head; } catch { }
            if (head == null) { KillAll(); HideLocal(); return; }

            // Height is clamped to 0.05–2 m whatever the saved value is.
            _pos = head.position + Vector3.up * Mathf.Clamp(Height.Value, 0.05f, 2f);
            Vector3 fwdh = head.forward;
            fwdh.y = 0f;
            // Only the yaw is kept. When the player looks straight up, the flattened forward is
            // near zero, so identity is used in place of LookRotation of a zero vector.
            _rot = fwdh.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(fwdh.normalized) : Quaternion.identity;

            // Health is read at most every 0.2 s; between reads the cached _level is used.
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + CheckInterval;
                _level = ReadLevel();
            }

            UpdateLocal(head);
            // A level of -1 means there is no rig or the max health is not positive, so nothing is
            // spawned.
            if (_level < 0) return;

            // Timeouts run before the pause check, so a request that just timed out stops spawning
            // in this same frame.
            CheckTimeout(_cur);
            CheckTimeout(_old);
            if (Time.time < _failUntil) return;

            NetObj c = _cur;
            // Debounce: if the level changes less than 0.3 s after the last spawn, wait. For
            // example, level 7 spawned at t=10.0 and health at 6 by t=10.2 gives no spawn until
            // t≥10.3.
            if (c != null && !c.Dead && c.Level != _level && Time.time - c.SpawnTime < 0.3f) return;

            // A failed callback or a thrown Spawn leaves Go null with Requested cleared, which
            // also counts as needing a new spawn.
            if (c == null || c.Dead || c.Level != _level || (c.Go == null && !c.Requested) || (Time.time - c.SpawnTime > Respawn))
            {
                if (_old != null) Kill(_old);
                // Only one predecessor is kept. Any older _old is despawned, and a live _cur
                // becomes the new _old.
                _old = (c != null && !c.Dead) ? c : null;
                _cur = Spawn(_level);
            }
            // Once the replacement's object exists, the predecessor is no longer needed.
            if (_old != null && _cur != null && _cur.Go != null) { Kill(_old); _old = null; }
        }

        /// <summary>
        /// Maps the health fraction to 0..10. For example, 37/100 gives 3.7, which rounds to 4. For
        /// 3/100 the result 0.3 rounds to 0 but is raised to 1, so level 0 appears only at about
        /// zero health. Any exception gives -1.
        /// </summary>
        private static int ReadLevel()
        {
            try
            {
                var rig = BoneLib.Player.RigManager;
                if (rig == null || rig.health == null) return -1;
                float mx = rig.health.max_Health;
                float cur = rig.health.curr_Health;
                if (mx <= 0f) return -1;
                float frac = Mathf.Clamp01(cur / mx);
                int lv = Mathf.RoundToInt(frac * 10f);
                if (lv == 0 && frac > 0.001f) lv = 1;
                return lv;
            }
            catch { return -1; }
        }

        /// <summary>
        /// A request unanswered after SpawnTimeout is marked dead and starts the 30 s pause. The
        /// warning is logged once, because _loggedFail is never reset.
        /// </summary>
        private static void CheckTimeout(NetObj o)
        {
            if (o == null || !o.Requested || Time.time - o.SpawnTime < SpawnTimeout) return;
            o.Requested = false;
            o.Dead = true;
            _failUntil = Time.time + FailPause;
            if (!_loggedFail)
            {
                _loggedFail = true;
                Melon<DalvanixMod>.Logger.Warning("[healthbar] spawn got no answer in " + SpawnTimeout + "s (is the mod.io pack v1.4.0 installed?) - pausing " + FailPause + "s");
            }
        }

        internal static void FixedUpdate()
        {
            Drive(_cur);
            Drive(_old);
        }

        /// <summary>
        /// Sets the velocity that would carry the body onto _pos in one physics step. For example,
        /// 0.01 m off with dt 0.02 gives 0.5 m/s. The rotation delta becomes an angle and axis.
        /// Angles above 180° are turned negative to take the short way. A NaN or zero axis, as from
        /// an identity delta, gives zero spin.
        /// </summary>
        private static void Drive(NetObj o)
        {
            if (o == null || o.Rb == null || o.Go == null) return;
            try
            {
                if (!o.Go.activeInHierarchy) return;
                float dt = Mathf.Max(Time.fixedDeltaTime, 0.0001f);
                o.Rb.velocity = (_pos - o.Rb.position) / dt;
                Quaternion q = _rot * Quaternion.Inverse(o.Rb.rotation);
                q.ToAngleAxis(out float ang, out Vector3 ax);
                if (ang > 180f) ang -= 360f;
                o.Rb.angularVelocity = (float.IsNaN(ax.x) || ax.sqrMagnitude < 0.000001f) ? Vector3.zero : ax.normalized * (ang * Mathf.Deg2Rad / dt);
            }
            catch { }
        }

        /// <summary>
        /// Returns the request record at once; the callback fills it in later. The barcode suffix
        /// is level × 10, so level 3 asks for "...30".
        /// </summary>
        private static NetObj Spawn(int level)
        {
            NetObj o = new NetObj { Level = level, SpawnTime = Time.time, Requested = true };
            string barcode = Prefix + (level * 10).ToString();
            try
            {
                RailNetFxImpl.Spawn(barcode, _pos, _rot, (go, id) =>
                {
                    o.Requested = false;
                    if (go == null)
                    {
                        // A null object from the spawner starts the same pause as a timeout.
                        _failUntil = Time.time + FailPause;
                        if (!_loggedFail) { _loggedFail = true; Melon<DalvanixMod>.Logger.Warning("[healthbar] spawn failed: " + barcode + " (is the mod.io pack v1.4.0 installed?)"); }
                        return;
                    }
                    o.Id = id; o.Go = go;
                    try { o.Rb = go.GetComponent<Rigidbody>(); } catch { }
                    // Turns off the renderers on this side only, recording just those that were
                    // enabled.
                    try { foreach (var r in go.GetComponentsInChildren<Renderer>(true)) { if (r != null && r.enabled) { r.enabled = false; o.HiddenR.Add(r); } } } catch { }
                    // Killed while still pending, so the object is handed back as soon as it
                    // arrives.
                    if (o.Dead) Despawn(o);
                    Log("spawned " + barcode + " id=" + id);
                });
            }
            catch (System.Exception e) { o.Requested = false; Melon<DalvanixMod>.Logger.Error("healthbar spawn: " + e); }
            return o;
        }

        /// <summary>
        /// Objects still pending are only flagged here. The spawn callback despawns them on
        /// arrival.
        /// </summary>
        private static void Kill(NetObj o)
        {
            if (o == null) return;
            o.Dead = true;
            if (o.Go != null) Despawn(o);
        }

        private static void KillAll()
        {
            Kill(_cur); _cur = null;
            Kill(_old); _old = null;
        }

        /// <summary>
        /// Renderers are turned back on and motion is stopped before release. Only a nonzero id is
        /// passed to FusionSword.DespawnId.
        /// </summary>
        private static void Despawn(NetObj o)
        {
            if (o == null || o.Go == null) return;
            try { foreach (var r in o.HiddenR) { if (r != null) r.enabled = true; } } catch { }
            o.HiddenR.Clear();
            try { if (o.Rb != null) { o.Rb.velocity = Vector3.zero; o.Rb.angularVelocity = Vector3.zero; } } catch { }
            if (o.Id != 0) FusionSword.DespawnId(o.Id);
            o.Go = null; o.Rb = null; o.Id = 0;
        }

        // ---- MY health bar (your own screen) ----

        private static void UpdateLocal(Transform head)
        {
            if (LookUpShow == null || !LookUpShow.Value || _level < 0) { HideLocal(); return; }
            // The threshold is a sine, because head.forward is a unit vector whose y is the sine
            // of the pitch. At 45°, forward.y must reach about 0.707. The angle is clamped to
            // 5–89°.
            float minUp = Mathf.Sin(Mathf.Clamp(LookUpAngle.Value, 5f, 89f) * Mathf.Deg2Rad);
            if (head.forward.y < minUp) { HideLocal(); return; }
            if (!EnsureLocal()) return;
            try
            {
                if (!_lRoot.activeSelf) _lRoot.SetActive(true);
                Vector3 hp = head.position;
                Vector3 p = hp + Vector3.up * Mathf.Clamp(LocalHeight.Value, 0.2f, 5f);
                Vector3 dir = p - hp;
                // The bar's forward axis points straight up from the head, and its roll follows
                // head.up.
                Quaternion r = dir.sqrMagnitude > 0.000001f ? Quaternion.LookRotation(dir.normalized, head.up) : Quaternion.identity;
                _lRoot.transform.SetPositionAndRotation(p, r);
                // The layout is redone only when the level changes. EnsureLocal and DestroyLocal
                // reset _lLevel to -1 to force a layout of new cubes.
                if (_lLevel != _level)
                {
                    _lLevel = _level;
                    LayoutLocal(_level / 10f);
                }
            }
            catch (System.Exception e) { Melon<DalvanixMod>.Logger.Error("healthbar local: " + e); }
        }

        /// <summary>
        /// The fill is anchored on the left end and the empty part on the right. At f=0.7, fill is
        /// 0.42 m centred at -0.09 and empty is 0.18 m centred at 0.21; they meet at 0.12. A
        /// zero-length part is hidden, but its scale stays at least 0.001.
        /// </summary>
        private static void LayoutLocal(float f)
        {
            float z = -0.013f;
            float fillLen = LBarLen * f;
            float emptyLen = LBarLen - fillLen;
            if (_lFill != null)
            {
                _lFill.gameObject.SetActive(fillLen > 0.001f);
                _lFill.localPosition = new Vector3(-LBarLen * 0.5f + fillLen * 0.5f, 0f, z);
                _lFill.localScale = new Vector3(Mathf.Max(fillLen, 0.001f), LBarH, 0.004f);
            }
            if (_lEmpty != null)
            {
                _lEmpty.gameObject.SetActive(emptyLen > 0.001f);
                _lEmpty.localPosition = new Vector3(LBarLen * 0.5f - emptyLen * 0.5f, 0f, z);
                _lEmpty.localScale = new Vector3(Mathf.Max(emptyLen, 0.001f), LBarH, 0.004f);
            }
        }

        /// <summary>
        /// Relies on Unity's null check. DestroyLocal first clears leftover materials and
        /// references, for example after the root was destroyed elsewhere.
        /// </summary>
        private static bool EnsureLocal()
        {
            try { if (_lRoot != null) return true; } catch { }
            DestroyLocal();
            try
            {
                _lRoot = new GameObject("dalvanix_MyHealthBar");
                Transform edge = LocalCube("Edge", LEdge);
                edge.localPosition = Vector3.zero;
                // The edge is slightly larger than the 0.6 × 0.07 bar, so it shows as a dark
                // border behind it.
                edge.localScale = new Vector3(0.62f, 0.09f, LBarT);
                _lEmpty = LocalCube("Empty", LRed);
                _lFill = LocalCube("Fill", LGreen);
                _lLevel = -1;
                return true;
            }
            catch (System.Exception e) { Melon<DalvanixMod>.Logger.Error("healthbar local create: " + e); DestroyLocal(); return false; }
        }

        /// <summary>
        /// Builds a cube under _lRoot, so _lRoot must already exist. The collider is removed so the
        /// bar touches nothing. FxMaterials materials are tracked in _lMats for destruction.
        /// </summary>
        private static Transform LocalCube(string name, Color c)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            try
            {
                var col = go.GetComponent<Collider>();
                if (col != null) Object.Destroy(col);
            }
            catch { }
            go.transform.SetParent(_lRoot.transform, false);
            Renderer r = go.GetComponent<Renderer>();
            Material mat = FxMaterials.New();
            if (mat != null)
            {
                FxMaterials.SetColor(mat, c, 1f);
                r.sharedMaterial = mat;
                _lMats.Add(mat);
            }
            else
            {
                try { r.material.color = c; } catch { }
            }
            try
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            catch { }
            return go.transform;
        }

        /// <summary>
        /// Only deactivates the bar; its objects are kept for reuse.
        /// </summary>
        private static void HideLocal()
        {
            try { if (_lRoot != null && _lRoot.activeSelf) _lRoot.SetActive(false); } catch { }
        }

        private static void DestroyLocal()
        {
            try { if (_lRoot != null) Object.Destroy(_lRoot); } catch { }
            foreach (var mat in _lMats)
            {
                try { if (mat != null) Object.Destroy(mat); } catch { }
            }
            _lMats.Clear();
            _lRoot = null;
            _lFill = null;
            _lEmpty = null;
            _lLevel = -1;
        }

        /// <summary>
        /// -1 means health is unknown. This blocks spawning and hides the local bar.
        /// </summary>
        private static int _level = -1;
        /// <summary>
        /// Starts in the past, so there is no pause at load.
        /// </summary>
        private static float _failUntil = -1f;
        private static Quaternion _rot = Quaternion.identity;
        private static readonly Color LGreen = new Color(0.15f, 0.9f, 0.2f, 1f);
        private static readonly Color LRed = new Color(0.75f, 0.08f, 0.06f, 1f);
        private static readonly Color LEdge = new Color(0.05f, 0.05f, 0.05f, 1f);
        private static readonly List<Material> _lMats = new List<Material>();
        private static int _lLevel = -1;
    }
}
