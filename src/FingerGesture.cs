/*
 * Shows a solid block along a tracked avatar's middle finger when that hand is ungripped with the
 * trigger partly pressed, and shares the gesture in multiplayer. Update rescans rigs on a timer
 * into _rigs and reads both controllers through Wants into the _myBits mask. For each tracked rig
 * it calls Apply, which builds or hides a child object that uses the cached cube mesh, and Place
 * then sizes and orients that object from Pose. Other players' masks arrive through OnRemote, and
 * SendIfNeeded relays ours through FusionFinger. For the local rig, NetUpdate also keeps one
 * networked spawned object per hand, and FixedUpdate steers it toward its target pose through its
 * Rigidbody.
 */
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace Dalvanix
{
    // Middle finger gesture: while a hand is NOT gripping (ungripped) but the
    // primary-button (trigger) axis is partly pressed in, a solid block is shown
    // along the avatar's middle finger.
    //   The end and inner points are weighted blends of the hand joints, the block
    //   runs along the axis between them, and its up vector is the hand up vector
    //   with its relation to the finger axis removed. Size is driven by |M3 - M1|,
    //   then multiplied by the user's Size setting.
    internal static class FingerGesture
    {
        internal static MelonPreferences_Category Cat;
        /// <summary>
        /// These entries are created in Init, and Update returns early until Enabled exists, so
        /// Init must run before anything else here.
        /// </summary>
        internal static MelonPreferences_Entry<bool> Enabled;
        internal static MelonPreferences_Entry<float> SizeMult;      // big block size multiplier (thickness)
        internal static MelonPreferences_Entry<float> TriggerMin;    // gesture shows from this trigger amount
        internal static MelonPreferences_Entry<float> TriggerMax;    // gesture hides at/above this trigger amount
        internal static MelonPreferences_Entry<bool> NetFinger;     // multiplayer: spawn the finger from the mod.io pack so players w/o the mod see it
        internal static MelonPreferences_Entry<string> Hands;       // which hand can make the gesture (FingerHands enum)
        /// <summary>
        /// Parsed copy of Hands, kept in step by Init and the menu enum so Update never parses the
        /// string.
        /// </summary>
        private static FingerHands _hands = FingerHands.Both;

        // Joint weights, in order: Hand, Index 1, Middle 1, Ring 1, Pinky 1, Thumb 1.
        private static readonly float[] EndW = new float[] { -0.01290f, -0.28334f, -0.03295f, 0.27764f, 0.53001f, 0.52155f };
        /// <summary>
        /// Both weight sets sum to about 1 (EndW: -0.01290 - 0.28334 - 0.03295 + 0.27764 + 0.53001
        /// + 0.52155 ≈ 1.0, and InnerW likewise), so each blend is an affine combination that moves
        /// with the hand instead of being pulled toward the world origin.
        /// </summary>
        private static readonly float[] InnerW = new float[] { 1.33269f, 0.06426f, -0.00438f, -0.08854f, -0.15968f, -0.14435f };

        /// <summary>
        /// Identifier passed to RailNetFxImpl.Spawn for the networked copy of the finger.
        /// </summary>
        private const string FingerBarcode = "dalvanix.ralroLin.Spawnable.dalvanixMiddleFinger";
        /// <summary>
        /// Seconds after which NetUpdate discards a networked object and spawns a fresh one while
        /// the gesture is still held.
        /// </summary>
        private const float NetRespawn = 5f;

        /// <summary>
        /// In Pose, BackInto, Out and Width are multiplied by len, the distance from Middle 1 to
        /// Middle 3, so the block scales with the avatar's hand.
        /// </summary>
        private const float BackInto = 0.60f;        // back face offset behind the blended end point
        private const float Out = 1.7f;              // tip extension beyond the end point into the air
        private const float Width = 0.8f;            // around the finger
        private const float ShowDelay = 0.12f;       // gesture must be held this long before it shows
        /// <summary>
        /// Seconds between Scan calls made from Update.
        /// </summary>
        private const float ScanInterval = 1.0f;
        /// <summary>
        /// While a nonzero mask stays unchanged, SendIfNeeded resends it this often.
        /// </summary>
        private const float ResendInterval = 3f;

        // Single UV used for every vertex of the block.
        private static readonly Vector2 SkinUV = new Vector2(0.168f, 0.754f);

        /// <summary>
        /// Keyed by the RigManager native pointer; Scan adds or replaces entries and
        /// OnLevelUnloaded clears them.
        /// </summary>
        private static readonly Dictionary<IntPtr, RigState> _rigs = new Dictionary<IntPtr, RigState>();
        private static float _nextScan;
        /// <summary>
        /// Time at which each hand's pose started matching, or -1 while it does not; only Wants
        /// changes these.
        /// </summary>
        private static float _wantSinceL = -1f, _wantSinceR = -1f;
        /// <summary>
        /// Built once by GetMesh and shared by every finger object.
        /// </summary>
        private static Mesh _mesh;

        /// <summary>
        /// Joints for one hand as found by FindHand, plus the block object built for it; Shown
        /// records whether SetShown last turned it on.
        /// </summary>
        private class HandState
        {
            public Transform Hand;
            public Transform I1, M1, M3, R1, P1, T1;
            public GameObject Finger;
            public bool Shown;
        }
        /// <summary>
        /// L or R is null when FindHand could not find every joint, and that hand is then skipped
        /// everywhere.
        /// </summary>
        private class RigState
        {
            public RigManager Rm;
            public Avatar Av;
            public HandState L, R;
            public Material Mat;
        }

        // ---- multiplayer: the finger comes from the mod.io pack object (same approach
        //      as the tail), so players without the mod still see it. Spawns the pack
        //      object whenever the gesture wants it (respawned every few seconds),
        //      follows the hand while held, despawns when released.
        private static byte _myBits;        // local: active finger gesture bits
        /// <summary>
        /// Last mask received per remote RigManager pointer; it stays until overwritten or the
        /// level unloads.
        /// </summary>
        private static readonly Dictionary<IntPtr, byte> _remoteBits = new Dictionary<IntPtr, byte>();
        /// <summary>
        /// Last mask passed to FusionFinger.Send; reset to 0 whenever the player is not in a
        /// server.
        /// </summary>
        private static byte _sentBits = 0;
        private static float _nextResend = 0f;
        /// <summary>
        /// Time SendIfNeeded first saw the current server session, or -1 when not in a server.
        /// </summary>
        private static float _joinedAt = -1f;
        private static bool _netLoggedFail;
        /// <summary>
        /// Index 0 is the left hand and 1 the right, matching the NetUpdate calls in Update.
        /// </summary>
        private static readonly NetObj[] _net = new NetObj[2];
        /// <summary>
        /// NetAllowed stays false until this time; a spawn callback with no object sets it 30
        /// seconds ahead.
        /// </summary>
        private static float _netFailUntil = -1f;
        private static bool _netTouched;
        /// <summary>
        /// One networked finger. Requested is true from the Spawn call until its callback runs,
        /// Dead marks it abandoned so a late callback despawns it, and Pos/Rot are the target
        /// FixedUpdate steers toward.
        /// </summary>
        private class NetObj
        {
            public ushort Id;
            public GameObject Go;
            public Rigidbody Rb;
            public Vector3 Pos;
            public Quaternion Rot;
            public float SpawnTime;
            public bool Requested;
            public bool Dead;
            public List<Renderer> HiddenR = new List<Renderer>();
        }

        private static bool NetAllowed
        {
            // True only when the NetFinger entry exists and is on, the player is in a server, and
            // no spawn-failure back-off is running.
            get { return NetFinger != null && NetFinger.Value && FusionSword.InServer && Time.time >= _netFailUntil; }
        }
        /// <summary>
        /// Same value as NetAllowed; SendIfNeeded uses it to send a 0 mask while the spawned object
        /// is in use.
        /// </summary>
        private static bool NetActive { get { return NetAllowed; } }

        /// <summary>
        /// Keeps slot i's networked object in step with want. It kills the object when the gesture
        /// is unwanted or not allowed; otherwise it computes the pose at size factor 1, without
        /// SizeMult, and updates the target.
        /// </summary>
        private static void NetUpdate(int i, HandState h, bool want)
        {
            _netTouched = true;
            if (h == null)
                return;
            if (!want || !NetAllowed)
            {
                NetKill(i);
                return;
            }
            Vector3 pos, size;
            Quaternion rot;
            // A degenerate hand, with coincident middle joints or equal blended points, leaves the
            // current object and its last target untouched.
            if (!Pose(h, 1f, out pos, out rot, out size))
                return;
            NetObj o = _net[i];
            // Respawns when there is no object, it was killed, its spawn finished without an
            // object, or it is older than NetRespawn; a request still waiting on its callback is
            // kept until that age.
            if (o == null || o.Dead || (o.Go == null && !o.Requested) || Time.time - o.SpawnTime > NetRespawn)
            {
                NetKill(i);
                o = NetSpawn(pos, rot);
                _net[i] = o;
            }
            o.Pos = pos;
            o.Rot = rot;
        }

        /// <summary>
        /// Returns at once with Requested set, and the callback fills in Id, Go and Rb later, so
        /// callers must expect Go to be null for a while.
        /// </summary>
        private static NetObj NetSpawn(Vector3 pos, Quaternion rot)
        {
            NetObj o = new NetObj { Pos = pos, Rot = rot, SpawnTime = Time.time, Requested = true };
            try
            {
                RailNetFxImpl.Spawn(FingerBarcode, pos, rot, (go, id) =>
                {
                    o.Requested = false;
                    if (go == null)
                    {
                        // pack object not installed / spawn failed - back off for a while
                        _netFailUntil = Time.time + 30f;
                        if (!_netLoggedFail) { _netLoggedFail = true; Melon<DalvanixMod>.Logger.Warning("[finger] net finger spawn failed (is the mod.io pack v1.3.0 installed?)"); }
                        return;
                    }
                    o.Id = id;
                    o.Go = go;
                    // If there is no Rigidbody, Rb stays null and FixedUpdate skips this object.
                    try { o.Rb = go.GetComponent<Rigidbody>(); } catch { }
                    try
                    {
                        // Turns off every enabled renderer of the spawned object on this client
                        // and records them, so NetDespawn can turn them back on before releasing
                        // it.
                        Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
                        for (int k = 0; k < rs.Length; k++)
                            if (rs[k] != null && rs[k].enabled) { rs[k].enabled = false; o.HiddenR.Add(rs[k]); }
                    }
                    catch { }
                    // If NetKill ran while the spawn was pending, the object arrives already
                    // abandoned and is despawned straight away.
                    if (o.Dead)
                        NetDespawn(o);
                    Log("net finger spawned id=" + id);
                });
            }
            catch (Exception e)
            {
                // A throwing Spawn leaves Go null and Requested false, so the next NetUpdate
                // replaces the object.
                o.Requested = false;
                Melon<DalvanixMod>.Logger.Error("finger net spawn: " + e);
            }
            return o;
        }

        /// <summary>
        /// Marks the object Dead before clearing the slot, so a spawn callback still in flight
        /// despawns whatever it receives.
        /// </summary>
        private static void NetKill(int i)
        {
            NetObj o = _net[i];
            if (o == null)
                return;
            o.Dead = true;
            if (o.Go != null)
                NetDespawn(o);
            _net[i] = null;
        }

        private static void NetKillAll()
        {
            NetKill(0);
            NetKill(1);
        }

        /// <summary>
        /// Restores the hidden renderers, stops the body, asks FusionSword to despawn by id when
        /// one was assigned, then drops all references; does nothing while Go is still unset.
        /// </summary>
        private static void NetDespawn(NetObj o)
        {
            if (o == null || o.Go == null)
                return;
            try
            {
                foreach (Renderer r in o.HiddenR)
                    if (r != null)
                        r.enabled = true;
            }
            catch { }
            o.HiddenR.Clear();
            try
            {
                if (o.Rb != null)
                {
                    o.Rb.velocity = Vector3.zero;
                    o.Rb.angularVelocity = Vector3.zero;
                }
            }
            catch { }
            if (o.Id != 0)
                FusionSword.DespawnId(o.Id);
            o.Go = null;
            o.Rb = null;
            o.Id = 0;
        }

        /// <summary>
        /// Moves each networked object toward its target by setting velocities that would close the
        /// gap in one physics step, instead of setting its position directly.
        /// </summary>
        internal static void FixedUpdate()
        {
            for (int i = 0; i < 2; i++)
            {
                NetObj o = _net[i];
                if (o == null || o.Rb == null || o.Go == null) continue;
                try
                {
                    if (!o.Go.activeInHierarchy) continue;          // inactive: leave it alone
                    float dt = Mathf.Max(Time.fixedDeltaTime, 0.0001f);
                    // Example: an object 0.02 units off its target with fixedDeltaTime 0.02 gets a
                    // velocity of 1 unit per second along the gap.
                    o.Rb.velocity = (o.Pos - o.Rb.position) / dt;
                    Quaternion dq = o.Rot * Quaternion.Inverse(o.Rb.rotation);
                    float angle; Vector3 axis;
                    dq.ToAngleAxis(out angle, out axis);
                    // ToAngleAxis yields 0 to 360 degrees, so 350 becomes -10 and the body turns
                    // the short way.
                    if (angle > 180f) angle -= 360f;
                    // A NaN or near-zero axis means no rotation is needed, so spin is stopped.
                    if (float.IsNaN(axis.x) || axis.sqrMagnitude < 1e-6f)
                        o.Rb.angularVelocity = Vector3.zero;
                    else
                        o.Rb.angularVelocity = axis.normalized * (angle * Mathf.Deg2Rad / dt);
                }
                catch { }
            }
        }

        /// <summary>
        /// Creates the preference entries the rest of the class reads; it must run before Update,
        /// BuildMenu or Place use them.
        /// </summary>
        internal static void Init()
        {
            Cat = MelonPreferences.CreateCategory("dalvanixFinger", "dalvanix TelleVo - Middle finger gesture");
            Enabled = Cat.CreateEntry<bool>("Enabled", true, "Show middle finger gesture", "Show a middle finger block on the R6 hand while not gripping and the trigger is half pressed");
            SizeMult = Cat.CreateEntry<float>("Size", 1.0f, "Finger size", "Finger block size multiplier");
            TriggerMin = Cat.CreateEntry<float>("TriggerMin", 0.25f, "Trigger min", "Gesture shows from this trigger amount (0~1)");
            TriggerMax = Cat.CreateEntry<float>("TriggerMax", 0.9f, "Trigger max", "Gesture hides at or above this trigger amount (0~1)");
            Hands = Cat.CreateEntry<string>("Hands", FingerHands.Both.ToString(), "Hands", "Which hand can make the gesture: Both, LeftOnly, RightOnly");
            // An unparsable stored Hands value falls back to Both.
            try { if (!Enum.TryParse(Hands.Value, out _hands)) _hands = FingerHands.Both; } catch { _hands = FingerHands.Both; }
            NetFinger = Cat.CreateEntry<bool>("NetworkFinger", true, "Show to players without mod",
                "Multiplayer: spawn the finger from the mod.io pack (v1.3.0+) so players without this code mod see it");
            Cat.SaveToFile(false);
        }

        private static void Save() { try { Cat.SaveToFile(false); } catch { } }

        /// <summary>
        /// Prints only when Dropkick's DebugLog entry exists and is on.
        /// </summary>
        private static void Log(string s) { try { if (Dropkick.DebugLog != null && Dropkick.DebugLog.Value) Melon<DalvanixMod>.Logger.Msg("[finger] " + s); } catch { } }

        /// <summary>
        /// Each control writes its preference and saves. Turning the gesture off hides every block
        /// at once, and turning the network option off kills both networked objects.
        /// </summary>
        internal static void BuildMenu(Page top)
        {
            Page page = top.CreatePage("Middle Finger", new Color(1f, 0.6f, 0.4f), 0, true);
            page.CreateBool("Show middle finger gesture", Color.white, Enabled.Value, (v) => { Enabled.Value = v; Save(); if (!v) HideAll(); });
            page.CreateEnum("Hands", Color.yellow, _hands, (v) => { _hands = (FingerHands)v; Hands.Value = _hands.ToString(); Save(); });
            // Slider values are rounded to two decimals before storing, so 1.2999 is stored as
            // 1.3.
            page.CreateFloat("Finger size", Color.white, SizeMult.Value, 0.1f, 0.3f, 3.0f, (v) => { SizeMult.Value = (float)Math.Round(v, 2); Save(); });
            page.CreateFloat("Trigger min", Color.gray, TriggerMin.Value, 0.05f, 0.0f, 1.0f, (v) => { TriggerMin.Value = (float)Math.Round(v, 2); Save(); });
            page.CreateFloat("Trigger max", Color.gray, TriggerMax.Value, 0.05f, 0.0f, 1.0f, (v) => { TriggerMax.Value = (float)Math.Round(v, 2); Save(); });
            page.CreateBool("Show to players w/o mod", Color.yellow, NetFinger.Value, (v) => { NetFinger.Value = v; Save(); if (!v) NetKillAll(); });
        }

        // ---------- level cleanup ----------
        internal static void OnLevelUnloaded()
        {
            // Forgets rigs and remote masks without destroying any objects, and zeroes _nextScan
            // so the next Update rescans at once.
            _rigs.Clear();
            _remoteBits.Clear();
            _nextScan = 0f;
            _sentBits = 0;
            _net[0] = null;
            _net[1] = null;       // pack objects die with the scene
        }

        /// <summary>
        /// Only hides; the objects are kept for reuse. The null material is never read when hiding.
        /// </summary>
        private static void HideAll()
        {
            foreach (KeyValuePair<IntPtr, RigState> kv in _rigs)
            {
                SetShown(kv.Value.L, false, null);
                SetShown(kv.Value.R, false, null);
            }
        }

        /// <summary>
        /// Destroys the block objects of a rig entry that Scan is about to replace.
        /// </summary>
        private static void Cleanup(RigState rs)
        {
            foreach (HandState h in new HandState[] { rs.L, rs.R })
            {
                if (h == null) continue;
                try { if (h.Finger != null) UnityEngine.Object.Destroy(h.Finger); } catch { }
                h.Finger = null;
                h.Shown = false;
            }
        }

        // ---------- gesture detection (local only) ----------
        // While NOT gripping (ungripped), the trigger axis must lie between
        // TriggerMin and TriggerMax, nothing may be held, and the pose must be
        // held for ShowDelay.
        private static bool Wants(bool left, ref float since)
        {
            BaseController c = null;
            try { c = left ? Player.LeftController : Player.RightController; } catch { }
            // With no controller, the hold timer resets.
            if (c == null) { since = -1f; return false; }
            bool hit = false;
            try
            {
                float trig = c.GetPrimaryInteractionButtonAxis();
                // The trigger must be at least TriggerMin and strictly below TriggerMax. With the
                // defaults 0.25 and 0.9, a reading of 0.5 qualifies and 0.9 does not, and any
                // exception leaves hit false.
                hit = c.isBelowGripThreshold && trig >= TriggerMin.Value && trig < TriggerMax.Value;
            }
            catch { }
            if (hit && HoldingSomething(left))   // don't flip the bird while holding/grabbing something
                hit = false;
            if (!hit) { since = -1f; return false; }
            // since records the first matching frame, so with ShowDelay 0.12 the gesture turns on
            // about 0.12 seconds later; any non-matching frame restarts the wait.
            if (since < 0f) since = Time.time;
            return (Time.time - since) >= ShowDelay;
        }

        private static bool HoldingSomething(bool left)
        {
            // Any exception counts as holding nothing.
            try
            {
                Hand h = left ? Player.LeftHand : Player.RightHand;
                if (h == null) return false;
                if (Player.GetObjectInHand(h) != null) return true;   // currently holding a rack item
                return h.HasAttachedObject();                         // otherwise e.g. a grabbed gun attached to hand
            }
            catch { return false; }
        }

        // ---------- multiplayer ----------
        // The finger comes from the mod.io pack object (same as the tail).
        private static void SendIfNeeded()
        {
            // Leaving the server resets both the sent mask and the join time, so a later join
            // waits again.
            if (!FusionSword.InServer) { _sentBits = 0; _joinedAt = -1f; return; }
            if (_joinedAt < 0f) _joinedAt = Time.time;
            if (Time.time - _joinedAt < 8f) return;       // let the pack import + late joiners settle
            byte want = NetActive ? (byte)0 : _myBits;    // 0 while the pack object is shown instead
            // Skips when nothing changed. An unchanged nonzero mask is still resent every
            // ResendInterval, so a held mask of 3 goes out 8 seconds after joining and then every
            // 3 seconds, while 0 is sent once per change.
            if (want == _sentBits && (want == 0 || Time.time < _nextResend))
                return;
            _nextResend = Time.time + ResendInterval;
            _sentBits = want;
            FusionFinger.Send(want);      // also when back to 0 -> remote ends
        }

        internal static void OnRemote(RigManager rm, byte bits)
        {
            // A null rig, such as one from an unknown sender, is dropped; otherwise Update applies
            // the stored mask to that rig.
            if (rm == null) return;
            _remoteBits[rm.Pointer] = bits;
        }

        // ---------- scan ----------
        private static void Scan()
        {
            try
            {
                Il2CppArrayBase<RigManager> rigs = UnityEngine.Object.FindObjectsOfType<RigManager>();
                if (rigs == null) return;
                foreach (RigManager rm in rigs)
                {
                    if (rm == null) continue;
                    Avatar av = null;
                    try { av = rm.avatar; } catch { }
                    // Only avatars accepted by DalvanixMod.IsTarget are tracked.
                    if (av == null || !DalvanixMod.IsTarget(av)) continue;
                    RigState ex;
                    // An entry is kept while its rig still wears the same avatar; when the avatar
                    // changes, the old blocks are destroyed and the entry is rebuilt.
                    if (_rigs.TryGetValue(rm.Pointer, out ex) && ex.Av != null && ex.Av.Pointer == av.Pointer)
                        continue;
                    if (ex != null) Cleanup(ex);
                    RigState rs = new RigState
                    {
                        Rm = rm,
                        Av = av,
                        L = FindHand(av, "Left"),
                        R = FindHand(av, "Right"),
                        Mat = FindArmMaterial(av),
                    };
                    _rigs[rm.Pointer] = rs;
                    Log("tracking rig " + rm.gameObject.name + " L=" + (rs.L != null) + " R=" + (rs.R != null) + " mat=" + (rs.Mat != null ? rs.Mat.name : "none"));
                }
            }
            catch (Exception e)
            {
                Log("scan failed: " + e.Message);
            }
        }

        private static HandState FindHand(Avatar av, string side)
        {
            // The hand joint is named without a space before "Hand", while finger joints have one.
            // Returns null unless all seven joints are found, so the rest of the code can use
            // every joint of a non-null HandState without checks.
            Transform root = av.transform;
            HandState h = new HandState
            {
                Hand = FindDeep(root, side + "Hand"),
                I1 = FindDeep(root, side + " Index 1"),
                M1 = FindDeep(root, side + " Middle 1"),
                M3 = FindDeep(root, side + " Middle 3"),
                R1 = FindDeep(root, side + " Ring 1"),
                P1 = FindDeep(root, side + " Pinky 1"),
                T1 = FindDeep(root, side + " Thumb 1"),
            };
            if (h.Hand == null || h.I1 == null || h.M1 == null || h.M3 == null ||
                h.R1 == null || h.P1 == null || h.T1 == null)
                return null;
            return h;
        }

        private static Transform FindDeep(Transform t, string name)
        {
            // Searches depth-first, parent before children, by exact case-sensitive name, and
            // returns the first match or null.
            if (t.name == name)
                return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform r = FindDeep(t.GetChild(i), name);
                if (r != null)
                    return r;
            }
            return null;
        }

        private static Material FindArmMaterial(Avatar av)
        {
            // Prefers the first renderer whose object name contains "arm" in any case and falls
            // back to the first material seen; returns null if there is none or anything throws.
            try
            {
                Material first = null;
                Renderer[] rs = av.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rs.Length; i++)
                {
                    Renderer r = rs[i];
                    if (r == null) continue;
                    Material m = r.sharedMaterial;
                    if (m == null) continue;
                    if (first == null) first = m;
                    if (r.gameObject.name.IndexOf("arm", StringComparison.OrdinalIgnoreCase) >= 0)
                        return m;
                }
                return first;
            }
            catch { return null; }
        }

        // ---------- per-frame ----------
        // Rigs are rescanned every ScanInterval. Both hands are read through Wants every frame, so
        // each hold time follows the real pose; a hand counts only on a matching avatar and when
        // Hands allows it. Bit 1 is the left hand and bit 2 the right. Our own rig shows those
        // bits and drives the pack objects, other players' rigs show the bits they last sent, and
        // SendIfNeeded passes ours on.
        internal static void Update()
        {
            // Init has not run yet.
            if (Enabled == null) return;
            if (Time.time >= _nextScan) { _nextScan = Time.time + ScanInterval; Scan(); }
            RigManager me = null;
            try { me = Player.RigManager; } catch { }
            bool on = Enabled.Value && me != null && DalvanixMod.IsTarget(me.avatar);
            // Wants runs first on each line, so its timer advances even when on is false. Example:
            // with both hands posed and Hands set to Both, _myBits is 3; with RightOnly it is 2.
            bool l = Wants(true, ref _wantSinceL) && on && _hands != FingerHands.RightOnly;
            bool r = Wants(false, ref _wantSinceR) && on && _hands != FingerHands.LeftOnly;
            _myBits = (byte)((l ? 1 : 0) | (r ? 2 : 0));
            foreach (RigState rs in _rigs.Values)
            {
                bool mine = me != null && rs.Rm != null && rs.Rm.Pointer == me.Pointer;
                byte bits = 0;
                if (mine) bits = _myBits;
                else if (rs.Rm != null) _remoteBits.TryGetValue(rs.Rm.Pointer, out bits);
                if (!Enabled.Value) bits = 0;
                Apply(rs, rs.L, (bits & 1) != 0);
                Apply(rs, rs.R, (bits & 2) != 0);
                // Only the local rig drives the networked objects.
                if (mine) { NetUpdate(0, rs.L, l); NetUpdate(1, rs.R, r); }
            }
            SendIfNeeded();
        }

        private static void Apply(RigState rs, HandState h, bool want)
        {
            if (h == null) return;
            try
            {
                // Builds or hides only on a change, then repositions every frame while shown;
                // exceptions are caught so one bad hand does not stop the loop in Update.
                if (want != h.Shown) SetShown(h, want, rs.Mat);
                if (h.Shown) Place(h);
            }
            catch { }
        }

        // ---------- shape ----------
        // The block runs along the axis from the blended inner point to the blended
        // end point: its back face sits behind the end point, its front face is
        // extended past it, and it is Width thick across the finger.
        private static Vector3 Blend(HandState h, float[] w)
        {
            // Sums each joint position times its weight in the order Hand, I1, M1, R1, P1, T1, so
            // w needs six entries; M3 is not blended.
            return h.Hand.position * w[0] + h.I1.position * w[1] + h.M1.position * w[2]
                 + h.R1.position * w[3] + h.P1.position * w[4] + h.T1.position * w[5];
        }

        private static bool Pose(HandState h, float k, out Vector3 center, out Quaternion rot, out Vector3 size)
        {
            center = Vector3.zero;
            rot = Quaternion.identity;
            size = Vector3.one;
            // k scales the tip extension and the thickness but not the back offset. Example with
            // len 0.03 and k 1: back sits 0.018 behind end and fwd 0.051 ahead, so the block is
            // 0.069 long and 0.024 thick, centred 0.0165 ahead of end.
            float len = (h.M3.position - h.M1.position).magnitude;
            // Returns false, with identity defaults, when the middle joints coincide.
            if (len < 1e-5f)
                return false;
            Vector3 end = Blend(h, EndW);
            Vector3 inner = Blend(h, InnerW);
            Vector3 stretch = end - inner;
            if (stretch.sqrMagnitude < 1e-8f)
                return false;
            Vector3 axis = stretch.normalized;                  // finger direction
            Vector3 back = end - axis * (BackInto * len);       // back face: backed off along the finger
            Vector3 fwd = end + axis * (Out * len * k);         // front face: tip extended into the air
            Vector3 upSrc = Vector3.ProjectOnPlane(h.Hand.up, axis);
            // If the hand's up lies along the finger, its forward is used instead.
            if (upSrc.sqrMagnitude < 1e-6f) upSrc = Vector3.ProjectOnPlane(h.Hand.forward, axis);
            center = (back + fwd) * 0.5f;
            // LookRotation points local z along the finger, which matches size.z being the length.
            rot = Quaternion.LookRotation(axis, upSrc.normalized);
            size = new Vector3(Width * len * k, Width * len * k, (fwd - back).magnitude);
            return true;
        }

        private static void Place(HandState h)
        {
            if (h.Finger == null) return;
            // SizeMult is clamped to 0.1 to 5 whatever value is stored.
            float k = Mathf.Clamp(SizeMult.Value, 0.1f, 5f);
            Vector3 center;
            Quaternion rot;
            Vector3 size;
            if (!Pose(h, k, out center, out rot, out size))
                return;
            Transform t = h.Finger.transform;
            t.SetPositionAndRotation(center, rot);
            // Dividing by the parent's lossyScale makes the world size equal size; a parent scaled
            // by 2 gives a localScale of half.
            Vector3 p = t.parent != null ? t.parent.lossyScale : Vector3.one;
            t.localScale = new Vector3(size.x / Mathf.Max(1e-5f, p.x), size.y / Mathf.Max(1e-5f, p.y), size.z / Mathf.Max(1e-5f, p.z));
        }

        // ---------- show / hide ----------
        private static void SetShown(HandState h, bool show, Material mat)
        {
            if (h == null) return;
            if (show)
            {
                if (h.Finger == null)
                {
                    try
                    {
                        GameObject go = new GameObject("dalvanix_MiddleFinger");
                        // Parented to the hand joint so it follows the avatar, while Place still
                        // sets world pose and scale each frame.
                        go.transform.SetParent(h.Hand, false);
                        MeshFilter mf = go.AddComponent<MeshFilter>();
                        mf.sharedMesh = GetMesh();
                        MeshRenderer mr = go.AddComponent<MeshRenderer>();
                        // When no material was found, none is assigned.
                        if (mat != null) mr.sharedMaterial = mat;
                        h.Finger = go;
                    }
                    catch (Exception e)
                    {
                        Log("finger create failed: " + e.Message);
                        // On failure Shown stays false, so Apply tries again on the next frame.
                        return;
                    }
                }
                h.Finger.SetActive(true);
                h.Shown = true;
                Place(h);
                Log("finger on (" + h.Hand.name + ")");
            }
            else
            {
                try { if (h.Finger != null) h.Finger.SetActive(false); } catch { }
                // Logs only on a real change from on to off.
                if (h.Shown)
                    Log("finger off (" + (h.Hand != null ? h.Hand.name : "?") + ")");
                h.Shown = false;
            }
        }

        // ---------- mesh ----------
        // A unit cube, one quad per face; every vertex uses SkinUV and white.
        private static Mesh GetMesh()
        {
            // Cached after the first build.
            if (_mesh != null)
                return _mesh;
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            foreach (Vector3 axis in new Vector3[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                // ortho is never the face normal, and cross completes the square. For the right
                // face, ortho is up and cross is forward, giving corners at x = 0.5 with y and z
                // at ±0.5.
                Vector3 ortho = Mathf.Abs(axis.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 cross = Vector3.Cross(axis, ortho);
                int baseIdx = v.Count;
                v.Add((axis - ortho - cross) * 0.5f);
                v.Add((axis + ortho - cross) * 0.5f);
                v.Add((axis + ortho + cross) * 0.5f);
                v.Add((axis - ortho + cross) * 0.5f);
                t.Add(baseIdx + 0); t.Add(baseIdx + 1); t.Add(baseIdx + 2);
                t.Add(baseIdx + 0); t.Add(baseIdx + 2); t.Add(baseIdx + 3);
            }
            Vector2[] uv = new Vector2[v.Count];
            Color[] col = new Color[v.Count];
            // Every vertex shares SkinUV, so the whole block samples one point of the material's
            // texture.
            for (int i = 0; i < uv.Length; i++) { uv[i] = SkinUV; col[i] = Color.white; }
            Mesh m = new Mesh();
            m.name = "dalvanix_MiddleFingerMesh";
            m.vertices = (Il2CppStructArray<Vector3>)v.ToArray();
            m.uv = (Il2CppStructArray<Vector2>)uv;
            m.colors = (Il2CppStructArray<Color>)col;
            m.triangles = (Il2CppStructArray<int>)t.ToArray();
            m.RecalculateNormals();
            m.RecalculateBounds();
            // Keeps the shared mesh from being unloaded as an unused asset.
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _mesh = m;
            return _mesh;
        }
    }
}
