/*
 * Detects a quick bump of both empty fists, then fires a radial shockwave and powers up punches
 * for a while; it also draws fist trails, a hand glow and short effects. Update measures how fast
 * the controllers close and calls DoBump, which pushes enemies, other players and loose
 * rigidbodies and sets _powerUntil. While Powered, FixedUpdate takes hand velocity and PowerHand
 * probes ahead of each fast fist, with _hitAt limiting repeat hits. LateUpdate keeps one
 * camera-facing ribbon per tracked hand and rescans rigs once a second. In a server session, shock
 * and glow objects are also spawned over the network and hidden locally. Init must run before
 * BuildMenu or any update, and OnLevelUnloaded resets all of this state.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;
using UnityEngine.Rendering;

namespace Dalvanix
{
    // Fist bump -> shockwave + powered punches, fist trails and effects.
    // Melon prefs -> config file. Menu: Fist page.
    internal static partial class FistPower
    {
        /// <summary>
        /// Holds every entry below. Init creates it and writes it to the config file, and Save
        /// writes it again after each menu change.
        /// </summary>
        internal static MelonLoader.MelonPreferences_Category Cat;
        /// <summary>
        /// These entries are read live on each frame or physics step, so a menu change applies at
        /// once without another Init.
        /// </summary>
        internal static MelonLoader.MelonPreferences_Entry<bool> BumpEnabled;
        internal static MelonLoader.MelonPreferences_Entry<float> BumpDistance;
        internal static MelonLoader.MelonPreferences_Entry<float> BumpSpeed;
        internal static MelonLoader.MelonPreferences_Entry<float> BumpCooldown;
        internal static MelonLoader.MelonPreferences_Entry<float> BumpRadius;
        internal static MelonLoader.MelonPreferences_Entry<float> BumpForce;
        internal static MelonLoader.MelonPreferences_Entry<float> BumpPropForce;
        internal static MelonLoader.MelonPreferences_Entry<float> BumpRagdoll;
        internal static MelonLoader.MelonPreferences_Entry<bool> BumpHitPlayers;
        internal static MelonLoader.MelonPreferences_Entry<float> PowerTime;
        internal static MelonLoader.MelonPreferences_Entry<float> PowerSpeed;
        internal static MelonLoader.MelonPreferences_Entry<float> PowerKnockback;
        internal static MelonLoader.MelonPreferences_Entry<float> PowerRagdoll;
        internal static MelonLoader.MelonPreferences_Entry<bool> TrailEnabled;
        internal static MelonLoader.MelonPreferences_Entry<bool> TrailFistOnly;
        internal static MelonLoader.MelonPreferences_Entry<float> TrailSpeed;
        internal static MelonLoader.MelonPreferences_Entry<float> TrailTime;
        internal static MelonLoader.MelonPreferences_Entry<float> TrailWidth;
        internal static MelonLoader.MelonPreferences_Entry<bool> TrailOthers;
        internal static MelonLoader.MelonPreferences_Entry<float> Volume;
        internal static MelonLoader.MelonPreferences_Entry<bool> NetFx;
        /// <summary>
        /// IsFist compares both trigger and grip against this value, clamped there to 0.05..1.
        /// </summary>
        internal static MelonLoader.MelonPreferences_Entry<float> FistPress;

        /// <summary>
        /// This gap works as hysteresis. With the default BumpDistance of 0.18, the fists must part
        /// beyond 0.24 m before another bump can fire, so holding them together fires only once.
        /// </summary>
        const float RearmExtra = 0.06f;      // fists must open this much past bump distance to rearm (m)
        const float PunchProbe = 0.14f;      // power punch probe radius (m)
        const float SameTargetDelay = 0.4f;  // seconds before the same target can be hit again
        /// <summary>
        /// Caps the stored points per ribbon. LateUpdate drops the oldest points past this count
        /// even if they have not aged out yet.
        /// </summary>
        const int MaxTrailPoints = 80;

        /// <summary>
        /// Orange used for the menu page, the hand glow, powered own trails, the up-facing shock
        /// ring, the glow spheres and the sparks.
        /// </summary>
        internal static readonly Color PowerColor = new Color(1f, 0.45f, 0.08f, 1f);
        /// <summary>
        /// Trail colour for other players' hands, and for your own hands while not powered.
        /// </summary>
        internal static readonly Color TrailColor = new Color(0.55f, 0.85f, 1f, 1f);
        /// <summary>
        /// Colour of the bright core flash in BumpFx and HitFx and of the ring that faces the view.
        /// </summary>
        internal static readonly Color FlashColor = new Color(1f, 0.92f, 0.75f, 1f);

        /// <summary>
        /// Controller separation at the previous CheckBump. -1 means there is no sample yet, so the
        /// next call only records a distance and computes no closing speed.
        /// </summary>
        static float _prevCtrlDist = -1f;
        /// <summary>
        /// Smoothed closing speed in m/s, positive while the controllers approach. Each new sample
        /// is blended in half and half.
        /// </summary>
        static float _closing;
        /// <summary>
        /// Cleared when a bump fires. Set again only once the fists part past BumpDistance +
        /// RearmExtra.
        /// </summary>
        static bool _armed = true;
        /// <summary>
        /// Time.time before which no new bump may fire.
        /// </summary>
        static float _nextBump;
        /// <summary>
        /// Time.time when the power-up ends, or -1 when not powered; Powered reads it.
        /// </summary>
        static float _powerUntil = -1f;
        /// <summary>
        /// Last hit time per target native pointer (enemy brain, player rig or rigidbody), read by
        /// Fresh. Cleared on each bump and when power ends.
        /// </summary>
        static readonly Dictionary<nint, float> _hitAt = new Dictionary<nint, float>();

        /// <summary>
        /// Hand positions from the previous FixedUpdate, used to derive velocity. Valid only while
        /// _hasPrev is true.
        /// </summary>
        static Vector3 _prevL, _prevR;
        static bool _hasPrev;

        /// <summary>
        /// One glow slot per hand: index 0 is left, 1 is right.
        /// </summary>
        static readonly Glow[] _glow = new Glow[2];
        /// <summary>
        /// Trail ribbons keyed by the native pointer of the hand transform each one follows.
        /// </summary>
        static readonly Dictionary<nint, Ribbon> _ribbons = new Dictionary<nint, Ribbon>();
        /// <summary>
        /// Time.time of the next ScanRigs. Setting it to 0 forces a rescan on the next LateUpdate.
        /// </summary>
        static float _nextScan;
        /// <summary>
        /// One-shot effects that UpdateFx animates and destroys once their duration ends.
        /// </summary>
        static readonly List<Fx> _fx = new List<Fx>();
        /// <summary>
        /// Built on the first Ring call and shared by every ring effect after that.
        /// </summary>
        static Mesh _ringMesh;

        // Network-visible effects from the spawnable pack
        const string Prefix = "dalvanix.ralroLin.Spawnable.";
        const string ShockBarcode = Prefix + "dalvanixFistShock";
        const string GlowBarcode = Prefix + "dalvanixFistGlow";
        /// <summary>
        /// Seconds a network shockwave object lives before NetShockUpdate despawns it.
        /// </summary>
        const float ShockKillAfter = 1.2f;
        /// <summary>
        /// Age in seconds after which a network glow object is despawned and spawned again.
        /// </summary>
        const float GlowRespawn = 5f;
        /// <summary>
        /// Network glow objects per hand, in the same index order as _glow.
        /// </summary>
        static readonly NetObj[] _netGlow = new NetObj[2];
        static readonly List<NetObj> _netShock = new List<NetObj>();
        /// <summary>
        /// After a failed network spawn, NetAllowed stays false until this time, 30 s later.
        /// </summary>
        static float _netFailUntil = -1f;
        /// <summary>
        /// Makes sure the spawn-failure warning is logged only once.
        /// </summary>
        static bool _netLoggedFail;

        /// <summary>
        /// Sample rate in Hz of the synthesized bump clip.
        /// </summary>
        const int Rate = 44100;
        static AudioClip _bumpClip;

        /// <summary>
        /// True only between a bump and its PowerTime expiry. The &gt; 0 test excludes the -1
        /// sentinel.
        /// </summary>
        internal static bool Powered => _powerUntil > 0f && Time.time < _powerUntil;

        // ---- init & menu ----

        internal static void Init()
        {
            // Creates the category and every entry with its default, then saves so the file lists
            // them all. Every later path reads these entries, so Init must come first.
            Cat = MelonLoader.MelonPreferences.CreateCategory("dalvanixFist", "dalvanix TelleVo - Fist");
            BumpEnabled = Cat.CreateEntry<bool>("BumpEnabled", true, "Fist bump", "Bump both fists together (grip held, empty hands) to make a shockwave and power up your punches", false, false, null, null);
            BumpDistance = Cat.CreateEntry<float>("BumpDistance", 0.18f, "Bump distance", "Controllers must come this close (m) to count as a bump", false, false, null, null);
            BumpSpeed = Cat.CreateEntry<float>("BumpSpeed", 0.8f, "Bump speed", "Fists must come together at least this fast (m/s)", false, false, null, null);
            BumpCooldown = Cat.CreateEntry<float>("BumpCooldown", 3f, "Bump cooldown", "Seconds between fist bumps", false, false, null, null);
            BumpRadius = Cat.CreateEntry<float>("BumpRadius", 4f, "Shockwave radius", "Shockwave radius (m)", false, false, null, null);
            BumpForce = Cat.CreateEntry<float>("BumpForce", 10f, "Shockwave force", "Speed (m/s) added to enemies and players in the shockwave (less at the edge)", false, false, null, null);
            BumpPropForce = Cat.CreateEntry<float>("BumpPropForce", 8f, "Shockwave prop force", "Push for objects in the shockwave", false, false, null, null);
            BumpRagdoll = Cat.CreateEntry<float>("BumpRagdoll", 2f, "Shockwave ragdoll", "Seconds enemies go limp after the shockwave (0 = off)", false, false, null, null);
            BumpHitPlayers = Cat.CreateEntry<bool>("BumpHitPlayers", true, "Shockwave hits players", "Multiplayer: the shockwave also pushes other players (they need this mod)", false, false, null, null);
            PowerTime = Cat.CreateEntry<float>("PowerTime", 8f, "Power time", "Seconds your punches stay powered up after a fist bump (0 = no power up)", false, false, null, null);
            PowerSpeed = Cat.CreateEntry<float>("PowerSpeed", 3f, "Power punch speed", "Fist must move at least this fast (m/s) for a power punch", false, false, null, null);
            PowerKnockback = Cat.CreateEntry<float>("PowerKnockback", 15f, "Power knockback", "Speed (m/s) added to what a power punch hits", false, false, null, null);
            PowerRagdoll = Cat.CreateEntry<float>("PowerRagdoll", 2f, "Power ragdoll", "Seconds enemies go limp after a power punch (0 = off)", false, false, null, null);
            TrailEnabled = Cat.CreateEntry<bool>("TrailEnabled", true, "Fist trail", "Show a trail behind fast moving fists", false, false, null, null);
            TrailFistOnly = Cat.CreateEntry<bool>("TrailFistOnly", true, "Trail only when fist", "Your trail shows only while the grip is held with an empty hand", false, false, null, null);
            TrailSpeed = Cat.CreateEntry<float>("TrailSpeed", 2.5f, "Trail speed", "Hand must move at least this fast (m/s) to leave a trail", false, false, null, null);
            TrailTime = Cat.CreateEntry<float>("TrailTime", 0.2f, "Trail time", "Seconds the trail lasts", false, false, null, null);
            // Stored under the key TrailWidthV2, while the menu and description call it Trail
            // width.
            TrailWidth = Cat.CreateEntry<float>("TrailWidthV2", 0.25f, "Trail width", "Trail width (m)", false, false, null, null);
            TrailOthers = Cat.CreateEntry<bool>("TrailOthers", true, "Trail on other players", "Also show trails on other players using this avatar (on your screen)", false, false, null, null);
            Volume = Cat.CreateEntry<float>("Volume", 1f, "Volume", "Fist bump sound volume (0~2)", false, false, null, null);
            FistPress = Cat.CreateEntry<float>("FistPress", 0.7f, "Fist press", "Trigger and grip must both be pressed at least this much (0~1) to count as a fist", false, false, null, null);
            NetFx = Cat.CreateEntry<bool>("NetworkFx", true, "Show to players without mod", "Multiplayer: spawn the shockwave and hand glow from the mod.io pack (v1.4.0+) so players without this code mod see them", false, false, null, null);
            Cat.SaveToFile(false);
        }

        /// <summary>
        /// Write errors are swallowed so a failing save cannot break a menu callback.
        /// </summary>
        static void Save() { try { Cat.SaveToFile(false); } catch { } }

        static void Log(string s)
        {
            // Logs only when Dropkick.DebugLog exists and is true. Any exception on the way is
            // ignored.
            try { if (Dropkick.DebugLog != null && Dropkick.DebugLog.Value) MelonLoader.Melon<DalvanixMod>.Logger.Msg("[fist] " + s); } catch { }
        }

        static float R2(float v)
        {
            // Trims float step error from menu sliders, so for example 0.1799999 is stored as
            // 0.18.
            return (float)System.Math.Round(v, 2);
        }

        internal static void BuildMenu(BoneLib.BoneMenu.Page top)
        {
            // Each control writes its entry and saves at once. The step, min and max given here
            // bound menu input, and the runtime clamps in the code bound it again.
            BoneLib.BoneMenu.Page p = top.CreatePage("Fist", PowerColor, 0, true);
            p.CreateBool("Fist bump", Color.white, BumpEnabled.Value, v => { BumpEnabled.Value = v; Save(); });
            p.CreateFloat("Fist press (0~1)", Color.white, FistPress.Value, 0.05f, 0.1f, 1f, v => { FistPress.Value = R2(v); Save(); });
            p.CreateFloat("Bump distance (m)", Color.gray, BumpDistance.Value, 0.01f, 0.08f, 0.4f, v => { BumpDistance.Value = R2(v); Save(); });
            p.CreateFloat("Bump speed (m/s)", Color.gray, BumpSpeed.Value, 0.1f, 0f, 5f, v => { BumpSpeed.Value = R2(v); Save(); });
            p.CreateFloat("Bump cooldown", Color.white, BumpCooldown.Value, 0.5f, 0f, 30f, v => { BumpCooldown.Value = R2(v); Save(); });
            p.CreateFloat("Shockwave radius (m)", Color.white, BumpRadius.Value, 0.5f, 0.5f, 15f, v => { BumpRadius.Value = R2(v); Save(); });
            p.CreateFloat("Shockwave force", Color.white, BumpForce.Value, 1f, 0f, 50f, v => { BumpForce.Value = R2(v); Save(); });
            p.CreateFloat("Shockwave prop force", Color.white, BumpPropForce.Value, 1f, 0f, 50f, v => { BumpPropForce.Value = R2(v); Save(); });
            p.CreateFloat("Shockwave ragdoll (sec)", Color.white, BumpRagdoll.Value, 0.25f, 0f, 6f, v => { BumpRagdoll.Value = R2(v); Save(); });
            p.CreateBool("Shockwave hits players", Color.yellow, BumpHitPlayers.Value, v => { BumpHitPlayers.Value = v; Save(); });
            p.CreateFloat("Power time (sec)", PowerColor, PowerTime.Value, 1f, 0f, 60f, v => { PowerTime.Value = R2(v); Save(); });
            p.CreateFloat("Power punch speed", PowerColor, PowerSpeed.Value, 0.25f, 0.5f, 10f, v => { PowerSpeed.Value = R2(v); Save(); });
            p.CreateFloat("Power knockback", PowerColor, PowerKnockback.Value, 1f, 0f, 60f, v => { PowerKnockback.Value = R2(v); Save(); });
            p.CreateFloat("Power ragdoll (sec)", PowerColor, PowerRagdoll.Value, 0.25f, 0f, 6f, v => { PowerRagdoll.Value = R2(v); Save(); });
            // Turning trails off destroys existing ribbons right away instead of waiting for
            // LateUpdate.
            p.CreateBool("Fist trail", Color.cyan, TrailEnabled.Value, v => { TrailEnabled.Value = v; Save(); if (!v) ClearRibbons(); });
            p.CreateBool("Trail only when fist", Color.cyan, TrailFistOnly.Value, v => { TrailFistOnly.Value = v; Save(); });
            p.CreateFloat("Trail speed (m/s)", Color.cyan, TrailSpeed.Value, 0.25f, 0.5f, 10f, v => { TrailSpeed.Value = R2(v); Save(); });
            p.CreateFloat("Trail time (sec)", Color.cyan, TrailTime.Value, 0.05f, 0.05f, 1.5f, v => { TrailTime.Value = R2(v); Save(); });
            p.CreateFloat("Trail width (m)", Color.cyan, TrailWidth.Value, 0.05f, 0.05f, 1f, v => { TrailWidth.Value = R2(v); Save(); });
            // Resetting _nextScan makes the next LateUpdate rescan rigs, so other players' ribbons
            // appear or vanish without the one-second wait.
            p.CreateBool("Trail on other players", Color.cyan, TrailOthers.Value, v => { TrailOthers.Value = v; Save(); _nextScan = 0f; });
            p.CreateFloat("Volume", Color.white, Volume.Value, 0.1f, 0f, 2f, v => { Volume.Value = R2(v); Save(); });
            // Turning this off despawns the network glows and any pending shockwave objects.
            p.CreateBool("Show to players w/o mod", Color.yellow, NetFx.Value, v => { NetFx.Value = v; Save(); if (!v) NetKillAll(); });
        }

        // ---- per-frame ----

        internal static void OnLevelUnloaded()
        {
            // Resets bump tracking and power, and destroys every glow, ribbon, effect and network
            // object. These refer to objects and hand pointers from the level that is going away.
            _powerUntil = -1f;
            _prevCtrlDist = -1f;
            _closing = 0f;
            _armed = true;
            _hasPrev = false;
            _hitAt.Clear();
            for (int i = 0; i < _glow.Length; i++)
            {
                DestroyGlow(_glow[i]);
                _glow[i] = null;
            }
            ClearRibbons();
            ClearFx();
            _nextScan = 0f;
            NetKillAll();
        }

        internal static void Update()
        {
            // Effects keep animating and network shocks keep expiring even when the avatar check
            // below fails, so a change of avatar mid-effect still cleans up.
            UpdateFx();
            Il2CppSLZ.VRMK.Avatar av = null;
            // Reading the avatar can throw when no rig exists. av then stays null and is passed on
            // to the target check as is.
            try { av = BoneLib.Player.Avatar; } catch { }
            NetShockUpdate();
            if (!DalvanixMod.IsTarget(av))
            {
                // Not the target avatar: drop power and bump tracking, and remove both the local
                // and the network glow.
                _powerUntil = -1f;
                _prevCtrlDist = -1f;
                _closing = 0f;
                SetGlow(false);
                NetGlowUpdate(false);
                return;
            }

            if (BumpEnabled.Value) CheckBump();
            else
            {
                // Clearing the sample stops a stale distance from producing a false closing speed
                // when the bump is turned on again.
                _prevCtrlDist = -1f;
                _closing = 0f;
            }

            // Power has just run out, so clear the sentinel and the per-target hit times.
            if (_powerUntil > 0f && !Powered)
            {
                _powerUntil = -1f;
                _hitAt.Clear();
                Log("power end");
            }
            // The glow follows Powered every frame: it is created when power starts and destroyed
            // when power ends.
            SetGlow(Powered);
            NetGlowUpdate(Powered);
        }

        // ---- fist bump ----

        static void CheckBump()
        {
            // Runs once per frame. It tracks controller separation and its smoothed closing speed,
            // and calls DoBump once when the fists meet fast enough. If a controller is missing,
            // tracking resets, so a controller that comes back cannot produce a huge fake speed.
            Transform lt = null, rt = null;
            try
            {
                BaseController lc = BoneLib.Player.LeftController;
                BaseController rc = BoneLib.Player.RightController;
                if (lc != null) lt = lc.transform;
                if (rc != null) rt = rc.transform;
            }
            catch { }
            if (lt == null || rt == null)
            {
                _prevCtrlDist = -1f;
                _closing = 0f;
                return;
            }

            // Distance and speed come from the controller transforms, not from the physical hands.
            float dist = (lt.position - rt.position).magnitude;
            // Frame time is floored at 0.0001 s so a zero delta cannot divide by zero.
            float dt = Mathf.Max(0.0001f, Time.deltaTime);
            if (_prevCtrlDist >= 0f)
            {
                // Example: distance falling from 0.30 to 0.27 m in 0.02 s gives 1.5 m/s. Blended
                // with a previous 0.9, that gives 1.2 m/s, above the default BumpSpeed of 0.8.
                float closingNow = (_prevCtrlDist - dist) / dt;
                _closing = Mathf.Lerp(_closing, closingNow, 0.5f);
            }
            _prevCtrlDist = dist;

            // Rearming happens before the range check, so one frame outside the hysteresis band is
            // enough.
            if (dist > BumpDistance.Value + RearmExtra) _armed = true;
            // The gates, in order: armed and within range, fast enough and off cooldown, both
            // hands an empty fist, and Dropkick not kicking.
            if (!_armed || dist > BumpDistance.Value) return;
            if (_closing < BumpSpeed.Value || Time.time < _nextBump) return;
            if (!IsFist(true) || !IsFist(false)) return;
            if (Dropkick.IsKicking) return;

            // Disarm and start the cooldown only after every gate passes. The cooldown is at least
            // 0.2 s even when the menu is set to 0.
            _armed = false;
            _nextBump = Time.time + Mathf.Max(0.2f, BumpCooldown.Value);

            // The centre starts as the controller midpoint and is replaced by the midpoint of the
            // physical hands when both can be read.
            Vector3 center = (lt.position + rt.position) * 0.5f;
            try
            {
                Hand lh = BoneLib.Player.LeftHand;
                Hand rh = BoneLib.Player.RightHand;
                if (lh != null && rh != null) center = (lh.transform.position + rh.transform.position) * 0.5f;
            }
            catch { }

            DoBump(center, _closing);
        }

        // trigger and grip both pressed, nothing held
        static bool IsFist(bool left)
        {
            // Grip uses the larger of the grip axis and grip force, so either one can meet the
            // threshold. Example with FistPress 0.7: trigger 0.8, grip axis 0.65 and grip force
            // 0.72 passes, but trigger 0.6 fails. Any exception reads as not a fist.
            try
            {
                BaseController ctrl = left ? BoneLib.Player.LeftController : BoneLib.Player.RightController;
                if (ctrl == null) return false;
                float need = Mathf.Clamp(FistPress.Value, 0.05f, 1f);
                float trigger = ctrl.GetPrimaryInteractionButtonAxis();
                float grip = Mathf.Max(ctrl.GetSecondaryInteractionButtonAxis(), ctrl.GetGripForce());
                if (trigger < need || grip < need) return false;

                Hand hand = left ? BoneLib.Player.LeftHand : BoneLib.Player.RightHand;
                if (hand == null) return false;
                // Both checks must find nothing. A held object or any attached object means the
                // hand is not an empty fist.
                if (BoneLib.Player.GetObjectInHand(hand) != null) return false;
                if (hand.HasAttachedObject()) return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Applies the shockwave in this order: start the power-up, gather targets in a sphere,
        /// push enemies, then other players, then free rigidbodies, and finally play visuals, the
        /// network shock and sound. Each brain, rig or rigidbody is handled once, using the first
        /// collider that found it.
        /// </summary>
        static void DoBump(Vector3 center, float speed)
        {
            // With PowerTime at 0, _powerUntil is left alone and no power-up begins.
            if (PowerTime.Value > 0f) _powerUntil = Time.time + PowerTime.Value;
            _hitAt.Clear();

            // The radius is clamped to 0.5..20 m whatever the stored setting.
            float radius = Mathf.Clamp(BumpRadius.Value, 0.5f, 20f);
            RigManager myRm = null;
            try { myRm = BoneLib.Player.RigManager; } catch { }

            Dictionary<nint, (AIBrain, Collider)> brains = new Dictionary<nint, (AIBrain, Collider)>();
            Dictionary<nint, (RigManager, Collider)> rigs = new Dictionary<nint, (RigManager, Collider)>();
            Dictionary<nint, Rigidbody> props = new Dictionary<nint, Rigidbody>();

            try
            {
                // Layer mask -1 queries every layer, and trigger colliders are ignored.
                Il2CppReferenceArray<Collider> cs = Physics.OverlapSphere(center, radius, -1, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < cs.Length; i++)
                {
                    Collider c = cs[i];
                    // Your own rig and current sword are skipped, so the bump never pushes the
                    // player who made it.
                    if (c == null || IsMine(c, myRm)) continue;

                    // Order matters here. A collider under an AIBrain counts as an enemy even if
                    // it is also under a RigManager, and only colliders under neither become
                    // props.
                    AIBrain brain = null;
                    try { brain = c.GetComponentInParent<AIBrain>(); } catch { }
                    if (brain != null)
                    {
                        if (!brains.ContainsKey(brain.Pointer)) brains[brain.Pointer] = (brain, c);
                        continue;
                    }

                    RigManager rm = null;
                    try { rm = c.GetComponentInParent<RigManager>(); } catch { }
                    if (rm != null)
                    {
                        if (!rigs.ContainsKey(rm.Pointer)) rigs[rm.Pointer] = (rm, c);
                        continue;
                    }

                    Rigidbody rb = null;
                    try { rb = c.attachedRigidbody; } catch { }
                    // Kinematic bodies are left out because forces do not move them.
                    if (rb != null && !rb.isKinematic && !props.ContainsKey(rb.Pointer)) props[rb.Pointer] = rb;
                }
            }
            catch (System.Exception ex)
            {
                MelonLoader.Melon<DalvanixMod>.Logger.Error("fist bump overlap: " + ex);
            }

            int enemies = 0, players = 0, propCount = 0;

            foreach (KeyValuePair<nint, (AIBrain, Collider)> kv in brains)
            {
                AIBrain brain = kv.Value.Item1;
                Vector3 pos = center;
                try { pos = kv.Value.Item2.transform.position; } catch { }
                // Velocity is the outward direction times the falloff-scaled force, plus 35% of
                // that upward. Example: BumpForce 10 at 2 m inside a 4 m radius gives falloff 0.7
                // and force 7, so 7 m/s outward and 2.45 m/s up.
                Vector3 dir = Away(center, pos);
                float force = BumpForce.Value * Falloff(center, pos, radius);
                Vector3 vel = dir * force + Vector3.up * (force * 0.35f);
                // Copied into per-iteration locals so the callback below uses this bump's values
                // for this enemy.
                float rag = BumpRagdoll.Value;
                string name = "?";
                try { name = brain.gameObject.name; } catch { }
                PuppetMaster pm = null;
                try { pm = brain.puppetMaster; } catch { }
                // The limp-and-push work goes to FusionNpc.RunWhenOwned together with the puppet
                // master. The puppet master is null if reading it threw.
                FusionNpc.RunWhenOwned(pm, () =>
                {
                    if (rag > 0f) Dropkick.MakeLimp(brain, rag);
                    PushBody(brain, vel);
                }, "fist bump " + name);
                // Counted when dispatched, whether or not the callback has run yet.
                enemies++;
            }

            // Players are hit only when this option, a server session and Dropkick.HitPlayers are
            // all on.
            if (BumpHitPlayers.Value && FusionSword.InServer && Dropkick.HitPlayers.Value)
            {
                foreach (KeyValuePair<nint, (RigManager, Collider)> kv in rigs)
                {
                    RigManager rm = kv.Value.Item1;
                    // IsMine has already excluded your own rig. Any rig that
                    // FusionDropkick.IsOtherPlayer rejects is skipped here.
                    if (!FusionDropkick.IsOtherPlayer(rm)) continue;
                    Collider col = kv.Value.Item2;
                    Vector3 pos = center;
                    try { pos = col.transform.position; } catch { }
                    Vector3 dir = Away(center, pos);
                    float force = BumpForce.Value * Falloff(center, pos, radius);
                    Vector3 vel = dir * force + Vector3.up * (force * 0.35f);
                    // The attack carries zero damage, and vel is passed to HitPlayer separately.
                    Attack attack = MakeAttack(0f, pos, dir, col);
                    string who;
                    bool ok = FusionDropkick.HitPlayer(rm, col, attack, vel, 0f, out who);
                    Log("bump player " + who + " ok=" + ok);
                    players++;
                }
            }

            foreach (KeyValuePair<nint, Rigidbody> kv in props)
            {
                try
                {
                    Rigidbody rb = kv.Value;
                    Vector3 pos = rb.position;
                    // Props get a 0.3 upward bias and are normalised again. The impulse scales
                    // with mass clamped to 0.5..40 kg, so bodies in that range change speed by
                    // BumpPropForce times falloff. A 100 kg body gets the 40 kg impulse and moves
                    // less.
                    Vector3 dir = (Away(center, pos) + Vector3.up * 0.3f).normalized;
                    float mass = Mathf.Clamp(rb.mass, 0.5f, 40f);
                    rb.AddForce(dir * (BumpPropForce.Value * Falloff(center, pos, radius) * mass), ForceMode.Impulse);
                    propCount++;
                }
                catch { }
            }

            // Effects, network shock and sound run even when nothing was hit.
            BumpFx(center, radius);
            NetShock(center);
            PlayOneShot(GetBumpClip(), center, 1f, 60f);
            Log("bump speed=" + speed.ToString("0.##") + " enemies=" + enemies + " players=" + players + " props=" + propCount
                + (PowerTime.Value > 0f ? " power " + PowerTime.Value.ToString("0.#") + "s" : ""));
        }

        // outward from center, flattened; falls back to the view direction
        static Vector3 Away(Vector3 center, Vector3 pos)
        {
            Vector3 d = pos - center;
            // Halving y keeps pushes mostly level: a target 1 m out and 1 m up gives (1, 0.5)
            // before normalising. Within 1 cm of the centre, the head's forward is used with its y
            // removed, and world forward if that is vertical too.
            d.y *= 0.5f;
            if (d.sqrMagnitude < 0.0001f)
            {
                Vector3 f = Vector3.forward;
                try { if (BoneLib.Player.Head != null) f = BoneLib.Player.Head.forward; } catch { }
                f.y = 0f;
                d = f.sqrMagnitude > 0.0001f ? f : Vector3.forward;
            }
            return d.normalized;
        }

        // full strength at center, 40% at the edge
        static float Falloff(Vector3 center, Vector3 pos, float radius)
        {
            // Distance is divided by the radius (floored at 0.1) and clamped to 0..1, so a
            // collider reaching in from beyond the radius still gets 0.4.
            float t = Mathf.Clamp01((pos - center).magnitude / Mathf.Max(0.1f, radius));
            return 1f - 0.6f * t;
        }

        /// <summary>
        /// Gives the same velocity change to every non-kinematic rigidbody under the brain, so the
        /// whole body moves together whatever each part weighs. Errors are logged, not thrown.
        /// </summary>
        static void PushBody(AIBrain brain, Vector3 vel)
        {
            try
            {
                foreach (Rigidbody rb in brain.GetComponentsInChildren<Rigidbody>())
                {
                    if (rb != null && !rb.isKinematic) rb.AddForce(vel, ForceMode.VelocityChange);
                }
            }
            catch (System.Exception ex)
            {
                MelonLoader.Melon<DalvanixMod>.Logger.Error("fist push: " + ex);
            }
        }

        /// <summary>
        /// Builds a blunt attack at point, with its normal facing back along dir. Every caller here
        /// passes zero damage.
        /// </summary>
        static Attack MakeAttack(float damage, Vector3 point, Vector3 dir, Collider col)
        {
            return new Attack
            {
                damage = damage,
                normal = -dir,
                origin = point,
                direction = dir,
                backFacing = false,
                attackType = AttackType.Blunt,
                collider = col
            };
        }

        // own rig or own sword
        static bool IsMine(Collider c, RigManager myRm)
        {
            // Any exception, for example from a destroyed transform, counts as not mine.
            try
            {
                if (myRm != null && c.transform.IsChildOf(myRm.transform)) return true;
                GameObject sword = DalvanixMod.CurrentSword;
                if (sword != null && c.transform.IsChildOf(sword.transform)) return true;
            }
            catch { }
            return false;
        }

        // ---- power punch ----

        internal static void FixedUpdate()
        {
            // NetDrive runs first and whether or not power is on, so network glow objects keep
            // following the hands.
            NetDrive();
            // Clearing _hasPrev whenever sampling stops prevents a huge velocity from a stale
            // position when it starts again.
            if (!Powered) { _hasPrev = false; return; }

            Hand lh = null, rh = null;
            try
            {
                lh = BoneLib.Player.LeftHand;
                rh = BoneLib.Player.RightHand;
            }
            catch { }
            if (lh == null || rh == null) { _hasPrev = false; return; }

            Vector3 lp, rp;
            try
            {
                lp = lh.transform.position;
                rp = rh.transform.position;
            }
            catch
            {
                _hasPrev = false;
                return;
            }

            // Velocity is the change in position per physics step. Both hands need a previous
            // sample, so the first powered step only records positions.
            float dt = Mathf.Max(0.0001f, Time.fixedDeltaTime);
            if (_hasPrev)
            {
                PowerHand(true, lp, (lp - _prevL) / dt);
                PowerHand(false, rp, (rp - _prevR) / dt);
            }
            _prevL = lp;
            _prevR = rp;
            _hasPrev = true;
        }

        /// <summary>
        /// Probes a small sphere just ahead of a fast empty fist and power-hits what it touches.
        /// Each target must pass Fresh, so one swing hits a target at most once per 0.4 s even
        /// though several physics steps fall inside it.
        /// </summary>
        static void PowerHand(bool left, Vector3 pos, Vector3 vel)
        {
            float spd = vel.magnitude;
            if (spd < PowerSpeed.Value) return;
            if (!IsFist(left)) return;

            Vector3 dir = vel / spd;
            RigManager myRm = null;
            try { myRm = BoneLib.Player.RigManager; } catch { }
            // The probe sits 5 cm ahead along the motion and has radius PunchProbe.
            Vector3 probe = pos + dir * 0.05f;

            try
            {
                Il2CppReferenceArray<Collider> cs = Physics.OverlapSphere(probe, PunchProbe, -1, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < cs.Length; i++)
                {
                    Collider c = cs[i];
                    if (c == null || IsMine(c, myRm)) continue;

                    Vector3 pt = probe;
                    // The closest point on the collider becomes the hit point for effects and
                    // force. If that fails, the probe centre is used.
                    try { pt = c.ClosestPoint(probe); } catch { }

                    AIBrain brain = null;
                    try { brain = c.GetComponentInParent<AIBrain>(); } catch { }
                    if (brain != null)
                    {
                        if (Fresh(brain.Pointer)) PowerHitEnemy(brain, c, pt, dir);
                        continue;
                    }

                    RigManager rm = null;
                    try { rm = c.GetComponentInParent<RigManager>(); } catch { }
                    if (rm != null)
                    {
                        // Player hits also need a server session and HitPlayers. Fresh comes last,
                        // so a rejected rig does not use up its cooldown slot.
                        if (FusionSword.InServer && Dropkick.HitPlayers.Value && FusionDropkick.IsOtherPlayer(rm) && Fresh(rm.Pointer))
                        {
                            float kb = PowerKnockback.Value;
                            Attack attack = MakeAttack(0f, pt, dir, c);
                            string who;
                            // Knockback is kb along the swing plus a quarter of kb upward: 15 m/s
                            // forward and 3.75 m/s up at the default.
                            bool ok = FusionDropkick.HitPlayer(rm, c, attack, dir * kb + Vector3.up * (kb * 0.25f), 0f, out who);
                            HitFx(pt);
                            Dropkick.PunchSoundAt(pt);
                            Log("power punch player " + who + " ok=" + ok);
                        }
                        // Any rig stops here, so a player's own rigidbodies are never pushed as
                        // props.
                        continue;
                    }

                    Rigidbody rb = null;
                    try { rb = c.attachedRigidbody; } catch { }
                    if (rb != null && !rb.isKinematic && Fresh(rb.Pointer))
                    {
                        float mass = Mathf.Clamp(rb.mass, 0.5f, 40f);
                        // Props take half the knockback as an impulse scaled by clamped mass. It
                        // is applied at the contact point, so off-centre hits also spin them.
                        rb.AddForceAtPosition(dir * (PowerKnockback.Value * 0.5f * mass), pt, ForceMode.Impulse);
                        HitFx(pt);
                    }
                }
            }
            catch (System.Exception ex)
            {
                MelonLoader.Melon<DalvanixMod>.Logger.Error("power punch: " + ex);
            }
        }

        /// <summary>
        /// Returns true and stamps the time when the key is new or was last hit at least
        /// SameTargetDelay ago. Otherwise it returns false without updating. Example: hits at 1.00
        /// s and 1.30 s on one key refuse the second, and 1.45 s is accepted.
        /// </summary>
        static bool Fresh(nint key)
        {
            float last;
            if (_hitAt.TryGetValue(key, out last) && Time.time - last < SameTargetDelay) return false;
            _hitAt[key] = Time.time;
            return true;
        }

        /// <summary>
        /// Effects and sound play locally at once. Ragdoll and push go through RunWhenOwned as in
        /// the bump, with a quarter of the knockback added upward.
        /// </summary>
        static void PowerHitEnemy(AIBrain brain, Collider col, Vector3 pt, Vector3 dir)
        {
            string name = "?";
            try { name = brain.gameObject.name; } catch { }
            HitFx(pt);
            Dropkick.PunchSoundAt(pt);
            float kb = PowerKnockback.Value;
            Vector3 vel = dir * kb + Vector3.up * (kb * 0.25f);
            float rag = PowerRagdoll.Value;
            PuppetMaster pm = null;
            try { pm = brain.puppetMaster; } catch { }
            FusionNpc.RunWhenOwned(pm, () =>
            {
                if (rag > 0f) Dropkick.MakeLimp(brain, rag);
                PushBody(brain, vel);
            }, "power punch " + name);
            Log("power punch " + name);
        }

        // ---- hand glow ----

        static void SetGlow(bool on)
        {
            // Hands are read only when on is true. Passing null to both slots removes the glows.
            Hand lh = null, rh = null;
            if (on)
            {
                try
                {
                    lh = BoneLib.Player.LeftHand;
                    rh = BoneLib.Player.RightHand;
                }
                catch { }
            }
            UpdateGlow(0, on ? lh : null);
            UpdateGlow(1, on ? rh : null);
        }

        /// <summary>
        /// The material is destroyed separately because each glow creates its own.
        /// </summary>
        static void DestroyGlow(Glow g)
        {
            if (g == null) return;
            try { if (g.Go != null) Object.Destroy(g.Go); } catch { }
            try { if (g.Mat != null) Object.Destroy(g.Mat); } catch { }
        }

        /// <summary>
        /// Slot i (0 left, 1 right) keeps one glowing sphere with a point light on a powered hand,
        /// made again when the hand changes; a null hand removes it.
        /// </summary>
        static void UpdateGlow(int i, Hand hand)
        {
            Glow g = _glow[i];
            if (hand == null)
            {
                DestroyGlow(g);
                _glow[i] = null;
                return;
            }
            try
            {
                // Rebuilt when missing, already destroyed, or built for a different hand pointer,
                // so a new rig gets a fresh glow.
                if (g == null || g.Go == null || g.Hand != hand.Pointer)
                {
                    DestroyGlow(g);
                    Material mat = FxMaterials.New();
                    GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    go.name = "dalvanix_FistGlow";
                    StripCollider(go);
                    ApplyMat(go, mat);
                    // If FxMaterials.New gives no material, the renderer's own material instance
                    // is kept so colour updates still have a target.
                    if (mat == null)
                    {
                        try { mat = go.GetComponent<Renderer>().material; } catch { }
                    }
                    go.transform.localScale = Vector3.one * 0.14f;
                    Light l = go.AddComponent<Light>();
                    l.type = LightType.Point;
                    l.color = PowerColor;
                    l.range = 0.6f;
                    g = new Glow { Go = go, Mat = mat, Light = l, Hand = hand.Pointer };
                    _glow[i] = g;
                }
                g.Go.transform.position = hand.transform.position;
                // A slow pulse, so a powered hand reads as charged.
                float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 8f);
                // pulse runs from 0.5 to 1.0 at 8 rad/s, about 1.3 cycles a second, and the colour
                // and light scale with it together.
                FxMaterials.SetColor(g.Mat, PowerColor * (1.3f * pulse), 0.45f);
                if (g.Light != null) g.Light.intensity = 1.5f * pulse;
            }
            catch { }
        }

        // ---- trails ----

        internal static void LateUpdate()
        {
            // Trails off: destroy any ribbons and skip the scan.
            if (!TrailEnabled.Value)
            {
                if (_ribbons.Count > 0) ClearRibbons();
                return;
            }

            // Rigs are scanned at most once a second. Between scans, ribbons follow the transforms
            // already found.
            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 1f;
                ScanRigs();
            }
            if (_ribbons.Count == 0) return;

            Vector3 cam = Vector3.zero;
            bool hasCam = false;
            try
            {
                if (BoneLib.Player.Head != null) { cam = BoneLib.Player.Head.position; hasCam = true; }
            }
            catch { }
            // Without a head position the strips cannot face the camera, so no points are added or
            // aged this frame.
            if (!hasCam) return;

            float now = Time.time;
            // Trail life is clamped to 0.05..2 s.
            float life = Mathf.Clamp(TrailTime.Value, 0.05f, 2f);
            float dt = Mathf.Max(0.0001f, Time.deltaTime);
            List<nint> dead = null;

            foreach (KeyValuePair<nint, Ribbon> kv in _ribbons)
            {
                Ribbon rib = kv.Value;
                Vector3 pos;
                try
                {
                    // Ribbons whose source is gone or throws are gathered here and removed after
                    // the loop, because the dictionary cannot change while it is enumerated.
                    if (rib.Src == null)
                    {
                        (dead ??= new List<nint>()).Add(kv.Key);
                        continue;
                    }
                    pos = rib.Src.position;
                }
                catch
                {
                    (dead ??= new List<nint>()).Add(kv.Key);
                    continue;
                }

                // The new speed sample counts for 40% of the smoothed value. The first frame only
                // stores the position.
                if (rib.HasLast) rib.Speed = Mathf.Lerp(rib.Speed, (pos - rib.Last).magnitude / dt, 0.4f);
                rib.Last = pos;
                rib.HasLast = true;

                // With TrailFistOnly set, your own hands emit only while making a fist. Other
                // players' hands are never checked for a fist.
                bool emit = rib.Speed >= TrailSpeed.Value && (!rib.Mine || !TrailFistOnly.Value || IsFist(rib.Left));
                if (emit)
                {
                    int n = rib.P.Count;
                    // A point within 1 cm of the last one only refreshes its time, so a paused
                    // hand does not pile up duplicates.
                    if (n != 0 && (rib.P[n - 1] - pos).sqrMagnitude <= 0.0001f)
                    {
                        rib.T[n - 1] = now;
                    }
                    else
                    {
                        rib.P.Add(pos);
                        rib.T.Add(now);
                    }
                }

                // Points are dropped from the oldest end, first by age and then down to
                // MaxTrailPoints. P and T shrink together so their indices stay matched.
                while (rib.P.Count > 0 && now - rib.T[0] > life)
                {
                    rib.P.RemoveAt(0);
                    rib.T.RemoveAt(0);
                }
                while (rib.P.Count > MaxTrailPoints)
                {
                    rib.P.RemoveAt(0);
                    rib.T.RemoveAt(0);
                }

                // Only your own ribbons turn orange while powered.
                Color color = rib.Mine && Powered ? PowerColor : TrailColor;
                BuildRibbon(rib, cam, now, life, color);
            }

            if (dead != null)
            {
                foreach (nint key in dead)
                {
                    DestroyRibbon(_ribbons[key]);
                    _ribbons.Remove(key);
                }
            }
        }

        // hands of every rig wearing this avatar (own always, others if enabled)
        static void ScanRigs()
        {
            // Builds the set of hand transforms to track. Afterwards, any ribbon whose key is not
            // in that set is destroyed.
            HashSet<nint> keep = new HashSet<nint>();
            RigManager myRm = null;
            try { myRm = BoneLib.Player.RigManager; } catch { }

            try
            {
                // Searches every loaded RigManager.
                Il2CppArrayBase<RigManager> all = Object.FindObjectsOfType<RigManager>();
                if (all != null)
                {
                    foreach (RigManager rm in all)
                    {
                        if (rm == null) continue;
                        bool mine = myRm != null && rm.Pointer == myRm.Pointer;
                        // Other players' rigs are skipped when TrailOthers is off, and any rig not
                        // wearing the target avatar is skipped.
                        if (!mine && !TrailOthers.Value) continue;

                        Il2CppSLZ.VRMK.Avatar av = null;
                        try { av = rm.avatar; } catch { }
                        if (!DalvanixMod.IsTarget(av)) continue;

                        PhysicsRig pr = null;
                        try { pr = rm.physicsRig; } catch { }
                        if (pr == null) continue;

                        Transform lt = null, rt = null;
                        try
                        {
                            // Hands are found by child name under the physics rig. For your own
                            // rig, BoneLib's hands fill in when that lookup fails.
                            lt = pr.transform.Find("Hand (left)");
                            rt = pr.transform.Find("Hand (right)");
                        }
                        catch { }

                        if (mine)
                        {
                            try { if (lt == null && BoneLib.Player.LeftHand != null) lt = BoneLib.Player.LeftHand.transform; } catch { }
                            try { if (rt == null && BoneLib.Player.RightHand != null) rt = BoneLib.Player.RightHand.transform; } catch { }
                        }

                        AddHand(lt, mine, true, keep);
                        AddHand(rt, mine, false, keep);
                    }
                }
            }
            catch (System.Exception ex)
            {
                MelonLoader.Melon<DalvanixMod>.Logger.Error("fist trail scan: " + ex);
            }

            List<nint> gone = null;
            foreach (KeyValuePair<nint, Ribbon> kv in _ribbons)
            {
                if (!keep.Contains(kv.Key)) (gone ??= new List<nint>()).Add(kv.Key);
            }
            if (gone != null)
            {
                foreach (nint key in gone)
                {
                    DestroyRibbon(_ribbons[key]);
                    _ribbons.Remove(key);
                }
            }
        }

        /// <summary>
        /// An existing ribbon keeps its points and mesh and only updates its flags. A new one
        /// starts empty with no object; BuildRibbon creates that once two points exist.
        /// </summary>
        static void AddHand(Transform t, bool mine, bool left, HashSet<nint> keep)
        {
            if (t == null) return;
            nint key = t.Pointer;
            keep.Add(key);
            Ribbon rib;
            if (_ribbons.TryGetValue(key, out rib))
            {
                rib.Mine = mine;
                rib.Left = left;
                return;
            }
            _ribbons[key] = new Ribbon { Src = t, Mine = mine, Left = left };
            Log("trail hand " + (left ? "L" : "R") + (mine ? " (me)" : " (other player)"));
        }

        // camera-facing strip, thinner and fainter toward the old end
        static void BuildRibbon(Ribbon r, Vector3 cam, float now, float life, Color color)
        {
            int n = r.P.Count;
            // Fewer than two points cannot form a strip, so the object is hidden but kept for
            // reuse.
            if (n < 2)
            {
                try { if (r.Go != null && r.Go.activeSelf) r.Go.SetActive(false); } catch { }
                return;
            }
            if (!EnsureRibbonObject(r)) return;

            try
            {
                if (!r.Go.activeSelf) r.Go.SetActive(true);
                // The colour is sent to the material only when it changes. MatColor starts at -1,
                // so the first build always sets it.
                if (!SameColor(r.MatColor, color))
                {
                    FxMaterials.SetColor(r.Mat, color * 1.4f, 0.8f);
                    r.MatColor = color;
                }

                float half = Mathf.Clamp(TrailWidth.Value, 0.01f, 1f) * 0.5f;
                Vector3[] verts = new Vector3[n * 2];
                Color[] cols = new Color[n * 2];
                for (int i = 0; i < n; i++)
                {
                    Vector3 p = r.P[i];
                    // The side vector is perpendicular to both the path and the line to the
                    // camera, so the strip faces the viewer. The last point uses the segment
                    // before it, and world up is used when the two are parallel.
                    Vector3 side = Vector3.Cross(i < n - 1 ? r.P[i + 1] - p : p - r.P[i - 1], cam - p);
                    if (side.sqrMagnitude < 1e-10f) side = Vector3.up;
                    side.Normalize();
                    // The factor k = (1 - age) × lerp(0.15, 1, along) scales width and colour.
                    // Example: the middle of 5 points (along 0.5) at half its life gives 0.5 ×
                    // 0.575 ≈ 0.29 of full width.
                    float age = Mathf.Clamp01((now - r.T[i]) / life);
                    float along = (float)i / (float)(n - 1);
                    float k = (1f - age) * Mathf.Lerp(0.15f, 1f, along);
                    float w = half * k;
                    verts[i * 2] = p - side * w;
                    verts[i * 2 + 1] = p + side * w;
                    // The vertex colour carries k in every channel, alpha included, so old points
                    // fade as well as thin.
                    Color c = new Color(k, k, k, k);
                    cols[i * 2] = c;
                    cols[i * 2 + 1] = c;
                }

                // both faces
                int[] tris = new int[(n - 1) * 12];
                // Each segment between two point pairs gets two triangles in each winding, 12
                // indices per segment.
                int ti = 0;
                for (int i = 0; i < n - 1; i++)
                {
                    int a = i * 2;
                    int b = a + 1;
                    int c = a + 2;
                    int d = a + 3;
                    tris[ti++] = a; tris[ti++] = c; tris[ti++] = b;
                    tris[ti++] = b; tris[ti++] = c; tris[ti++] = d;
                    tris[ti++] = a; tris[ti++] = b; tris[ti++] = c;
                    tris[ti++] = b; tris[ti++] = d; tris[ti++] = c;
                }

                // Triangles are cleared before the vertex array shrinks, because the mesh rejects
                // triangles that point past the new vertex count.
                r.Mesh.triangles = new int[0];
                r.Mesh.vertices = verts;
                r.Mesh.colors = cols;
                r.Mesh.triangles = tris;
                // Vertices are in world space on an object at the origin with no rotation, so
                // bounds must be recomputed every rebuild.
                r.Mesh.RecalculateBounds();
            }
            catch (System.Exception ex)
            {
                MelonLoader.Melon<DalvanixMod>.Logger.Error("fist trail mesh: " + ex);
            }
        }

        /// <summary>
        /// Equal when every channel, alpha included, differs by less than 0.0001.
        /// </summary>
        static bool SameColor(Color a, Color b)
        {
            return Mathf.Abs(a.r - b.r) < 0.0001f && Mathf.Abs(a.g - b.g) < 0.0001f
                && Mathf.Abs(a.b - b.b) < 0.0001f && Mathf.Abs(a.a - b.a) < 0.0001f;
        }

        /// <summary>
        /// Reuses the object and mesh when both exist. Otherwise it destroys any partial leftovers
        /// and builds a new object with its own mesh and material and shadows off.
        /// </summary>
        static bool EnsureRibbonObject(Ribbon r)
        {
            try
            {
                if (r.Go != null && r.Mesh != null) return true;
            }
            catch { }

            try
            {
                DestroyRibbon(r);
                Mesh mesh = new Mesh();
                mesh.name = "dalvanix_FistTrail";
                // DontUnloadUnusedAsset keeps the mesh from being unloaded as unused;
                // DestroyRibbon frees it explicitly.
                mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Material mat = FxMaterials.New();
                GameObject go = new GameObject("dalvanix_FistTrail");
                go.transform.position = Vector3.zero;
                go.transform.rotation = Quaternion.identity;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                if (mat != null) mr.sharedMaterial = mat;
                else
                {
                    try { mat = mr.material; } catch { }
                }
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                r.Go = go;
                r.Mesh = mesh;
                r.Mat = mat;
                r.MatColor = new Color(-1f, -1f, -1f, -1f);
                return true;
            }
            catch (System.Exception ex)
            {
                MelonLoader.Melon<DalvanixMod>.Logger.Error("fist trail object: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Fields are nulled after destroying, so a second call does nothing and EnsureRibbonObject
        /// rebuilds on the next use.
        /// </summary>
        static void DestroyRibbon(Ribbon r)
        {
            if (r == null) return;
            try { if (r.Go != null) Object.Destroy(r.Go); } catch { }
            try { if (r.Mesh != null) Object.Destroy(r.Mesh); } catch { }
            try { if (r.Mat != null) Object.Destroy(r.Mat); } catch { }
            r.Go = null;
            r.Mesh = null;
            r.Mat = null;
        }

        static void ClearRibbons()
        {
            foreach (KeyValuePair<nint, Ribbon> kv in _ribbons) DestroyRibbon(kv.Value);
            _ribbons.Clear();
        }

        // ---- local effects ----

        static void BumpFx(Vector3 at, float radius)
        {
            // Two expanding spheres: a bright flash with a point light (intensity 10, range 6) and
            // a larger, half-transparent glow with no light.
            Sphere(at, FlashColor * 2f, 0.35f, 0.25f, 3f, 10f, 6f, 1f);
            Sphere(at, PowerColor * 1.5f, 0.5f, 0.45f, 4f, 0f, 0f, 0.5f);

            Vector3 up = Vector3.up;
            Vector3 fwd = Vector3.forward;
            try { if (BoneLib.Player.Head != null) fwd = BoneLib.Player.Head.forward; } catch { }
            // Grow is chosen so the ring ends near the shock size. With radius 4 the scale goes
            // from 0.4 to 0.4 × (1 + 20) = 8.4, and the mesh's 0.5 outer radius puts the edge
            // about 4.2 m out. The view-facing ring ends at about 2.5 m.
            Ring(at, up, PowerColor * 1.6f, 0.4f, 0.5f, radius * 2f / 0.4f, 0.8f);
            Ring(at, fwd, FlashColor * 1.4f, 0.25f, 0.35f, radius * 1.2f / 0.25f, 0.7f);

            // sparks
            try
            {
                // Ten spark cylinders point in random directions, each 0.3..0.8 m long, with the
                // inner end 5 cm from the centre. Kind 1 makes UpdateFx thin and stretch them as
                // they fade.
                for (int i = 0; i < 10; i++)
                {
                    Vector3 dir = Random.onUnitSphere;
                    float len = Random.Range(0.3f, 0.8f);
                    Material mat = FxMaterials.New();
                    GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    go.name = "dalvanix_FistFx";
                    StripCollider(go);
                    ApplyMat(go, mat);
                    if (mat == null)
                    {
                        try { mat = go.GetComponent<Renderer>().material; } catch { }
                    }
                    go.transform.SetPositionAndRotation(at + dir * (len * 0.5f + 0.05f), Quaternion.FromToRotation(Vector3.up, dir));
                    go.transform.localScale = new Vector3(0.025f, len * 0.5f, 0.025f);
                    Fx fx = new Fx
                    {
                        Go = go,
                        Mat = mat,
                        C = PowerColor * 1.8f,
                        Start = Time.time,
                        Dur = Random.Range(0.2f, 0.35f),
                        BaseScale = go.transform.localScale,
                        Kind = 1
                    };
                    FxMaterials.SetColor(mat, fx.C, 1f);
                    _fx.Add(fx);
                }
            }
            catch { }
        }

        /// <summary>
        /// A smaller flash with a light, plus a glow sphere, at a punch contact point.
        /// </summary>
        static void HitFx(Vector3 at)
        {
            Sphere(at, FlashColor * 1.8f, 0.15f, 0.18f, 3f, 4f, 3f, 1f);
            Sphere(at, PowerColor * 1.4f, 0.25f, 0.3f, 2.5f, 0f, 0f, 0.6f);
        }

        /// <summary>
        /// Spawns a sphere with no collider and registers it as Kind 0. A point light is added only
        /// when light is greater than 0, and any failure silently drops the effect.
        /// </summary>
        static void Sphere(Vector3 at, Color c, float size, float dur, float grow, float light, float range, float alpha)
        {
            try
            {
                Material mat = FxMaterials.New();
                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                go.name = "dalvanix_FistFx";
                StripCollider(go);
                ApplyMat(go, mat);
                if (mat == null)
                {
                    try { mat = go.GetComponent<Renderer>().material; } catch { }
                }
                go.transform.position = at;
                go.transform.localScale = Vector3.one * size;
                Fx fx = new Fx
                {
                    Go = go,
                    Mat = mat,
                    C = c,
                    Alpha = alpha,
                    Start = Time.time,
                    Dur = dur,
                    Grow = grow,
                    BaseScale = go.transform.localScale,
                    Kind = 0
                };
                FxMaterials.SetColor(mat, c, alpha);
                if (light > 0f)
                {
                    Light l = go.AddComponent<Light>();
                    l.type = LightType.Point;
                    l.color = c;
                    l.range = range;
                    l.intensity = light;
                    fx.Light = l;
                    fx.LightBase = light;
                }
                _fx.Add(fx);
            }
            catch { }
        }

        /// <summary>
        /// The ring mesh is flat in XZ and is rotated from up to normal, so it lies across normal.
        /// A near-zero normal falls back to up. Only X and Z are scaled, so it widens without
        /// gaining thickness.
        /// </summary>
        static void Ring(Vector3 at, Vector3 normal, Color c, float size, float dur, float grow, float alpha)
        {
            try
            {
                if (_ringMesh == null) _ringMesh = BuildRingMesh();
                Material mat = FxMaterials.New();
                GameObject go = new GameObject("dalvanix_FistRing");
                go.AddComponent<MeshFilter>().sharedMesh = _ringMesh;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                if (mat != null) mr.sharedMaterial = mat;
                else
                {
                    try { mat = mr.material; } catch { }
                }
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                go.transform.SetPositionAndRotation(at, Quaternion.FromToRotation(Vector3.up, normal.sqrMagnitude > 1e-06f ? normal.normalized : Vector3.up));
                go.transform.localScale = new Vector3(size, 1f, size);
                Fx fx = new Fx
                {
                    Go = go,
                    Mat = mat,
                    C = c,
                    Alpha = alpha,
                    Start = Time.time,
                    Dur = dur,
                    Grow = grow,
                    BaseScale = go.transform.localScale,
                    Kind = 2
                };
                FxMaterials.SetColor(mat, c, alpha);
                _fx.Add(fx);
            }
            catch { }
        }

        // flat double-sided ring, inner radius 0.42, outer 0.5
        static Mesh BuildRingMesh()
        {
            // 41 pairs of inner and outer vertices go round the circle. The last pair repeats the
            // first angle, so the strip closes without wrapping indices. 40 segments × 12 indices
            // gives 480.
            Vector3[] verts = new Vector3[82];
            Color[] cols = new Color[verts.Length];
            for (int i = 0; i <= 40; i++)
            {
                float ang = i / 40f * Mathf.PI * 2f;
                float cos = Mathf.Cos(ang);
                float sin = Mathf.Sin(ang);
                verts[i * 2] = new Vector3(cos * 0.42f, 0f, sin * 0.42f);
                verts[i * 2 + 1] = new Vector3(cos * 0.5f, 0f, sin * 0.5f);
                cols[i * 2] = Color.white;
                cols[i * 2 + 1] = Color.white;
            }

            int[] tris = new int[480];
            int ti = 0;
            for (int i = 0; i < 40; i++)
            {
                int a = i * 2;
                int b = a + 1;
                int c = a + 2;
                int d = a + 3;
                tris[ti++] = a; tris[ti++] = c; tris[ti++] = b;
                tris[ti++] = b; tris[ti++] = c; tris[ti++] = d;
                tris[ti++] = a; tris[ti++] = b; tris[ti++] = c;
                tris[ti++] = b; tris[ti++] = d; tris[ti++] = c;
            }

            Mesh mesh = new Mesh();
            mesh.name = "dalvanix_FistRing";
            mesh.vertices = verts;
            mesh.colors = cols;
            mesh.triangles = tris;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return mesh;
        }

        static void UpdateFx()
        {
            // Iterates backward so RemoveAt does not skip entries. t is elapsed time over
            // duration, with duration floored at 0.01 s. At t ≥ 1, or once the object is gone, its
            // object and material are destroyed.
            for (int i = _fx.Count - 1; i >= 0; i--)
            {
                Fx fx = _fx[i];
                float t = (Time.time - fx.Start) / Mathf.Max(0.01f, fx.Dur);
                bool gone = true;
                // gone starts true, so an exception from a destroyed object also removes the
                // entry.
                try { gone = fx.Go == null; } catch { }

                if (gone || t >= 1f)
                {
                    try { if (fx.Go != null) Object.Destroy(fx.Go); } catch { }
                    try { if (fx.Mat != null) Object.Destroy(fx.Mat); } catch { }
                    _fx.RemoveAt(i);
                    continue;
                }

                try
                {
                    float fade = 1f - t;
                    switch (fx.Kind)
                    {
                        case 1: // spark
                            // Sparks: colour fades with fade², width shrinks to zero and length
                            // grows to 1.8×.
                            FxMaterials.SetColor(fx.Mat, fx.C * (fade * fade), fx.Alpha);
                            fx.Go.transform.localScale = new Vector3(fx.BaseScale.x * fade, fx.BaseScale.y * (1f + 0.8f * t), fx.BaseScale.z * fade);
                            break;
                        case 2: // ring
                            // The ring eases out with 1 - (1 - t)², so at t = 0.5 it has covered
                            // 75% of its growth, while colour and alpha fade linearly.
                            float ease = 1f - (1f - t) * (1f - t);
                            FxMaterials.SetColor(fx.Mat, fx.C * fade, fx.Alpha * fade);
                            fx.Go.transform.localScale = new Vector3(fx.BaseScale.x * (1f + fx.Grow * ease), 1f, fx.BaseScale.z * (1f + fx.Grow * ease));
                            break;
                        default: // sphere
                            // Spheres grow linearly up to 1 + Grow times their base size while
                            // colour fades with fade².
                            FxMaterials.SetColor(fx.Mat, fx.C * (fade * fade), fx.Alpha);
                            fx.Go.transform.localScale = fx.BaseScale * (1f + fx.Grow * t);
                            break;
                    }
                    // Any light dims linearly to zero along with the effect.
                    if (fx.Light != null) fx.Light.intensity = fx.LightBase * fade;
                }
                catch { }
            }
        }

        static void ClearFx()
        {
            foreach (Fx fx in _fx)
            {
                try { if (fx.Go != null) Object.Destroy(fx.Go); } catch { }
                try { if (fx.Mat != null) Object.Destroy(fx.Mat); } catch { }
            }
            _fx.Clear();
        }

        /// <summary>
        /// The collider is disabled before the deferred Destroy, so the effect cannot block or be
        /// hit for the rest of this frame.
        /// </summary>
        static void StripCollider(GameObject go)
        {
            try
            {
                Collider c = go.GetComponent<Collider>();
                if (c != null)
                {
                    c.enabled = false;
                    Object.Destroy(c);
                }
            }
            catch { }
        }

        /// <summary>
        /// A null material leaves the renderer's default in place. Shadows are turned off either
        /// way.
        /// </summary>
        static void ApplyMat(GameObject go, Material m)
        {
            try
            {
                Renderer r = go.GetComponent<Renderer>();
                if (r == null) return;
                if (m != null) r.material = m;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            catch { }
        }

        // ---- network effects (for players without the mod) ----

        static bool NetAllowed => NetFx != null && NetFx.Value && FusionSword.InServer && Time.time >= _netFailUntil;

        /// <summary>
        /// Spawns the shockwave object for others, facing the head's forward, and queues it to die
        /// after ShockKillAfter. It is queued even if the spawn fails later, and NetShockUpdate
        /// still kills it on time.
        /// </summary>
        static void NetShock(Vector3 center)
        {
            if (!NetAllowed) return;
            Vector3 fwd = Vector3.forward;
            try { if (BoneLib.Player.Head != null) fwd = BoneLib.Player.Head.forward; } catch { }
            if (fwd.sqrMagnitude < 1e-06f) fwd = Vector3.forward;
            NetObj o = NetSpawn(ShockBarcode, center, Quaternion.LookRotation(fwd.normalized), false);
            o.KillAt = Time.time + ShockKillAfter;
            _netShock.Add(o);
        }

        /// <summary>
        /// Runs every Update before the avatar check, so shocks expire even after power or avatar
        /// changes.
        /// </summary>
        static void NetShockUpdate()
        {
            for (int i = _netShock.Count - 1; i >= 0; i--)
            {
                NetObj o = _netShock[i];
                if (Time.time < o.KillAt) continue;
                NetKill(o);
                _netShock.RemoveAt(i);
            }
        }

        static void NetGlowUpdate(bool on)
        {
            // Both glows are removed when not powered or when network effects are not allowed,
            // including during the 30 s pause after a failure.
            if (!on || !NetAllowed)
            {
                NetKillGlow();
                return;
            }
            Hand lh = null, rh = null;
            try
            {
                lh = BoneLib.Player.LeftHand;
                rh = BoneLib.Player.RightHand;
            }
            catch { }
            NetGlowHand(0, lh);
            NetGlowHand(1, rh);
        }

        static void NetGlowHand(int i, Hand hand)
        {
            Vector3 pos;
            try
            {
                // A missing or unreadable hand removes that slot's glow.
                if (hand == null)
                {
                    NetKillGlowAt(i);
                    return;
                }
                pos = hand.transform.position;
            }
            catch
            {
                NetKillGlowAt(i);
                return;
            }

            NetObj o = _netGlow[i];
            // Respawn when there is no object, it was killed, its spawn finished with no object,
            // or it is older than GlowRespawn. A pending request (Go null, Requested true) is left
            // to finish.
            if (o == null || o.Dead || (o.Go == null && !o.Requested) || Time.time - o.SpawnTime > GlowRespawn)
            {
                NetKillGlowAt(i);
                o = NetSpawn(GlowBarcode, pos, Quaternion.identity, true);
                _netGlow[i] = o;
            }
            // Only the target position is set here. NetDrive moves the object toward it in
            // FixedUpdate.
            o.Pos = pos;
        }

        static void NetKillGlowAt(int i)
        {
            NetObj o = _netGlow[i];
            if (o == null) return;
            NetKill(o);
            _netGlow[i] = null;
        }

        static void NetKillGlow()
        {
            NetKillGlowAt(0);
            NetKillGlowAt(1);
        }

        static void NetKillAll()
        {
            NetKillGlow();
            foreach (NetObj o in _netShock) NetKill(o);
            _netShock.Clear();
        }

        /// <summary>
        /// Returns the tracking object at once. RailNetFxImpl.Spawn fills in Go and Id through the
        /// callback, which may run later. Requested stays true until the callback runs or the call
        /// throws.
        /// </summary>
        static NetObj NetSpawn(string barcode, Vector3 pos, Quaternion rot, bool follow)
        {
            NetObj o = new NetObj { Barcode = barcode, Pos = pos, Rot = rot, SpawnTime = Time.time, Requested = true, Follow = follow };
            try
            {
                RailNetFxImpl.Spawn(barcode, pos, rot, (go, id) =>
                {
                    o.Requested = false;
                    if (go == null)
                    {
                        // A null object pauses all network effects for 30 seconds through
                        // _netFailUntil.
                        _netFailUntil = Time.time + 30f;
                        if (!_netLoggedFail)
                        {
                            _netLoggedFail = true;
                            MelonLoader.Melon<DalvanixMod>.Logger.Warning("[fist] net fx spawn failed: " + barcode + " (is the mod.io pack v1.4.0 installed?)");
                        }
                        return;
                    }
                    o.Id = id;
                    o.Go = go;
                    try { o.Rb = go.GetComponent<Rigidbody>(); } catch { }
                    // others see it, we use the local effects
                    HideLocal(o);
                    // If the object was killed while its request was pending, it is despawned as
                    // soon as it arrives.
                    if (o.Dead) NetDespawn(o);
                    Log("net fx spawned " + barcode + " id=" + id);
                });
            }
            catch (System.Exception ex)
            {
                o.Requested = false;
                MelonLoader.Melon<DalvanixMod>.Logger.Error("fist net spawn: " + ex);
            }
            return o;
        }

        /// <summary>
        /// The object is marked dead even if it has not arrived yet, so the spawn callback despawns
        /// it on arrival.
        /// </summary>
        static void NetKill(NetObj o)
        {
            if (o == null) return;
            o.Dead = true;
            if (o.Go != null) NetDespawn(o);
        }

        /// <summary>
        /// Turns the locally hidden parts back on and stops motion, then despawns by Id; Id 0 means
        /// there is no network id to despawn. The fields are cleared so later calls do nothing.
        /// </summary>
        static void NetDespawn(NetObj o)
        {
            if (o == null || o.Go == null) return;
            RestoreLocal(o);
            try
            {
                if (o.Rb != null)
                {
                    o.Rb.velocity = Vector3.zero;
                    o.Rb.angularVelocity = Vector3.zero;
                }
            }
            catch { }
            if (o.Id != 0) FusionSword.DespawnId(o.Id);
            o.Go = null;
            o.Rb = null;
            o.Id = 0;
        }

        static void HideLocal(NetObj o)
        {
            try
            {
                // Only components that were enabled are turned off and recorded, so RestoreLocal
                // turns back on exactly those. Renderers go in HiddenR, and lights and audio
                // sources go in HiddenB.
                foreach (Renderer r in o.Go.GetComponentsInChildren<Renderer>(true))
                {
                    if (r != null && r.enabled)
                    {
                        r.enabled = false;
                        o.HiddenR.Add(r);
                    }
                }
                foreach (Light l in o.Go.GetComponentsInChildren<Light>(true))
                {
                    if (l != null && l.enabled)
                    {
                        l.enabled = false;
                        o.HiddenB.Add(l);
                    }
                }
                foreach (AudioSource a in o.Go.GetComponentsInChildren<AudioSource>(true))
                {
                    if (a != null && a.enabled)
                    {
                        // Stopped before being disabled, so no sound already started keeps
                        // playing.
                        a.Stop();
                        a.enabled = false;
                        o.HiddenB.Add(a);
                    }
                }
            }
            catch { }
        }

        static void RestoreLocal(NetObj o)
        {
            try
            {
                foreach (Renderer r in o.HiddenR)
                {
                    if (r != null) r.enabled = true;
                }
                foreach (Behaviour b in o.HiddenB)
                {
                    if (b != null) b.enabled = true;
                }
            }
            catch { }
            // The lists are cleared even if restoring threw partway.
            o.HiddenR.Clear();
            o.HiddenB.Clear();
        }

        // glow objects follow the hands through their rigidbody
        static void NetDrive()
        {
            // Velocity is set to close the gap to the hand in one physics step, and rotation is
            // held still. Example: 3 cm off with a 0.02 s step gives 1.5 m/s.
            for (int i = 0; i < _netGlow.Length; i++)
            {
                NetObj o = _netGlow[i];
                if (o == null || !o.Follow || o.Rb == null || o.Go == null) continue;
                try
                {
                    if (!o.Go.activeInHierarchy) continue;
                    float dt = Mathf.Max(Time.fixedDeltaTime, 0.0001f);
                    o.Rb.velocity = (o.Pos - o.Rb.position) / dt;
                    o.Rb.angularVelocity = Vector3.zero;
                }
                catch { }
            }
        }

        // ---- sound ----

        static void PlayOneShot(AudioClip clip, Vector3 at, float vol, float maxDist)
        {
            // Builds a temporary fully 3D source with linear rolloff from 2 m to maxDist and no
            // Doppler, and destroys it 0.2 s after the clip ends. A Volume of 0 skips playback;
            // otherwise the level is vol times Volume clamped to 0..2.
            if (clip == null || Volume.Value <= 0f) return;
            try
            {
                GameObject go = new GameObject("dalvanix_FistSound");
                go.transform.position = at;
                AudioSource src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.spatialBlend = 1f;
                src.minDistance = 2f;
                src.maxDistance = maxDist;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.dopplerLevel = 0f;
                src.volume = Mathf.Clamp(Volume.Value, 0f, 2f) * vol;
                src.loop = false;
                src.Play();
                Object.Destroy(go, clip.length + 0.2f);
            }
            catch (System.Exception ex)
            {
                MelonLoader.Melon<DalvanixMod>.Logger.Error("fist sound: " + ex);
            }
        }

        // synthesized thump: noise click + falling sine + low rumble
        static AudioClip GetBumpClip()
        {
            // Built once and cached. If creation fails the cache stays null, so the next call
            // tries again.
            if (_bumpClip != null) return _bumpClip;

            float seconds = 1.4f;
            // 1.4 s at 44100 Hz gives 61740 mono samples.
            int count = (int)(Rate * seconds);
            float[] data = new float[count];
            // The fixed seed makes the noise identical every time the clip is built.
            System.Random rng = new System.Random(23);
            double phase = 0d;
            float lp1 = 0f;
            float lp2 = 0f;
            for (int i = 0; i < count; i++)
            {
                float t = (float)i / Rate;
                float noise = (float)(rng.NextDouble() * 2d - 1d);
                // The click is noise decaying with exp(-90t), down to about 1% after 50 ms.
                float click = noise * Mathf.Exp(-t * 90f) * 1.1f;
                // Pitch glides from 133 Hz toward 38 Hz. Phase is summed sample by sample, so the
                // glide stays continuous.
                double freq = 95d * System.Math.Exp(-t * 4d) + 38d;
                phase += 2d * System.Math.PI * freq / Rate;
                float tone = (float)System.Math.Sin(phase) * Mathf.Exp(-t * 3.2f) * 1f;
                // Two one-pole low-pass stages turn the noise into a rumble. It fades in over the
                // first 30 ms and decays with exp(-2.4t).
                lp1 += (noise - lp1) * 0.06f;
                lp2 += (lp1 - lp2) * 0.3f;
                float rumble = lp2 * Mathf.Exp(-t * 2.4f) * 2.6f * Mathf.Clamp01(t / 0.03f);
                // The sum is scaled by 0.75 and hard-clipped to -1..1.
                data[i] = Mathf.Clamp((click + tone + rumble) * 0.75f, -1f, 1f);
            }

            try
            {
                AudioClip clip = AudioClip.Create("dalvanix_fist_bump", count, 1, Rate, false);
                clip.SetData(data, 0);
                clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _bumpClip = clip;
            }
            catch (System.Exception ex)
            {
                MelonLoader.Melon<DalvanixMod>.Logger.Error("fist audio clip: " + ex);
            }
            return _bumpClip;
        }

        // ---- data ----

        class Glow
        {
            /// <summary>
            /// Sphere object with its own material and light. Hand is the native pointer of the
            /// hand it was built for, which UpdateGlow compares.
            /// </summary>
            public GameObject Go;
            public Material Mat;
            public Light Light;
            public nint Hand;
        }

        /// <summary>
        /// Trail state for one hand transform. P and T are matched lists of world positions and
        /// their last emit times, oldest first, and always the same length.
        /// </summary>
        class Ribbon
        {
            public Transform Src;
            public bool Mine;
            public bool Left;
            public GameObject Go;
            public Mesh Mesh;
            public Material Mat;
            /// <summary>
            /// Colour last sent to Mat. It starts at -1 so the first build always sets it.
            /// </summary>
            public Color MatColor;
            public Vector3 Last;
            public bool HasLast;
            public float Speed;
            public readonly List<Vector3> P = new List<Vector3>();
            public readonly List<float> T = new List<float>();
        }

        /// <summary>
        /// Kind picks the animation in UpdateFx: 0 sphere, 1 spark, 2 ring. Sparks never set Alpha
        /// and use its default of 1.
        /// </summary>
        class Fx
        {
            public GameObject Go;
            public Material Mat;
            public Color C;
            public float Start;
            public float Dur;
            public float Grow;
            public Vector3 BaseScale;
            public Light Light;
            public float LightBase;
            public int Kind;
            public float Alpha = 1f;
        }

        /// <summary>
        /// Tracks one network-spawned effect from request to despawn.
        /// </summary>
        class NetObj
        {
            /// <summary>
            /// 0 means there is no network id.
            /// </summary>
            public ushort Id;
            public GameObject Go;
            public Rigidbody Rb;
            public Vector3 Pos;
            public float SpawnTime;
            /// <summary>
            /// True while a spawn request waits on its callback.
            /// </summary>
            public bool Requested;
            /// <summary>
            /// Set by NetKill; an object that arrives after this is despawned at once.
            /// </summary>
            public bool Dead;
            public bool Follow;
            public string Barcode;
            public Quaternion Rot = Quaternion.identity;
            public float KillAt = -1f;
            /// <summary>
            /// Components turned off by HideLocal and turned back on by RestoreLocal.
            /// </summary>
            public readonly List<Renderer> HiddenR = new List<Renderer>();
            public readonly List<Behaviour> HiddenB = new List<Behaviour>();
        }
    }
}
