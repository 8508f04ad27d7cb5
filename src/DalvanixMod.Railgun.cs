/*
 * Runs a charge-then-fire railgun for the worn avatar, driven by Update once per frame. Update
 * reads the player's hands, head and any held railgun, then decides whether a charge starts,
 * continues, is cancelled or fires. While firing it hands control to UpdateBeam, which calls Tick
 * every 0.1 s to trace the beam end, sweep for enemies, players and props, and apply damage,
 * pushes and recoil. All state is static and shared: charge and beam flags, the cooldown time,
 * per-shot hit tables, the list of one-shot effects, and the tables of other players' orbs and
 * beams built from network messages. Init must run before anything reads the preference entries,
 * and OnLevelUnloaded clears every scene object and per-level table. Meshes and audio clips are
 * generated in code and cached.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;

namespace Dalvanix
{
    /// <summary>
    /// Hold-charged railgun. With the railgun avatar worn: aim one arm straight out and hold
    /// the other hand on its wrist to charge, then let go to fire. With the railgun held,
    /// pull its trigger instead. One finite beam follows: it kills or damages enemies,
    /// hurts other players inside a server and pushes props. Then a cooldown.
    /// </summary>
    internal static class Railgun
    {
        /// <summary>
        /// Preference entries are created in Init and read live through .Value, so a menu change
        /// takes effect on the next frame or shot without a restart. Reading any of them before
        /// Init runs throws, because the fields are still null.
        /// </summary>
        internal static MelonPreferences_Category Cat;
        internal static MelonPreferences_Entry<bool> Enabled;
        internal static MelonPreferences_Entry<bool> LeftHanded;
        internal static MelonPreferences_Entry<string> Aim;
        internal static MelonPreferences_Entry<float> ChargeTime;
        internal static MelonPreferences_Entry<float> Cooldown;
        internal static MelonPreferences_Entry<float> BeamTime;
        internal static MelonPreferences_Entry<float> BeamSize;   // beam width (m), thin at the hand and widening to this
        internal static MelonPreferences_Entry<float> Range;
        internal static MelonPreferences_Entry<float> HitRadius;
        internal static MelonPreferences_Entry<bool> KillEnemies;
        internal static MelonPreferences_Entry<float> EnemyKnockback;
        internal static MelonPreferences_Entry<float> PropForce;
        internal static MelonPreferences_Entry<float> PlayerDamage;     // % of max health per hit (every 0.2s)
        internal static MelonPreferences_Entry<float> PlayerKnockback;
        internal static MelonPreferences_Entry<float> PlayerRagdoll;
        internal static MelonPreferences_Entry<float> EnemyDamage;
        internal static MelonPreferences_Entry<bool> NetFx;
        /// <summary>
        /// Set once RailNetFx.BeamUpdate has sent the first beam frame of a shot. StopBeam uses it
        /// to choose between RailNetFx.BeamEnd and a Fusion end message, and the start flag passed
        /// to BeamUpdate is its negation.
        /// </summary>
        static bool _netBeamStarted;
        /// <summary>
        /// Checked with a 0.01 s slack against 0.1 s ticks, so a player or a damage-mode enemy is
        /// hurt on every second tick instead of skipping one to timer jitter.
        /// </summary>
        const float DamageInterval = 0.2f;   // hurt everything caught in the beam 5x/sec
        internal static MelonPreferences_Entry<float> Recoil;
        internal static MelonPreferences_Entry<float> Volume;
        internal static MelonPreferences_Entry<float> TriggerPull;

        /// <summary>
        /// Arm-pose thresholds: ArmReach is the minimum head-to-hand distance, and WristDistance is
        /// the radius around the aiming wrist that counts as touching it.
        /// </summary>
        internal static MelonPreferences_Entry<float> ArmReach;
        internal static MelonPreferences_Entry<float> WristDistance;
        // The other hand counts as off the wrist only beyond WristDistance times this.
        const float ReleaseFactor = 1.7f;
        // The release must STAY off the wrist this long before we fire, so a momentary
        // slip of the hand doesn't fire early.
        const float ReleaseHold = 0.08f;
        // Damage and the end trace run on their own timer, independent of the frame rate.
        const float TickInterval = 0.1f;

        // Current beam visual width ratio (thin at muzzle -> blending to end), for damage radius.
        static float _curRatio;

        /// <summary>
        /// _charging is true between StartCharge and CancelCharge. _charge holds the seconds held
        /// so far; it grows by Time.deltaTime each frame and is compared against ChargeTime.
        /// </summary>
        static bool _charging;
        static float _charge;

        // Beam start: a thin shim for AimTime seconds, then the thick bolt for BeamTime.
        internal const float AimTime = 0.2f;
        // Finite end taper: the beam is full-size for most of its life, but only the final
        // part of the finite pulse thins out down to this ratio.
        internal const float ThinRatio = 0.035f;
        // After the beam time, the thin remnant fades out over this many seconds.
        internal const float EndFade = 0.3f;
        /// <summary>
        /// Time.time at which the next charge may start. StopBeam sets it to the beam end plus
        /// Cooldown. It is not reset on level unload, so a running cooldown carries over.
        /// </summary>
        static float _cooldownEnd;
        internal static float CooldownEnd => _cooldownEnd;
        // True after a shot or a cancelled charge: no new charge starts until the trigger is
        // released or the other hand leaves the wrist.
        static bool _needRelease;
        /// <summary>
        /// Time.time at which the other hand first moved past the release distance; -1 means it is
        /// not off the wrist. StartCharge, CancelCharge and the hand coming back all reset it.
        /// </summary>
        static float _offWristSince = -1f;
        /// <summary>
        /// Limits the cooldown log to once a second while the pose or trigger is held during
        /// cooldown.
        /// </summary>
        static float _nextCooldownLog;

        static float _nextChargeSend;   // send charge-orb updates at ~10 Hz over Fusion
        /// <summary>
        /// Records whether the Fusion start message (flag 1) went out for this charge. Later sends
        /// use flag 0, and CancelCharge sends the end flag 2 only when this is set.
        /// </summary>
        static bool _chargeSentStart;
        const float ChargeSendInterval = 0.1f;

        // firing state
        static bool _firing;
        /// <summary>
        /// _fireStart is the Time.time at which StartBeam ran, and every elapsed beam time counts
        /// from it. _nextTick is when Tick runs next.
        /// </summary>
        static float _fireStart;
        static float _nextTick;
        // Custom colour (Menu -> the beam colour sliders). Default is a blue bolt.
        internal static MelonPreferences_Entry<float> BeamR, BeamG, BeamB;
        /// <summary>
        /// Reads the three colour entries on each call. If they are not created yet, the catch
        /// returns the default blue, which matches the entries' defaults.
        /// </summary>
        internal static Color BeamColor
        {
            get { try { return new Color(BeamR.Value, BeamG.Value, BeamB.Value, 1f); } catch { return new Color(0.25f, 0.55f, 1f, 1f); } }
        }
        // A near-white overlay reads as the brightest part of the bolt.
        internal static Color Core => Color.Lerp(BeamColor, Color.white, 0.8f);
        /// <summary>
        /// Live beam geometry, refreshed every frame by UpdateBeam and on each tick by Tick.
        /// StopBeam sends _beamOrigin and _beamEnd in the Fusion end message.
        /// </summary>
        static Vector3 _beamOrigin;
        static Vector3 _beamEnd;
        static Vector3 _beamDir;
        /// <summary>
        /// Distance from the origin to the blocking surface, or the full range. The 80 only stands
        /// until the first FindEnd in StartBeam.
        /// </summary>
        static float _endDist = 80f;
        static int _statKilled;   // how many enemies the current shot killed (for the debug log)
        static int _statPlayers;  // how many players the current shot hit
        static int _statTicks;    // ticks done during the current shot
        static float _maxDist;    // furthest the beam reached this shot
        // The charging orb and the firing beam.
        static GameObject _orb;
        /// <summary>
        /// The orb's Light and charge AudioSource are components on the orb object, so destroying
        /// the orb removes them and CancelCharge only has to null these references.
        /// </summary>
        static Light _orbLight;
        static AudioSource _chargeSrc;
        /// <summary>
        /// The orb material outlives each orb: StartCharge reuses it for every later charge instead
        /// of making a new one.
        /// </summary>
        static Material _orbMat;
        /// <summary>
        /// _myBeam is the local bolt visual; _beamSrc is the looping hum on its Root and is
        /// destroyed along with it.
        /// </summary>
        static BeamVisual _myBeam;
        static AudioSource _beamSrc;

        /// <summary>
        /// Last seen gun mode and trigger state. They are only used so the debug log prints on a
        /// change rather than every frame.
        /// </summary>
        static bool _lastGunMode, _lastTrigger;
        /// <summary>
        /// Limits the GetRefs failure log to once every 2 s.
        /// </summary>
        static float _nextGateLog;
        static GameObject _beamGun;      // the held railgun gun while firing (origin + cast follow the muzzle)
        static bool _logBlocker;         // log the blocking object once per beam

        // Held railgun avatar: with the railgun HIP avatar worn, the beam comes out of the gun's
        // muzzle while the gun is in a hand, and you fire with that gun's trigger (no aiming pose).
        static GameObject _fireGun;
        /// <summary>
        /// Whether a held railgun was found this frame. StartBeam copies the gun into _beamGun only
        /// when this is true.
        /// </summary>
        static bool _fireGunMode;
        static GameObject _muzzleOwner;   // cached muzzle transform per gun
        /// <summary>
        /// Cached muzzle of _muzzleOwner. MuzzleOf reuses it only while the same gun object is
        /// passed in.
        /// </summary>
        static Transform _muzzleTran;

        /// <summary>
        /// Active aim mode. Init parses it from the Aim string entry, and EnumNext, the menu enum
        /// and the reset callback keep the two in step.
        /// </summary>
        static RailAim _aim = RailAim.EyeThroughHand;

        // ====================================================================
        // Settings + menu
        // ====================================================================
        internal static void Init()
        {
            // Creates or loads every railgun entry under one category; entries keep any value
            // already saved in the file, so the defaults apply only to first use. The aim string
            // is then parsed back into _aim.
            Cat = MelonPreferences.CreateCategory("dalvanixRailgun", "dalvanix TelleVo - Railgun");
            Enabled = Cat.CreateEntry("Enabled", true, "Railgun enabled", "Aim arm straight out, hold the other hand on its wrist to charge, let go to fire");
            LeftHanded = Cat.CreateEntry("LeftHanded", false, "Aim with left arm", "Aim with the left arm and hold the right hand on its wrist");
            Aim = Cat.CreateEntry("AimMode", RailAim.EyeThroughHand.ToString(), "Aim mode", "EyeThroughHand (where you see past your hand), Arm (shoulder to hand), Look (where your head faces)");
            ChargeTime = Cat.CreateEntry("ChargeTime", 1.2f, "Charge time", "Seconds of charging needed before it can fire");
            Cooldown = Cat.CreateEntry("Cooldown", 8f, "Cooldown", "Seconds between shots (counted from when the beam ends)");
            BeamTime = Cat.CreateEntry("BeamTime", 1.6f, "Beam time", "Seconds the laser keeps firing");
            BeamSize = Cat.CreateEntry("BeamWidth", 5f, "Beam width", "Width of the laser (m). It starts thin at your hand and widens to this");
            Range = Cat.CreateEntry("Range", 80f, "Range", "Beam length (m)");
            HitRadius = Cat.CreateEntry("HitRadius", 2.5f, "Hit radius", "Hit radius of the beam (m). Narrower near your hand");
            KillEnemies = Cat.CreateEntry("KillEnemies", true, "Kill enemies", "Enemies hit by the beam die instantly");
            EnemyKnockback = Cat.CreateEntry("EnemyPush", 4f, "Enemy push", "Speed (m/s) enemies are pushed when first hit (small = they drop where they stand)");
            NetFx = Cat.CreateEntry("NetworkFx", true, "Show to players without mod", "Multiplayer: spawn the beam/charge from the mod.io pack (v1.2.0+) so players without this code mod see and hear it");
            EnemyDamage = Cat.CreateEntry("EnemyDamagePerHit", 1f, "Enemy damage", "When 'Kill enemies' is off: damage every 0.2 s while in the beam");
            PropForce = Cat.CreateEntry("PropPush", 8f, "Prop force", "How hard objects in the beam are pushed (every 0.1 s)");
            PlayerDamage = Cat.CreateEntry("PlayerDamagePerHit", 40f, "Player damage per hit (%)", "Multiplayer: damage every 0.2 s while in the beam, in % of their max health (works without the mod; follows friendly-fire setting)");
            PlayerKnockback = Cat.CreateEntry("PlayerPush", 0f, "Player push", "Multiplayer: speed (m/s) other players are pushed on the first hit (they need this mod)");
            PlayerRagdoll = Cat.CreateEntry("PlayerRagdoll", 3f, "Player knockout time", "Multiplayer: seconds other players stay knocked out (they need this mod)");
            Recoil = Cat.CreateEntry("Recoil", 4f, "Recoil", "Speed (m/s) you are pushed back over the whole beam");
            Volume = Cat.CreateEntry("Volume", 1f, "Volume", "Charge/fire sound volume");
            TriggerPull = Cat.CreateEntry("TriggerPull", 0.5f, "Trigger pull", "How far the trigger must be pulled to start charging the railgun while holding it (0-1)");
            BeamR = Cat.CreateEntry("BeamColorR", 0.25f, "Beam red", "Beam colour, red part (0-1)");
            BeamG = Cat.CreateEntry("BeamColorG", 0.55f, "Beam green", "Beam colour, green part (0-1)");
            BeamB = Cat.CreateEntry("BeamColorB", 1f, "Beam blue", "Beam colour, blue part (0-1)");
            ArmReach = Cat.CreateEntry("ArmReach", 0.5f, "Arm reach", "How far (m) from your head the aiming hand must be (arm straight out)");
            WristDistance = Cat.CreateEntry("WristDistance", 0.16f, "Wrist distance", "How close (m) the other hand must be to the aiming wrist to start charging");
            // A hand-edited or unknown aim name fails TryParse, which leaves _aim at the enum's
            // default value, so EyeThroughHand is set explicitly.
            if (!Enum.TryParse(Aim.Value, out _aim)) _aim = RailAim.EyeThroughHand;
            // Writes the file so entries created for the first time appear in it.
            Cat.SaveToFile(false);
        }

        /// <summary>
        /// The current aim mode as its enum name, used as label text.
        /// </summary>
        internal static string EnumText() => _aim.ToString();

        /// <summary>
        /// Steps to the next aim mode in declaration order and wraps from the last back to the
        /// first; with three modes, index 2 becomes (2+1)%3 = 0. The string entry is updated so the
        /// choice survives a restart, and a failed save is ignored.
        /// </summary>
        internal static void EnumNext()
        {
            var values = (RailAim[])Enum.GetValues(typeof(RailAim));
            int i = Array.IndexOf(values, _aim);
            _aim = values[(i + 1) % values.Length];
            Aim.Value = _aim.ToString();
            try { Cat.SaveToFile(false); } catch { }
        }

        /// <summary>
        /// Builds the Railgun page under root. Each control starts from the entry's current value.
        /// The float callbacks round to the slider's step precision, then store and save at once.
        /// Values edited in the file skip these slider bounds, and readers such as FindEnd, Tick
        /// and HitPlayer apply their own clamps.
        /// </summary>
        internal static void BuildMenu(Page root)
        {
            Page page = root.CreatePage("Railgun", new Color(0.7f, 0.3f, 1f), 0, true);
            page.CreateBool("Railgun enabled", Color.white, Enabled.Value, v =>
            {
                Enabled.Value = v;
                Save();
                // Turning the feature off mid-charge or mid-beam removes the orb and the beam at
                // once. StopBeam also starts the cooldown here.
                if (!v) { CancelCharge(); StopBeam(); }
            });
            // Prefs.Reset receives a callback that re-parses the aim string after the reset, so
            // _aim follows the restored entry.
            page.CreateFunction("Reset railgun to defaults", Color.red, () =>
                Prefs.Reset(Cat, "railgun", () => Enum.TryParse(Aim.Value, out _aim)));
            page.CreateBool("Aim with left arm", Color.white, LeftHanded.Value, v =>
            {
                LeftHanded.Value = v;
                Save();
                // Any charge in progress is cancelled, because the aiming hand and the wrist hand
                // swap roles.
                CancelCharge();
            });
            page.CreateEnum("Aim mode", Color.yellow, _aim, v =>
            {
                // The menu passes the enum value boxed; _aim and the string entry are updated
                // together.
                _aim = (RailAim)v;
                Aim.Value = _aim.ToString();
                Save();
            });
            // Charge time is rounded to 0.01 s. Update divides by at least 0.05 s, so a tiny value
            // cannot make the orb progress jump.
            page.CreateFloat("Charge time (sec)", Color.white, ChargeTime.Value, 0.1f, 0.2f, 5f, v => { ChargeTime.Value = (float)Math.Round(v, 2); Save(); });
            page.CreateFloat("Cooldown (sec)", Color.white, Cooldown.Value, 1f, 0f, 60f, v => { Cooldown.Value = (float)Math.Round(v, 1); Save(); });
            page.CreateFloat("Beam time (sec)", Color.white, BeamTime.Value, 0.2f, 0.2f, 6f, v => { BeamTime.Value = (float)Math.Round(v, 1); Save(); });
            page.CreateFloat("Beam colour R", new Color(1f, 0.4f, 0.4f), BeamR.Value, 0.05f, 0f, 1f, v => { BeamR.Value = (float)Math.Round(v, 2); Save(); });
            page.CreateFloat("Beam colour G", new Color(0.4f, 1f, 0.4f), BeamG.Value, 0.05f, 0f, 1f, v => { BeamG.Value = (float)Math.Round(v, 2); Save(); });
            page.CreateFloat("Beam colour B", new Color(0.4f, 0.6f, 1f), BeamB.Value, 0.05f, 0f, 1f, v => { BeamB.Value = (float)Math.Round(v, 2); Save(); });
            page.CreateFloat("Beam width (m)", Color.white, BeamSize.Value, 0.5f, 0.5f, 15f, v => { BeamSize.Value = (float)Math.Round(v, 1); Save(); });
            // Range is rounded to whole metres. FindEnd separately raises anything below 5 m to 5
            // m.
            page.CreateFloat("Range (m)", Color.white, Range.Value, 10f, 10f, 300f, v => { Range.Value = (float)Math.Round(v, 0); Save(); });
            page.CreateFloat("Hit radius (m)", Color.white, HitRadius.Value, 0.25f, 0.1f, 8f, v => { HitRadius.Value = (float)Math.Round(v, 2); Save(); });
            page.CreateBool("Kill enemies", Color.white, KillEnemies.Value, v => { KillEnemies.Value = v; Save(); });
            page.CreateFloat("Enemy push", Color.white, EnemyKnockback.Value, 1f, 0f, 100f, v => { EnemyKnockback.Value = (float)Math.Round(v, 1); Save(); });
            page.CreateFloat("Enemy damage (kill off)", Color.white, EnemyDamage.Value, 0.25f, 0f, 20f, v => { EnemyDamage.Value = (float)Math.Round(v, 2); Save(); });
            page.CreateFloat("Prop force", Color.white, PropForce.Value, 1f, 0f, 100f, v => { PropForce.Value = (float)Math.Round(v, 1); Save(); });
            // Rounded to a whole percent; HitPlayer clamps it to 0–100 again before use.
            page.CreateFloat("Player dmg per hit (%)", Color.yellow, PlayerDamage.Value, 5f, 0f, 100f, v => { PlayerDamage.Value = (float)Math.Round(v, 0); Save(); });
            page.CreateFloat("Player push", Color.yellow, PlayerKnockback.Value, 2f, 0f, 60f, v => { PlayerKnockback.Value = (float)Math.Round(v, 1); Save(); });
            page.CreateFloat("Player knockout (sec)", Color.yellow, PlayerRagdoll.Value, 0.5f, 0f, 6f, v => { PlayerRagdoll.Value = (float)Math.Round(v, 1); Save(); });
            page.CreateBool("Show to players w/o mod", Color.yellow, NetFx.Value, v => { NetFx.Value = v; Save(); });
            page.CreateFloat("Recoil", Color.white, Recoil.Value, 1f, 0f, 20f, v => { Recoil.Value = (float)Math.Round(v, 1); Save(); });
            page.CreateFloat("Volume", Color.white, Volume.Value, 0.1f, 0f, 2f, v => { Volume.Value = (float)Math.Round(v, 2); Save(); });
            page.CreateFloat("Arm reach (m)", Color.gray, ArmReach.Value, 0.05f, 0.2f, 1f, v => { ArmReach.Value = (float)Math.Round(v, 2); Save(); });
            page.CreateFloat("Wrist distance (m)", Color.gray, WristDistance.Value, 0.02f, 0.05f, 0.5f, v => { WristDistance.Value = (float)Math.Round(v, 2); Save(); });
        }

        /// <summary>
        /// Writes the category to disk. It runs after every menu change, so each change is on disk
        /// as soon as it is made.
        /// </summary>
        static void Save()
        {
            Cat.SaveToFile(false);
        }

        static void Log(string s)
        {
            // Writes to the mod log only while the Dropkick debug option is on. Any failure,
            // including an unset entry, is swallowed, so logging cannot interrupt the frame.
            try { if (Dropkick.DebugLog != null && Dropkick.DebugLog.Value) MelonLoader.Melon<DalvanixMod>.Logger.Msg("[railgun] " + s); } catch { }
        }

        /// <summary>
        /// Clears all charge and beam state and destroys every object this class created, so no
        /// stale references survive into the next level.
        /// </summary>
        internal static void OnLevelUnloaded()
        {
            _charging = false;
            _charge = 0f;
            _needRelease = false;
            _firing = false;
            // The orb's light and charge sound are components on it and are destroyed with it.
            try { if (_orb != null) UnityEngine.Object.Destroy(_orb); } catch { }
            _orb = null;
            _orbLight = null;
            _chargeSrc = null;
            try { if (_myBeam != null) _myBeam.Destroy(); } catch { }
            _myBeam = null;
            _beamSrc = null;
            // A destroyed GameObject does not take a created Material with it, so effect materials
            // are destroyed one by one as well.
            foreach (var f in _fx)
            {
                try { if (f.Go != null) UnityEngine.Object.Destroy(f.Go); } catch { }
                try { if (f.Mat != null) UnityEngine.Object.Destroy(f.Mat); } catch { }
            }
            _fx.Clear();
            // Other players' beams and orbs are destroyed and their tables cleared, so messages in
            // the next level start fresh.
            foreach (var kv in _remote)
            {
                try { if (kv.Value.Vis != null) kv.Value.Vis.Destroy(); } catch { }
            }
            _remote.Clear();
            foreach (var kv in _remoteCharge)
            {
                try { if (kv.Value.Orb != null) UnityEngine.Object.Destroy(kv.Value.Orb); } catch { }
                try { if (kv.Value.Mat != null) UnityEngine.Object.Destroy(kv.Value.Mat); } catch { }
            }
            _remoteCharge.Clear();
            // With no charge left there is nothing to end, so the next charge sends a fresh start
            // flag.
            _chargeSentStart = false;
        }

        // ====================================================================
        // Charging + firing
        // ====================================================================
        internal static void Update()
        {
            // Effects and other players' orbs and beams update first on every frame, so they keep
            // animating and timing out even while this player is disabled or firing. While firing,
            // only the beam runs. Otherwise a charge needs the feature on, the railgun avatar worn
            // and no dropkick in progress; losing any of these cancels it.
            UpdateFx();
            UpdateRemote();
            UpdateRemoteCharge();
            if (_firing) { UpdateBeam(); return; }
            if (!Enabled.Value) { if (_charging) CancelCharge(); return; }

            Il2CppSLZ.VRMK.Avatar avatar = null;
            // Player.Avatar can throw while the rig is not ready; avatar then stays null and fails
            // the target check.
            try { avatar = Player.Avatar; } catch { }
            if (!DalvanixMod.IsTarget(avatar)) { if (_charging) CancelCharge(); return; }
            if (Dropkick.IsKicking) { if (_charging) CancelCharge(); return; }

            // When hands or head are missing, the frame is skipped without touching the charge, so
            // the charge resumes once the references return.
            if (!GetRefs(out Transform aimCtrl, out Transform otherCtrl, out Transform head, out Hand aimHand, out Hand otherHand))
            {
                if (Dropkick.DebugLog != null && Dropkick.DebugLog.Value && Time.time >= _nextGateLog)
                {
                    _nextGateLog = Time.time + 2f;
                    Log("update stopped: GetRefs failed");
                }
                return;
            }

            Vector3 headPos = head.position;
            Vector3 handPos = aimCtrl.position;
            Vector3 reach = handPos - headPos;
            // Arm out needs the hand at least ArmReach from the head and in front of it: the reach
            // direction must have a dot product above 0.3 with the flattened head forward, roughly
            // within 72 degrees. A hand 0.6 m straight ahead gives a dot of 1 and counts; a hand
            // 0.6 m out to the side gives about 0 and does not.
            bool armOut = reach.magnitude >= ArmReach.Value && Vector3.Dot(reach.normalized, FlatForward(head)) > 0.3f;
            float wrist = WristDist(aimCtrl, otherCtrl);
            // Pose mode needs both hands empty, so holding any object blocks a pose charge and
            // cancels a running one.
            bool handsFree = HandEmpty(aimHand) && HandEmpty(otherHand);

            // A held railgun switches to gun mode, where the trigger replaces the pose checks.
            // MuzzleOf looks up the muzzle and caches it per gun.
            GameObject gun = HeldHipRailgun();
            bool gunMode = gun != null;
            _fireGun = gun;
            _fireGunMode = gunMode;
            Transform muzzle = gunMode ? MuzzleOf(gun) : null;
            bool triggerDown = false;   // pulled far enough to start a charge
            bool triggerHeld = false;   // still held enough to keep charging
            if (gunMode)
            {
                // Either hand's trigger counts. Starting a charge needs TriggerPull, and keeping
                // it needs only half that, so a trigger easing off slightly does not cancel. With
                // 0.5, a charge starts at 0.5 and survives down to 0.25.
                float pull = TriggerAnyHand();
                triggerDown = pull >= TriggerPull.Value;
                triggerHeld = pull >= TriggerPull.Value * 0.5f;
                // Only logs the change into gun mode; the else branch below handles leaving it.
                if (gunMode != _lastGunMode)
                {
                    _lastGunMode = gunMode;
                    Log("gun mode on (" + gun.name + ")");
                }
                if (triggerDown != _lastTrigger)
                {
                    _lastTrigger = triggerDown;
                    Log("trigger " + (triggerDown ? "pulled" : "released") + " " + pull.ToString("0.00"));
                }
            }
            else if (_lastGunMode)
            {
                _lastGunMode = false;
                _lastTrigger = false;
                Log("gun mode off");
            }

            // Not charging yet: decide whether a charge may start this frame.
            if (!_charging)
            {
                // On the wrist means within WristDistance of the wrist point or the controller,
                // 0.16 m by default.
                bool onWrist = wrist <= WristDistance.Value;
                // After a shot or a cancel, nothing restarts until the input is let go. In gun
                // mode that means the trigger below TriggerPull; in pose mode, the other hand
                // beyond WristDistance × ReleaseFactor, 0.272 m by default. The frame that clears
                // the flag still returns, so the next charge starts a frame later at the earliest.
                if (_needRelease)
                {
                    if (gunMode) { if (!triggerDown) _needRelease = false; }
                    else if (wrist > WristDistance.Value * ReleaseFactor) _needRelease = false;
                    return;
                }
                // Start conditions: a pulled trigger in gun mode, or in pose mode the arm out, the
                // hand on the wrist and both hands empty.
                if (gunMode) { if (!triggerDown) return; }
                else if (!(armOut && onWrist && handsFree)) return;
                // Cooldown blocks the start. With the input held the check repeats every frame, so
                // the charge begins as soon as the cooldown ends.
                if (Time.time < _cooldownEnd)
                {
                    if (Time.time >= _nextCooldownLog)
                    {
                        _nextCooldownLog = Time.time + 1f;
                        Log("cooldown " + (_cooldownEnd - Time.time).ToString("0.0") + "s");
                    }
                    return;
                }
                // After StartCharge the same frame continues below, so the orb is placed before it
                // is first drawn.
                StartCharge();
            }

            // Origin and direction for the orb and for the beam if it fires. Gun mode uses the
            // muzzle's forward with a 4 cm lead; pose mode uses AimDirection from the aiming hand
            // with a 12 cm lead. A gun with no muzzle found falls back to the hand path.
            Vector3 dir, origin;
            if (gunMode && muzzle != null)
            {
                dir = muzzle.forward.normalized;
                origin = muzzle.position + dir * 0.04f;
            }
            else
            {
                dir = AimDirection(head, handPos);
                origin = HandPoint(aimHand, handPos) + dir * 0.12f;
            }

            // Checked on every charging frame: in gun mode, the trigger dropping below half the
            // pull; in pose mode, the arm lowering or either hand grabbing something. A cancel
            // sets _needRelease, so the input must be let go before the next charge.
            if (gunMode ? !triggerHeld : (!armOut || !handsFree))
            {
                Log(gunMode ? "charge cancelled (trigger released)" : "charge cancelled (arm lowered / grabbed something)");
                CancelCharge();
                _needRelease = true;
                return;
            }

            // In gun mode the shot fires by itself once _charge reaches ChargeTime while the
            // trigger is held. _needRelease then waits for the trigger to be let go before another
            // charge can start.
            if (gunMode)
            {
                // held gun: fires by itself once fully charged
                if (_charge >= ChargeTime.Value)
                {
                    CancelCharge();
                    StartBeam(origin, dir);
                    _needRelease = true;
                    return;
                }
            }
            else if (wrist > WristDistance.Value * ReleaseFactor)
            {
                // In pose mode, the other hand leaving the wrist is the fire command. It only
                // counts once the hand stays beyond the release distance for ReleaseHold (0.08 s);
                // coming back inside resets the timer.
                if (_offWristSince < 0f) _offWristSince = Time.time;
                if (Time.time - _offWristSince >= ReleaseHold)
                {
                    // Releasing after a full charge fires; releasing early only cancels. With
                    // ChargeTime 1.2, letting go at 0.9 s logs 0.90/1.20 and drops the orb.
                    if (_charge >= ChargeTime.Value)
                    {
                        CancelCharge();
                        StartBeam(origin, dir);
                    }
                    else
                    {
                        Log("charge cancelled (released early " + _charge.ToString("0.00") + "/" + ChargeTime.Value.ToString("0.00") + ")");
                        CancelCharge();
                    }
                    // The hand is already off the wrist here, so the next charge needs no release
                    // wait.
                    _needRelease = false;
                    return;
                }
            }
            else
            {
                // The hand is back inside the release distance, so any pending release is
                // forgotten.
                _offWristSince = -1f;
            }

            // Charge only grows on frames that reach this point. Progress is its share of
            // ChargeTime, with a 0.05 s floor on the divisor; 0.6 s of 1.2 s gives 0.5.
            _charge += Time.deltaTime;
            float progress = Mathf.Clamp01(_charge / Mathf.Max(0.05f, ChargeTime.Value));
            UpdateOrb(origin, progress);
            // While the network-effects path is active it carries the charge to other players, and
            // the Fusion charge messages are not sent.
            if (RailNetFx.Active)
            {
                RailNetFx.ChargeUpdate(origin);
                return;
            }
            // Fusion charge messages go out at about 10 Hz: the first one at once with flag 1,
            // then flag 0 every ChargeSendInterval.
            if (!_chargeSentStart || Time.time >= _nextChargeSend)
            {
                _nextChargeSend = Time.time + ChargeSendInterval;
                FusionRailgun.SendCharge(origin, progress, _chargeSentStart ? (byte)0 : (byte)1);
                _chargeSentStart = true;
            }
        }

        /// <summary>
        /// Fetches the controller transforms, both hands and the head for the chosen arm. Every out
        /// value is set to null first so it is assigned on every path. Any throw from Player
        /// returns false. Missing hands are allowed, because HandPoint and HandEmpty both accept
        /// null.
        /// </summary>
        static bool GetRefs(out Transform aimCtrl, out Transform otherCtrl, out Transform head, out Hand aimHand, out Hand otherHand)
        {
            aimCtrl = null;
            otherCtrl = null;
            head = null;
            aimHand = null;
            otherHand = null;
            try
            {
                bool left = LeftHanded.Value;
                aimCtrl = (left ? Player.LeftController : Player.RightController).transform;
                otherCtrl = (left ? Player.RightController : Player.LeftController).transform;
                aimHand = left ? Player.LeftHand : Player.RightHand;
                otherHand = left ? Player.RightHand : Player.LeftHand;
                head = Player.Head;
            }
            catch { return false; }
            return aimCtrl != null && otherCtrl != null && head != null;
        }

        // Distance of the other hand to the aiming wrist (a bit behind the controller) or the controller itself.
        static float WristDist(Transform aimCtrl, Transform otherCtrl)
        {
            // Returns the smaller of two distances from the other controller: to the aiming
            // controller and to a wrist point 8 cm behind it along the controller's forward.
            // Touching either the back of the hand or the wrist therefore counts.
            Vector3 ctrl = aimCtrl.position;
            Vector3 wrist = ctrl - aimCtrl.forward * 0.08f;
            return Mathf.Min((otherCtrl.position - wrist).magnitude, (otherCtrl.position - ctrl).magnitude);
        }

        /// <summary>
        /// Flattens the head forward onto the horizontal plane, so looking up or down does not
        /// change the arm-out test or the estimated shoulder. Looking straight up or down leaves
        /// almost nothing after flattening, so the raw forward is returned instead.
        /// </summary>
        static Vector3 FlatForward(Transform head)
        {
            Vector3 f = head.forward;
            f.y = 0f;
            return f.sqrMagnitude > 0.0001f ? f.normalized : head.forward;
        }

        /// <summary>
        /// Returns a unit aim vector for the current mode. Each branch falls back to a head
        /// direction when its vector would be near zero, so callers never receive a zero direction.
        /// </summary>
        static Vector3 AimDirection(Transform head, Vector3 handPos)
        {
            switch (_aim)
            {
                case RailAim.Look:
                    return head.forward;
                case RailAim.Arm:
                {
                    // from an estimated shoulder point to the hand
                    Vector3 fwd = FlatForward(head);
                    // Right is up × forward. The shoulder sits 0.22 m below the head and 0.17 m
                    // toward the aiming side, mirrored for the left arm. A head at 1.6 m gives a
                    // shoulder at 1.38 m, so a hand held at that height aims level.
                    Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
                    float side = LeftHanded.Value ? -1f : 1f;
                    Vector3 shoulder = head.position + Vector3.down * 0.22f + right * (0.17f * side);
                    Vector3 d = handPos - shoulder;
                    return d.sqrMagnitude > 0.0001f ? d.normalized : fwd;
                }
                default:
                {
                    // eye through hand
                    Vector3 d = handPos - head.position;
                    return d.sqrMagnitude > 0.0001f ? d.normalized : head.forward;
                }
            }
        }

        /// <summary>
        /// Position of the hand object, or the given controller position when the hand is null or
        /// throws.
        /// </summary>
        static Vector3 HandPoint(Hand h, Vector3 fallback)
        {
            try { if (h != null) return h.transform.position; } catch { }
            return fallback;
        }

        // ====================================================================
        // Held railgun avatar (held-gun fire mode)
        // ====================================================================
        static GameObject HeldHipRailgun()
        {
            // Returns the current railgun object only when the hip item is the railgun and this
            // player holds it. Any failure reads as not held, which keeps pose mode.
            try
            {
                if (!DalvanixMod.HipIsRailgun) return null;
                if (!DalvanixMod.SwordHeldByMe) return null;
                return DalvanixMod.CurrentSword;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the greater primary trigger value of the two controllers, or 0 when neither can
        /// be read.
        /// </summary>
        static float TriggerAnyHand()
        {
            float pull = 0f;
            try
            {
                BaseController left = Player.LeftController;
                BaseController right = Player.RightController;
                if (left != null) pull = Mathf.Max(pull, left.GetPrimaryInteractionButtonAxis());
                if (right != null) pull = Mathf.Max(pull, right.GetPrimaryInteractionButtonAxis());
            }
            catch { }
            return pull;
        }

        /// <summary>
        /// Finds the child transform named muzzleTip on the gun, searching inactive children too,
        /// and caches it by gun reference. When no muzzle is found the cache check does not match,
        /// so the search and its log line repeat on the next call.
        /// </summary>
        static Transform MuzzleOf(GameObject gun)
        {
            if (gun == null) return null;
            if (ReferenceEquals(gun, _muzzleOwner) && _muzzleTran != null) return _muzzleTran;
            _muzzleOwner = gun;
            _muzzleTran = null;
            try
            {
                foreach (var t in gun.GetComponentsInChildren<Transform>(true))
                {
                    if (t != null && t.name == "muzzleTip") { _muzzleTran = t; break; }
                }
            }
            catch { }
            Log(_muzzleTran != null
                ? "muzzle found: " + _muzzleTran.name + " at local " + gun.transform.InverseTransformPoint(_muzzleTran.position).ToString("0.000")
                : "muzzle NOT found on " + gun.name + " - beam will come from the hand");
            return _muzzleTran;
        }

        /// <summary>
        /// A null hand counts as empty, and so does any throw from the lookup, so a missing hand
        /// never blocks the pose.
        /// </summary>
        static bool HandEmpty(Hand h)
        {
            try { return h == null || Player.GetObjectInHand(h) == null; }
            catch { return true; }
        }

        /// <summary>
        /// Enters charging: resets progress and the release timer, gives a short haptic pulse, and
        /// builds the orb with a point light that starts dark and a charge sound that plays from
        /// its start. If building the effects fails it is logged, but the charge itself still runs.
        /// </summary>
        static void StartCharge()
        {
            _charging = true;
            _charge = 0f;
            _offWristSince = -1f;
            Haptics.Subtle(LeftHanded.Value);
            Log("charge start");
            try
            {
                // The orb material is created once and reused. If FxMaterials.New yields null, the
                // renderer's own material is taken instead.
                if (_orbMat == null) _orbMat = FxMaterials.New();
                _orb = MakeSphere(_orbMat);
                if (_orbMat == null) _orbMat = MatOf(_orb, null);
                _orbLight = _orb.AddComponent<Light>();
                _orbLight.type = LightType.Point;
                _orbLight.color = BeamColor;
                _orbLight.range = 2f;
                _orbLight.intensity = 0f;
                _chargeSrc = MakeSource(_orb, GetChargeClip(), 0.6f, 25f, false);
                if (_chargeSrc != null) _chargeSrc.Play();
            }
            catch (Exception e) { MelonLoader.Melon<DalvanixMod>.Logger.Error("railgun charge fx: " + e); }
        }

        /// <summary>
        /// Animates the orb for progress t in 0..1. Its size grows from 0.03 to 0.18 with a 15%
        /// pulse whose rate rises from 20 to 50 rad/s, and it shakes by up to 4 mm at full charge.
        /// At t 0.5 the base size is 0.105, the light intensity 3.25 and the range 2.5.
        /// </summary>
        static void UpdateOrb(Vector3 pos, float t)
        {
            if (_orb == null) return;
            try
            {
                float pulse = 1f + 0.15f * Mathf.Sin(Time.time * (20f + 30f * t));
                float size = Mathf.Lerp(0.03f, 0.18f, t) * pulse;
                _orb.transform.position = pos + UnityEngine.Random.insideUnitSphere * 0.004f * t;
                _orb.transform.localScale = Vector3.one * size;
                if (_orbLight != null)
                {
                    _orbLight.intensity = Mathf.Lerp(0.5f, 6f, t);
                    _orbLight.range = Mathf.Lerp(1f, 4f, t);
                }
                // Colour brightens from 0.6 to 1.6 times the beam colour. Once fully charged it
                // flickers between the beam colour and the near-white core at 40 rad/s.
                if (_orbMat != null)
                    FxMaterials.SetColor(_orbMat, Color.Lerp(BeamColor, Core, t >= 1f ? 0.5f + 0.5f * Mathf.Sin(Time.time * 40f) : 0f) * Mathf.Lerp(0.6f, 1.6f, t), 1f);
            }
            catch { }
        }

        /// <summary>
        /// Ends a charge; when called while not charging it only clears fields. The Fusion end flag
        /// 2 goes out only if a start was sent, while RailNetFx.ChargeEnd is always called.
        /// Destroying the orb also removes its light and sound.
        /// </summary>
        static void CancelCharge()
        {
            if (_charging && _chargeSentStart) FusionRailgun.SendCharge(Vector3.zero, 0f, 2);
            RailNetFx.ChargeEnd();
            _chargeSentStart = false;
            _charging = false;
            _charge = 0f;
            _offWristSince = -1f;
            try { if (_orb != null) UnityEngine.Object.Destroy(_orb); } catch { }
            _orb = null;
            _orbLight = null;
            _chargeSrc = null;
        }

        /// <summary>
        /// Starts one shot: marks firing, gives a heavy haptic pulse, clears the per-shot hit
        /// tables and stats, traces the first end point, and builds the bolt visual with its hum
        /// muted. It then calls UpdateBeam directly, so the first tick and the first network frame
        /// happen in this same frame.
        /// </summary>
        static void StartBeam(Vector3 origin, Vector3 dir)
        {
            _firing = true;
            Haptics.Heavy(LeftHanded.Value);
            _fireStart = Time.time;
            // 0 makes the first UpdateBeam call tick at once.
            _nextTick = 0f;
            _killed.Clear();
            _playersHit.Clear();
            _enemyHitTime.Clear();
            _statKilled = 0;
            _statPlayers = 0;
            _statTicks = 0;
            _maxDist = 0f;
            _netBeamStarted = false;
            _curRatio = 0f;
            _logBlocker = true;
            _beamOrigin = origin;
            _beamDir = dir;
            // Only a held gun's muzzle is followed after this point; pose shots follow the live
            // arm through GetRefs.
            _beamGun = _fireGunMode ? _fireGun : null;

            RigManager myRm = null;
            try { myRm = Player.RigManager; } catch { }
            _endDist = FindEnd(origin, dir, myRm);
            _beamEnd = origin + dir * _endDist;

            try
            {
                _myBeam = new BeamVisual(origin, dir);
                _beamSrc = MakeSource(_myBeam.Root, GetLoopClip(), 0.7f, 60f, true);
                // The hum starts at zero volume; UpdateBeam raises it once the aim shim is over.
                if (_beamSrc != null) { _beamSrc.volume = 0f; _beamSrc.Play(); }
            }
            catch (Exception e) { MelonLoader.Melon<DalvanixMod>.Logger.Error("railgun beam start: " + e); }

            Log("beam start (aim line " + AimTime.ToString("0.00") + "s, end " + _endDist.ToString("0.0") + "m)");
            // Debug info only: distances from the origin to each hand and to the muzzle, and how
            // closely the aim matches the gun's forward.
            try
            {
                string info = "gunMode=" + _fireGunMode;
                try
                {
                    Hand left = Player.LeftHand;
                    if (left != null) info += " distLeftHand=" + Vector3.Distance(origin, left.transform.position).ToString("0.00");
                }
                catch { }
                try
                {
                    Hand right = Player.RightHand;
                    if (right != null) info += " distRightHand=" + Vector3.Distance(origin, right.transform.position).ToString("0.00");
                }
                catch { }
                if (_fireGun != null)
                {
                    Transform muzzle = MuzzleOf(_fireGun);
                    if (muzzle != null)
                        info += " distMuzzle=" + Vector3.Distance(origin, muzzle.position).ToString("0.00")
                              + " dirVsGunFwd=" + Vector3.Dot(dir, _fireGun.transform.forward).ToString("0.00");
                }
                Log("beam origin " + origin.ToString("0.00") + " " + info);
            }
            catch { }
            UpdateBeam();
        }

        static void UpdateBeam()
        {
            // Elapsed time runs through three phases: the aim shim for AimTime, the damaging bolt
            // for BeamTime (at least 0.2 s), then the EndFade remnant. With BeamTime 1.6, damage
            // runs from 0.2 to 1.8 s and the beam stops at 2.1 s. Turning the feature off ends the
            // beam at once.
            float el = Time.time - _fireStart;
            float dur = Mathf.Max(0.2f, BeamTime.Value);
            if (el >= TotalTime(dur) || !Enabled.Value) { StopBeam(); return; }

            // the beam follows the live aim (muzzle or arm)
            if (_beamGun != null)
            {
                Transform muzzle = MuzzleOf(_beamGun);
                if (muzzle != null)
                {
                    _beamDir = muzzle.forward.normalized;
                    _beamOrigin = muzzle.position + _beamDir * 0.04f;
                }
            }
            else if (GetRefs(out Transform aimCtrl, out _, out Transform head, out Hand aimHand, out _))
            {
                // If GetRefs fails, the previous origin and direction are kept for this frame.
                Vector3 handPos = aimCtrl.position;
                _beamDir = AimDirection(head, handPos);
                _beamOrigin = HandPoint(aimHand, handPos) + _beamDir * 0.12f;
            }

            // Damage happens only inside the bolt window. Ticks outside it still run, to trace the
            // end and send beam frames.
            bool hurt = el >= AimTime && el < AimTime + dur;
            _curRatio = WidthProfile(el, dur);
            // Ticks follow Time.time every TickInterval, so damage per second does not depend on
            // frame rate. At low frame rates a tick can run late, but it never runs twice in one
            // frame.
            if (Time.time >= _nextTick)
            {
                _nextTick = Time.time + TickInterval;
                Tick(_beamOrigin, _beamDir, hurt);
            }
            // The end uses the last traced distance from the current origin, so between ticks it
            // swings with the aim instead of staying on the surface.
            _beamEnd = _beamOrigin + _beamDir * _endDist;
            if (RailNetFx.Active)
            {
                RailNetFx.BeamUpdate(_beamOrigin, _beamDir, _endDist, !_netBeamStarted);
                _netBeamStarted = true;
            }
            // Width passed to the visual is at least 0.1 m.
            if (_myBeam != null) _myBeam.Set(_beamOrigin, _beamEnd, el, dur, Mathf.Max(0.1f, BeamSize.Value));
            if (_beamSrc != null)
            {
                // The hum is silent during the shim, then plays at Volume × 0.7 × clamp01(EndFade
                // + ratio). It is at full level while the ratio is 0.7 or more; at ThinRatio it
                // drops to 0.335 of that.
                try { _beamSrc.volume = el < AimTime ? 0f : Mathf.Clamp(Volume.Value, 0f, 2f) * 0.7f * Mathf.Clamp01(EndFade + _curRatio); }
                catch { }
            }
        }

        // Distance to the first solid, non-moving thing along the aim (or the range).
        static float FindEnd(Vector3 origin, Vector3 dir, RigManager myRm)
        {
            // Sphere-casts with a 0.25 m radius over the range (at least 5 m) and sorts the hits
            // nearest first. It skips the shooter's rig and held gun, anything with a Rigidbody,
            // and hits at 1 cm or less where the origin starts inside. Props and bodies therefore
            // never stop the beam, and the first remaining hit sets the end. A throw is logged and
            // leaves the full range.
            float range = Mathf.Max(5f, Range.Value);
            float end = range;
            try
            {
                RaycastHit[] hits = Physics.SphereCastAll(origin, 0.25f, dir, range, -1, QueryTriggerInteraction.Ignore);
                System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (var h in hits)
                {
                    Collider c = h.collider;
                    if (c == null || IsMine(c, myRm)) continue;
                    Rigidbody rb = null;
                    try { rb = c.attachedRigidbody; } catch { }
                    if (rb != null || h.distance <= 0.01f) continue;
                    end = h.distance;
                    // Logs the blocker once per shot; StartBeam sets the flag again for the next
                    // one.
                    if (_logBlocker)
                    {
                        _logBlocker = false;
                        string parent = "?";
                        try { parent = c.transform.parent != null ? c.transform.parent.name : "(no parent)"; } catch { }
                        Log("beam blocked by '" + c.name + "' parent='" + parent + "' at " + end.ToString("0.00") + "m layer="
                            + c.gameObject.layer + " trigger=" + c.isTrigger);
                    }
                    break;
                }
            }
            catch (Exception e) { MelonLoader.Melon<DalvanixMod>.Logger.Error("railgun cast: " + e); }
            return end;
        }

        /// <summary>
        /// Ends the shot once. The cooldown counts from here, and the local visual is destroyed.
        /// Other players are told through RailNetFx if it carried the beam, otherwise through a
        /// Fusion flag 2 message.
        /// </summary>
        static void StopBeam()
        {
            if (!_firing) return;
            _firing = false;
            _cooldownEnd = Time.time + Mathf.Max(0f, Cooldown.Value);
            try { if (_myBeam != null) _myBeam.Destroy(); } catch { }
            _myBeam = null;
            _beamSrc = null;
            if (_netBeamStarted) RailNetFx.BeamEnd();
            else FusionRailgun.SendBeam(_beamOrigin, _beamEnd, 2);
            _netBeamStarted = false;
            Log("beam end ticks=" + _statTicks + " maxDist=" + _maxDist.ToString("0.0") + " killed=" + _statKilled + " players=" + _statPlayers);
        }

        // One damage tick: trace the live end, sweep the beam's shape for colliders, then hit
        // the enemies, players and props inside it and push the shooter back.
        static void Tick(Vector3 origin, Vector3 dir, bool hurt)
        {
            // The hit radius scales with the current width ratio, floored at 15% and clamped to
            // 0.1–8 m. HitRadius 2.5 gives 2.5 m at full width and 0.375 m in the thin tail. The
            // tick count also decides the network start flag on tick 1.
            _statTicks++;
            // The damage cone matches the drawn beam's width (ratio), so it is thin where the
            // drawn beam is thin.
            float radius = Mathf.Clamp(HitRadius.Value * Mathf.Max(0.15f, Mathf.Min(1f, _curRatio)), 0.1f, 8f);
            // The shooter's rig is looked up once per tick and passed on, so self hits are skipped
            // in both FindEnd and the sweep.
            RigManager myRm = null;
            try { myRm = Player.RigManager; } catch { }

            // Trace the end LIVE, every tick, so it stays current. The beam stops at the first
            // solid thing it reaches.
            float cur = FindEnd(origin, dir, myRm);
            _endDist = cur;
            _beamEnd = origin + dir * cur;
            // The furthest distance is only used in the end-of-shot log.
            if (cur > _maxDist) _maxDist = cur;

            // Outside the damage window a tick only updates the end and, unless RailNetFx carries
            // the beam, sends a frame.
            if (!hurt)
            {
                if (!RailNetFx.Active) FusionRailgun.SendBeam(origin, _beamEnd, _statTicks == 1 ? (byte)1 : (byte)0);
                return;
            }
            // Damage sweep shaped like the drawn beam: a narrow cast along the stem near the
            // muzzle, then a full-radius cast over the rest of the beam.
            List<RaycastHit> raw = new List<RaycastHit>();
            // The taper covers half the beam and the stem a quarter, and the stem is cast with at
            // most a 0.5 m radius. An 80 m beam with radius 2.5 gives a 20 m stem of 0.5 m
            // spheres, then a 2.5 m cast starting 17.5 m out.
            float taperLen = BeamVisual.TaperLength(cur);
            float stemLen = Mathf.Min(cur, taperLen * 0.5f);
            float stepR = Mathf.Min(radius, 0.5f);
            try
            {
                raw.AddRange(Physics.SphereCastAll(origin, stepR, dir, stemLen, -1, QueryTriggerInteraction.Ignore));
            }
            catch { }
            // The second cast starts one radius before the stem end, so the two sweeps overlap. It
            // stops one radius short of the end so the sphere just reaches it: 80 − 17.5 − 2.5 =
            // 60 m of sweep.
            if (cur > stemLen)
            {
                float tipRadius = radius;
                float stemEdgeDist = Mathf.Max(0f, stemLen - radius);
                Vector3 origin2 = origin + dir * stemEdgeDist;
                float rest2 = cur - (stemLen - radius);
                try
                {
                    foreach (var h in Physics.SphereCastAll(origin2, tipRadius, dir, Mathf.Max(0.01f, rest2 - tipRadius), -1, QueryTriggerInteraction.Ignore))
                    {
                        var h2 = h;
                        // Real hits of the second cast are measured from origin2, so the stem
                        // offset is added back to make every distance relative to the beam origin.
                        // Hits where the origin starts inside stay at 0 and are handled below.
                        if (h2.distance > 0f && h2.point != Vector3.zero) h2.distance += stemEdgeDist;
                        raw.Add(h2);
                    }
                }
                catch { }
            }

            // sphere casts return distance 0 / point zero when the ORIGIN is already inside
            // the collider (e.g. firing from the muzzle into a close target) — fix those
            // from the collider itself so the knockback and the origin clamp still work
            RaycastHit[] hits = raw.ToArray();
            // A projected distance can come out negative for a collider behind the origin; the
            // loop below drops hits more than 0.2 m behind.
            for (int hi = 0; hi < hits.Length; hi++)
            {
                if (hits[hi].distance <= 0f || hits[hi].point == Vector3.zero)
                {
                    try
                    {
                        // distance is the closest point projected onto the ray
                        Vector3 cp = hits[hi].collider.ClosestPoint(origin);
                        hits[hi].point = cp;
                        hits[hi].distance = Vector3.Dot(cp - origin, dir);
                    }
                    catch { }
                }
            }
            // Sorting nearest first means each target keeps the collider and point of its nearest
            // part.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            // Within a tick each enemy, player and body is collected once, keyed by native
            // pointer, so a target with many colliders takes one hit per tick.
            var enemies = new Dictionary<IntPtr, (AIBrain brain, Collider col, Vector3 point)>();
            var players = new Dictionary<IntPtr, (RigManager rm, Collider col, Vector3 point)>();
            var props = new Dictionary<IntPtr, (Rigidbody rb, Vector3 point)>();

            foreach (var h in hits)
            {
                if (h.distance > cur + 0.01f) break;             // blocked before this point
                if (h.distance < -0.2f) continue;                // far behind us
                Collider c = h.collider;
                if (c == null || IsMine(c, myRm)) continue;
                // A zero point falls back to the collider's position.
                Vector3 pt = h.point != Vector3.zero ? h.point : c.transform.position;

                // Checks run enemy, then rig, then rigidbody, so parts of an enemy or player never
                // also get the prop push.
                AIBrain brain = null;
                try { brain = c.GetComponentInParent<AIBrain>(); } catch { }
                if (brain != null)
                {
                    IntPtr key = brain.Pointer;
                    if (!enemies.ContainsKey(key)) enemies[key] = (brain, c, pt);
                    continue;
                }
                RigManager hitRm = null;
                try { hitRm = c.GetComponentInParent<RigManager>(); } catch { }
                if (hitRm != null)
                {
                    IntPtr key = hitRm.Pointer;
                    if (!players.ContainsKey(key)) players[key] = (hitRm, c, pt);
                    continue;
                }
                Rigidbody rb = null;
                try { rb = c.attachedRigidbody; } catch { }
                // Kinematic bodies are not pushed.
                if (rb != null && !rb.isKinematic)
                {
                    IntPtr key = rb.Pointer;
                    if (!props.ContainsKey(key)) props[key] = (rb, pt);
                }
            }

            // --- enemies: the first hit of this shot counts as "first" for each enemy
            foreach (var kv in enemies)
            {
                // _killed holds every enemy hit this shot, not only the killed ones. Add returns
                // true only the first time, which marks the first hit.
                bool first = _killed.Add(kv.Key);
                HitEnemy(kv.Value.brain, kv.Value.col, kv.Value.point, dir, first);
            }

            // --- MP players (ONLY inside a server: never knock out anyone in single-player).
            // Re-hit the SAME player every damage interval (5/s) while the beam stays on them;
            // knockout + knockback come on the first hit only.
            if (FusionSword.InServer && Dropkick.HitPlayers.Value)
            {
                foreach (var kv in players)
                {
                    // A player not yet in _playersHit is a first hit. Later hits land only after
                    // DamageInterval has passed, so on every second tick, and each hit stamps the
                    // time. _statPlayers counts only successful first hits.
                    bool first = !_playersHit.TryGetValue(kv.Key, out float lastT);
                    if (!first && Time.time - lastT < DamageInterval - 0.01f) continue;
                    _playersHit[kv.Key] = Time.time;
                    if (HitPlayer(kv.Value.rm, kv.Value.col, kv.Value.point, dir, first) && first) _statPlayers++;
                }
            }

            // --- objects: push everything in the beam every tick
            foreach (var kv in props)
            {
                try
                {
                    Rigidbody rb = kv.Value.rb;
                    // The impulse scales with mass clamped to 0.5–40, so heavy props move less per
                    // kilogram. PropForce 8 on a 100 kg crate gives 320 N·s, about 3.2 m/s; on a 2
                    // kg box it gives 16 N·s, 8 m/s.
                    float mult = Mathf.Clamp(rb.mass, 0.5f, 40f);
                    rb.AddForceAtPosition(dir * (PropForce.Value * mult), kv.Value.point, ForceMode.Impulse);
                }
                catch { }
            }

            // --- recoil: the shooter is pushed back against the beam, spread over the whole beam time
            if (Recoil.Value > 0f)
            {
                try
                {
                    Il2CppSLZ.Marrow.PhysicsRig physRig = DalvanixMod.GetPhysRig();
                    if (physRig != null)
                    {
                        // Recoil per tick is Recoil × TickInterval / BeamTime, added to every
                        // non-kinematic body of the physics rig, so the total over the bolt comes
                        // to about Recoil. 4 × 0.1 / 1.6 = 0.25 m/s per tick over about 16 ticks
                        // gives roughly 4 m/s.
                        Vector3 push = -dir * (Recoil.Value * (TickInterval / Mathf.Max(0.2f, BeamTime.Value)));
                        foreach (var b in physRig.GetComponentsInChildren<Rigidbody>())
                            if (b != null && !b.isKinematic) b.velocity += push;
                    }
                }
                catch { }
            }

            // --- flash at the beam end
            Flash(_beamEnd, BeamColor * 1.4f, 0.4f * Mathf.Max(0.5f, BeamSize.Value) * Mathf.Clamp(_curRatio, 0.08f, 1f), 0.25f, 0f, 0f, 0.6f);
            // Flag 1 on the first tick marks the beam start for other players.
            if (!RailNetFx.Active) FusionRailgun.SendBeam(origin, _beamEnd, _statTicks == 1 ? (byte)1 : (byte)0);
        }

        /// <summary>
        /// True for colliders under the shooter's rig or the held railgun. A throw counts as not
        /// the shooter's.
        /// </summary>
        static bool IsMine(Collider c, RigManager myRm)
        {
            try
            {
                if (myRm != null && c.transform.IsChildOf(myRm.transform)) return true;
                GameObject my = DalvanixMod.CurrentSword;
                if (my != null && c.transform.IsChildOf(my.transform)) return true;
            }
            catch { }
            return false;
        }

        static readonly HashSet<IntPtr> _killed = new HashSet<IntPtr>();   // enemies already hit by this shot
        /// <summary>
        /// _playersHit maps each player rig to when it was last hurt. _enemyHitTime maps each enemy
        /// to its last damage hit in damage mode. StartBeam clears both.
        /// </summary>
        static readonly Dictionary<IntPtr, float> _playersHit = new Dictionary<IntPtr, float>();
        static readonly Dictionary<IntPtr, float> _enemyHitTime = new Dictionary<IntPtr, float>();

        // One enemy hit by the beam. The first hit is a real projectile attack on the hit part;
        // damage, kill and push then run wherever this enemy is owned (Fusion).
        static void HitEnemy(AIBrain brain, Collider col, Vector3 point, Vector3 dir, bool first)
        {
            // Handles one enemy for one tick. On the first hit, an Attack of 50 piercing damage
            // goes to the first ImpactProperties found on the collider, its rigidbody or a parent,
            // which triggers the game's own hit response. The kill, timed damage and push run in a
            // closure that FusionNpc dispatches.
            string name = "?";
            try { name = brain.gameObject.name; } catch { }

            if (first)
            {
                Il2CppSLZ.Marrow.Combat.Attack attack = new Il2CppSLZ.Marrow.Combat.Attack();
                attack.damage = 50f;
                attack.normal = -dir;
                attack.origin = point;
                attack.direction = dir;
                attack.backFacing = false;
                attack.attackType = AttackType.Piercing;
                attack.collider = col;
                try
                {
                    // Look for ImpactProperties on the collider, its body, then up the parent chain.
                    ImpactProperties ip = null;
                    // Each lookup has its own catch, so a throw on one level still lets the next
                    // one be tried.
                    try { ip = col.GetComponent<ImpactProperties>(); } catch { }
                    try
                    {
                        if (ip == null && col.attachedRigidbody != null)
                            ip = col.attachedRigidbody.GetComponent<ImpactProperties>();
                    }
                    catch { }
                    try { if (ip == null) ip = col.GetComponentInParent<ImpactProperties>(); } catch { }
                    if (ip != null) ip.ReceiveAttack(attack);
                }
                catch { }
            }

            PuppetMaster pm = null;
            // FusionNpc uses the puppet master for ownership; it stays null if it cannot be read.
            try { pm = brain.puppetMaster; } catch { }
            // copy for the closure
            Vector3 hitDir = dir;
            // The closure captures this tick's brain, collider, point and first flag. It re-reads
            // isDead and the settings when it runs, which may be later once ownership arrives.
            Action act = () =>
            {
                bool killedNow = false;
                bool isDead = false;
                try { isDead = brain.isDead; } catch { }

                // Kill off: damage every 0.2 s while in the beam.
                if (!isDead && !KillEnemies.Value && EnemyDamage.Value > 0f)
                {
                    // Rate limit per enemy: at most one hit per DamageInterval, with the same 0.01
                    // s slack as for players.
                    float last;
                    if (!_enemyHitTime.TryGetValue(brain.Pointer, out last) || Time.time - last >= DamageInterval - 0.01f)
                    {
                        _enemyHitTime[brain.Pointer] = Time.time;
                        try
                        {
                            SubBehaviourHealth bh = brain.behaviour != null ? brain.behaviour.health : null;
                            if (bh != null)
                            {
                                // Damage goes to the muscle that owns the hit body, or to muscle 0
                                // when none matches.
                                int muscle = MuscleIndex(brain.puppetMaster, col);
                                Attack attack = new Attack();
                                attack.damage = EnemyDamage.Value;
                                attack.normal = -hitDir;
                                attack.origin = point;
                                attack.direction = hitDir;
                                attack.backFacing = false;
                                attack.attackType = AttackType.Piercing;
                                attack.collider = col;
                                bh.TakeDamage(muscle, attack);
                                try { killedNow = brain.isDead; } catch { }
                                if (killedNow) _statKilled++;
                            }
                        }
                        catch (Exception ex) { MelonLoader.Melon<DalvanixMod>.Logger.Error("railgun damage: " + ex); }
                    }
                }

                // Kill on: kill it outright through its health behaviour, else its puppet master.
                if (!isDead && KillEnemies.Value)
                {
                    try
                    {
                        // Kill uses the health behaviour and falls back to the puppet master. If
                        // isDead cannot be read afterwards, the kill is counted as done.
                        SubBehaviourHealth bh = brain.behaviour != null ? brain.behaviour.health : null;
                        if (bh != null) bh.Kill();
                        else if (brain.puppetMaster != null) brain.puppetMaster.Kill();
                        try { killedNow = brain.isDead; } catch { killedNow = true; }
                        if (killedNow) _statKilled++;
                    }
                    catch (Exception ex) { MelonLoader.Melon<DalvanixMod>.Logger.Error("railgun kill: " + ex); }
                }

                // push along the beam: full on the first hit, a little on later ticks
                try
                {
                    // The first hit pushes at EnemyKnockback, later ticks at 15% of it, each with
                    // 15% extra upward. The default 4 gives 4 m/s forward and 0.6 up, then 0.6
                    // forward and 0.09 up per tick.
                    float k = first ? EnemyKnockback.Value : EnemyKnockback.Value * 0.15f;
                    Vector3 vel = hitDir * k + Vector3.up * (k * 0.15f);
                    foreach (var b in brain.GetComponentsInChildren<Rigidbody>())
                        if (b != null && !b.isKinematic)
                            b.AddForce(vel, ForceMode.VelocityChange);   // no mass scaling = same shove for big enemies
                }
                catch { }

                if (first || killedNow) Log("hit " + name + " killed=" + killedNow + (isDead ? " (already dead)" : ""));
            };

            // A first hit always waits for ownership. Later hits run at once when this client can
            // act; otherwise damage mode queues them and kill mode drops them.
            if (first) FusionNpc.RunWhenOwned(pm, act, "railgun " + name);
            else if (FusionNpc.CanActNow(pm)) act();                         // owned hits keep going every tick
            else if (!KillEnemies.Value) FusionNpc.RunWhenOwned(pm, act, "railgun " + name);  // damage mode still needs the hit
        }
        /// <summary>
        /// Returns the index of the puppet muscle whose transform is the hit collider's body (or
        /// the collider's own transform when it has none), compared by native pointer. Returns 0 on
        /// null input, no match or a throw.
        /// </summary>
        static int MuscleIndex(PuppetMaster pm, Collider col)
        {
            try
            {
                if (pm == null || col == null) return 0;
                Transform t = col.attachedRigidbody != null ? col.attachedRigidbody.transform : col.transform;
                var muscles = pm.muscles;
                if (muscles == null) return 0;
                for (int i = 0; i < muscles.Length; i++)
                {
                    var m = muscles[i];
                    if (m != null && m.transform != null && m.transform.Pointer == t.Pointer) return i;
                }
            }
            catch { }
            return 0;
        }
        // Hit another player: damage is a % of their max health, knockback and knockout come
        // on the first hit only. Anything that is not another player is skipped.
        static bool HitPlayer(RigManager rm, Collider col, Vector3 point, Vector3 dir, bool firstHit)
        {
            // Only other players are hit. Damage is PlayerDamage percent of max health, so 40% of
            // 100 is 40 per hit; when the max is unknown it is percent × 10, which is 4 for 40%.
            // Knockback of PlayerKnockback forward plus 20% upward, and the knockout time, apply
            // on the first hit only. Returns the result of FusionDropkick.HitPlayer.
            if (!FusionDropkick.IsOtherPlayer(rm)) return false;

            float maxHp = -1f;
            try { if (rm.health != null) maxHp = rm.health.max_Health; } catch { }
            float pct = Mathf.Clamp(PlayerDamage.Value, 0f, 100f) / 100f;
            float dmg = maxHp > 0f ? maxHp * pct : pct * 10f;   // fallback when the max health is unknown

            Il2CppSLZ.Marrow.Combat.Attack attack = new Il2CppSLZ.Marrow.Combat.Attack();
            attack.damage = dmg;
            attack.normal = -dir;
            attack.origin = point;
            attack.direction = dir;
            attack.backFacing = false;
            attack.attackType = AttackType.Piercing;
            attack.collider = col;
            Vector3 push = firstHit ? dir * PlayerKnockback.Value + Vector3.up * (PlayerKnockback.Value * 0.2f) : Vector3.zero;
            float ragdollTime = firstHit ? PlayerRagdoll.Value : 0f;

            bool ok = FusionDropkick.HitPlayer(rm, col, attack, push, ragdollTime, out string where);
            Log("hit " + where + " ok=" + ok + " targetMaxHp=" + maxHp.ToString("0.##") + (firstHit ? " (first)" : ""));
            return ok;
        }

        // ====================================================================
        // Multiplayer charge orb + beam
        // ====================================================================
        // Another player's charge orb: smoothed toward the last position they sent.
        class RemoteCharge
        {
            /// <summary>
            /// Orb carries Light and Src. Target and Progress come from the latest message, and
            /// LastMsg lets an orb time out after 0.4 s of silence.
            /// </summary>
            public GameObject Orb;
            public Light Light;
            public AudioSource Src;
            public Material Mat;
            public Vector3 Target;
            public float Progress;
            public float LastMsg;
        }
        /// <summary>
        /// Active orbs by sender id.
        /// </summary>
        static readonly Dictionary<byte, RemoteCharge> _remoteCharge = new Dictionary<byte, RemoteCharge>();
        /// <summary>
        /// When each sender last ended a charge.
        /// </summary>
        static readonly Dictionary<byte, float> _remoteChargeEnded = new Dictionary<byte, float>();

        /// <summary>
        /// Applies one charge message: flag 1 starts, 0 updates, 2 ends. An update that arrives
        /// within EndFade of an end, for a sender with no orb, is dropped so a late packet cannot
        /// bring back an orb that was just removed. Every non-end message creates the orb if
        /// needed, so a lost start still shows the charge.
        /// </summary>
        internal static void OnRemoteCharge(byte sender, Vector3 pos, float progress, byte flags)
        {
            try
            {
                _remoteCharge.TryGetValue(sender, out RemoteCharge rc);

                float ended;
                if (flags == 0 && rc == null && _remoteChargeEnded.TryGetValue(sender, out ended) && Time.time - ended < EndFade)
                    return;

                if (flags == 2)
                {
                    _remoteChargeEnded[sender] = Time.time;
                    if (rc != null)
                    {
                        try { if (rc.Orb != null) UnityEngine.Object.Destroy(rc.Orb); } catch { }
                        try { if (rc.Mat != null) UnityEngine.Object.Destroy(rc.Mat); } catch { }
                        _remoteCharge.Remove(sender);
                    }
                    return;
                }
                if (rc == null || rc.Orb == null)
                {
                    rc = new RemoteCharge();
                    Material m = FxMaterials.New();
                    rc.Orb = MakeSphere(m);
                    rc.Mat = MatOf(rc.Orb, m);
                    rc.Orb.transform.position = pos;
                    rc.Light = rc.Orb.AddComponent<Light>();
                    rc.Light.type = LightType.Point;
                    rc.Light.color = BeamColor;
                    rc.Light.range = 2f;
                    rc.Light.intensity = 0f;
                    rc.Src = MakeSource(rc.Orb, GetChargeClip(), 0.6f, 25f, false);
                    if (rc.Src != null)
                    {
                        // The charge sound is seeked to the sender's progress in seconds using the
                        // local ChargeTime, kept 50 ms inside the clip. Progress 0.5 with 1.2 s
                        // starts playback at 0.6 s.
                        try { rc.Src.time = Mathf.Clamp(progress * ChargeTime.Value, 0f, rc.Src.clip.length - 0.05f); } catch { }
                        rc.Src.Play();
                    }
                    _remoteCharge[sender] = rc;
                }
                rc.Target = pos;
                rc.Progress = progress;
                rc.LastMsg = Time.time;
            }
            catch (Exception e)
            {
                MelonLoader.Melon<DalvanixMod>.Logger.Error("railgun remote charge: " + e);
            }
        }

        /// <summary>
        /// Removes orbs that have had no message for 0.4 s, four send intervals, then animates the
        /// rest like UpdateOrb using the received progress. Removal waits until after the loop,
        /// because the dictionary cannot change while it is enumerated.
        /// </summary>
        static void UpdateRemoteCharge()
        {
            if (_remoteCharge.Count == 0) return;
            List<byte> dead = null;
            foreach (var kv in _remoteCharge)
            {
                RemoteCharge rc = kv.Value;
                if (rc.Orb == null || Time.time - rc.LastMsg > 0.4f)
                {
                    try { if (rc.Orb != null) UnityEngine.Object.Destroy(rc.Orb); } catch { }
                    try { if (rc.Mat != null) UnityEngine.Object.Destroy(rc.Mat); } catch { }
                    (dead ?? (dead = new List<byte>())).Add(kv.Key);
                    continue;
                }
                try
                {
                    float p = rc.Progress;
                    // Eases toward the sent position by 20 × deltaTime per frame, so 10 Hz updates
                    // look smooth; at 90 fps it closes about 22% of the gap each frame.
                    rc.Orb.transform.position = Vector3.Lerp(rc.Orb.transform.position, rc.Target,
                                                             Mathf.Clamp01(Time.deltaTime * 20f));
                    float pulse = 1f + 0.15f * Mathf.Sin(Time.time * (20f + 30f * p));
                    rc.Orb.transform.localScale = Vector3.one * (Mathf.Lerp(0.03f, 0.18f, p) * pulse);
                    if (rc.Light != null) { rc.Light.intensity = Mathf.Lerp(0.5f, 6f, p); rc.Light.range = Mathf.Lerp(1f, 4f, p); }
                    FxMaterials.SetColor(rc.Mat, Color.Lerp(BeamColor, Core, p >= 1f ? 0.5f + 0.5f * Mathf.Sin(Time.time * 40f) : 0f) * Mathf.Lerp(0.6f, 1.6f, p), 1f);
                }
                catch { }
            }
            if (dead != null) foreach (byte d in dead) _remoteCharge.Remove(d);
        }

        /// <summary>
        /// Another player's beam. Start is when this client first heard of it and drives the local
        /// phase timing; Origin and End are the latest points sent.
        /// </summary>
        class RemoteBeam { public BeamVisual Vis; public AudioSource Src; public float LastMsg; public float Start; public Vector3 Origin, End; }
        static readonly Dictionary<byte, RemoteBeam> _remote = new Dictionary<byte, RemoteBeam>();

        /// <summary>
        /// Applies one beam frame. Any frame removes the sender's charge orb. The first frame that
        /// is not an end creates the beam, with its direction from origin to end (forward if the
        /// two coincide). Flag 2 destroys the beam, and an end for an unknown sender is ignored.
        /// </summary>
        internal static void OnRemoteBeam(byte sender, Vector3 origin, Vector3 end, byte flags)
        {
            try
            {
                if (_remoteCharge.TryGetValue(sender, out RemoteCharge chargingIntoBeam))
                {
                    // A beam frame means the charge was released: drop that player's orb now.
                    try { if (chargingIntoBeam.Orb != null) UnityEngine.Object.Destroy(chargingIntoBeam.Orb); } catch { }
                    try { if (chargingIntoBeam.Mat != null) UnityEngine.Object.Destroy(chargingIntoBeam.Mat); } catch { }
                    _remoteCharge.Remove(sender);
                }
                if (!_remote.TryGetValue(sender, out RemoteBeam rb))
                {
                    if (flags == 2) return;
                    Vector3 d0 = (end - origin).sqrMagnitude > 0.0001f ? (end - origin).normalized : Vector3.forward;
                    rb = new RemoteBeam { Vis = new BeamVisual(origin, d0), Start = Time.time };
                    rb.Src = MakeSource(rb.Vis.Root, GetLoopClip(), 0.7f, 60f, true);
                    if (rb.Src != null) { rb.Src.volume = 0f; rb.Src.Play(); }   // UpdateRemote raises it along the beam curve
                    _remote[sender] = rb;
                }
                rb.LastMsg = Time.time;
                if (flags == 2)
                {
                    rb.Vis.Destroy();
                    _remote.Remove(sender);
                    return;
                }
                rb.Origin = origin;
                rb.End = end;
            }
            catch (Exception e)
            {
                MelonLoader.Melon<DalvanixMod>.Logger.Error("railgun remote beam: " + e);
            }
        }

        /// <summary>
        /// Drops beams with no message for 0.35 s, or older than the full local timeline plus 0.5
        /// s, then draws the rest from their latest points. Timing and width come from this
        /// client's BeamTime and BeamSize, not the sender's.
        /// </summary>
        static void UpdateRemote()
        {
            if (_remote.Count == 0) return;
            List<byte> dead = new List<byte>();
            float life = Mathf.Max(0.2f, BeamTime.Value);
            foreach (var kv in _remote)
            {
                RemoteBeam rb = kv.Value;
                float el = Time.time - rb.Start;
                if (Time.time - rb.LastMsg > 0.35f || el > TotalTime(life) + 0.5f)
                {
                    try { rb.Vis.Destroy(); } catch { }
                    dead.Add(kv.Key);
                    continue;
                }
                try
                {
                    rb.Vis.Set(rb.Origin, rb.End, el, life, Mathf.Max(0.1f, BeamSize.Value));
                    if (rb.Src != null)
                        rb.Src.volume = (el < AimTime ? 0f : Mathf.Clamp(Volume.Value, 0f, 2f) * 0.7f * Mathf.Clamp01(EndFade + WidthProfile(el, life)));
                }
                catch { }
            }
            foreach (byte d in dead) _remote.Remove(d);
        }

        // ====================================================================
        // Effect helpers
        // ====================================================================

        // Total lifetime: a fixed thin aim shim, then the finite beam, then the fade.
        internal static float TotalTime(float dur) => AimTime + dur + EndFade;

        // How long the beam stays full before the taper begins.
        internal static float HoldTime(float dur) => Mathf.Min(0.4f, dur * EndFade);

        // Relative width profile over beam time: 0 during the aim shim, a short flare, full for
        // most of the beam, then the tail thins to ThinRatio and fades out.
        internal static float WidthProfile(float el, float dur)
        {
            // Returns 0 during the shim, then flares from 0.3 to 1.15 over 0.06 s, settles to 1 by
            // 0.14 s, stays full until HoldTime, tapers with easing to ThinRatio by the end of the
            // bolt, and fades linearly to 0 over EndFade. With BeamTime 1.6, HoldTime is min(0.4,
            // 0.48) = 0.4; at 1.0 s into the bolt tt = 0.5 eases to 0.78, giving a width of about
            // 0.25.
            if (el < AimTime) return 0f;
            float a = el - AimTime;
            // Beam opens: a brief oversized flare, settles to full, then stays full.
            if (a < 0.06f) return Mathf.Lerp(0.3f, 1.15f, a / 0.06f);   // open flare (fast)
            if (a < 0.14f) return Mathf.Lerp(1.15f, 1f, (a - 0.06f) / 0.08f);  // settle (fast)
            // A short beam can reach its hold before the settle ends: BeamTime 0.2 gives 0.06 s,
            // so the taper begins straight after 0.14 s.
            float hold = HoldTime(dur);
            if (a < hold) return 1f;                                 // full bolt
            if (a < dur)
            {
                // Taper: it stays nearly full-size, then narrows, ending at ThinRatio (not 0).
                float tt = Mathf.Clamp01((a - hold) / Mathf.Max(0.05f, dur - hold));
                // 1 − (1 − tt)^2.2 eases out, so the width drops quickly at first and slowly as it
                // nears ThinRatio.
                tt = 1f - Mathf.Pow(1f - tt, 2.2f);
                return Mathf.Lerp(1f, ThinRatio, tt);
            }
            // after the beam time: the thin remnant fades out
            return ThinRatio * Mathf.Clamp01(1f - (a - dur) / EndFade);
        }

        // The drawn beam: a thin aim line, then layered crystal meshes with a muzzle glow and a
        // tip glow, plus a one-shot burst when the bolt appears.
        class BeamVisual
        {
            // Width ratio at the muzzle end of the taper.
            const float StartRatio = 0.04f;
            /// <summary>
            /// Every part of the bolt is parented to Root, so destroying it removes the layers,
            /// shim, glows, lights and hum source; Destroy frees the materials separately.
            /// </summary>
            public GameObject Root;
            /// <summary>
            /// Three crystal layers, each with its own width factor, colour, alpha and spin
            /// multiplier.
            /// </summary>
            readonly Layer[] _layers;
            readonly GameObject _aimLine;   // thin shim at the muzzle before the bolt
            readonly GameObject _muzzle;    // glow sphere at the muzzle
            readonly GameObject _tip;       // round glow at the beam end
            Material _aimMat, _muzzleMat, _tipMat;
            readonly Light _tipLight, _muzzleLight;
            /// <summary>
            /// Creation time; it drives the shim's flicker.
            /// </summary>
            readonly float _born;
            float _jit = 1f;       // per-frame width jitter
            bool _exploded;        // star burst fired once at the shim->bolt transition
            float _nextJitter;
            float _spin;

            /// <summary>
            /// The meshes are static and shared by every bolt.
            /// </summary>
            static Mesh _shellMesh, _bodyMesh, _coreMesh, _ringMesh;
            static Mesh[] _shardMeshes;

            /// <summary>
            /// Per-layer settings that Set reads each frame.
            /// </summary>
            class Layer
            {
                public GameObject Go;
                public Material Mat;
                public float WidthFactor;
                public Color Color;
                public float Alpha;
                public float SpinMul;
            }

            /// <summary>
            /// Builds the bolt hidden: the layers start inactive, and only the shim and the muzzle
            /// glow show until Set passes AimTime. The star flash plays at creation.
            /// </summary>
            public BeamVisual(Vector3 origin, Vector3 dir)
            {
                _born = Time.time;
                Root = new GameObject("dalvanix_RailgunBeam");
                EnsureMeshes();
                _layers = new[]
                {
                    MakeLayer(_shellMesh, 1.25f, BeamColor * 1.1f, 0.33f, 1f),   // outer glow
                    MakeLayer(_bodyMesh,  1.0f,   BeamColor * 1.6f, 0.55f, -0.6f), // bright filament
                    MakeLayer(_coreMesh,  0.5f,  Core * 3.2f, 1f,   0.35f)         // white-hot centre
                };
                _aimMat = FxMaterials.New();
                _muzzleMat = FxMaterials.New();
                _tipMat = FxMaterials.New();
                _aimLine = MakeCylinder(_aimMat);
                _aimLine.transform.SetParent(Root.transform, false);
                // MatOf keeps the created material, or takes the renderer's own if creation
                // returned null.
                _aimMat = MatOf(_aimLine, _aimMat);
                _muzzle = MakeSphere(_muzzleMat);
                _muzzle.transform.SetParent(Root.transform, false);
                _muzzleMat = MatOf(_muzzle, _muzzleMat);
                _tip = MakeSphere(_tipMat);
                _tip.transform.SetParent(Root.transform, false);
                _tipMat = MatOf(_tip, _tipMat);
                try
                {
                    _tipLight = _tip.AddComponent<Light>();
                    _tipLight.type = LightType.Point;
                    _tipLight.color = BeamColor;
                    _tipLight.range = 12f;
                    _tipLight.intensity = 0f;
                    _muzzleLight = _muzzle.AddComponent<Light>();
                    _muzzleLight.type = LightType.Point;
                    _muzzleLight.color = BeamColor;
                    _muzzleLight.range = 8f;
                    _muzzleLight.intensity = 2f;
                }
                catch { }
                StarFlash(origin, dir);
            }

            /// <summary>
            /// Makes one layer object with its own material, inactive until Set turns it on.
            /// </summary>
            Layer MakeLayer(Mesh mesh, float factor, Color c, float alpha, float spinMul)
            {
                Layer l = new Layer { WidthFactor = factor, Color = c, Alpha = alpha, SpinMul = spinMul, Mat = FxMaterials.New() };
                l.Go = MakeMeshObject(mesh, l.Mat);
                l.Go.transform.SetParent(Root.transform, false);
                if (l.Mat == null) l.Mat = MatOf(l.Go, null);
                l.Go.SetActive(false);
                return l;
            }

            /// <summary>
            /// Half the beam length is tapered. Tick and Explode use the same value, so the damage
            /// sweep and the rings follow the drawn shape.
            /// </summary>
            internal static float TaperLength(float len) { return len * 0.5f; }

            // Width-ratio profile along the beam (pos = metres from origin, taperLen = how far the
            // taper extends): StartRatio at the muzzle, easing up to 1 by taperLen, full beyond.
            internal static float WidthAt(float pos, float taperLen)
            {
                // A taper of 1 cm or less means no taper. For 10 m along a 40 m taper, u = 0.25
                // smoothsteps to 0.156, giving a width ratio of 0.04 + 0.96 × 0.156 ≈ 0.19.
                if (taperLen <= 0.01f || pos >= taperLen) return 1f;
                float u = Mathf.Clamp01(pos / taperLen);
                u = u * u * (3f - 2f * u);               // ease-in-out (smoothstep)
                return Mathf.Lerp(StartRatio, 1f, u);
            }

            /// <summary>
            /// Draws one frame from origin to end. The crystal meshes run from y 0 to 1, so each
            /// layer sits at the origin, is rotated from up to the beam direction, and is scaled by
            /// the length in y. The shim shows only before AimTime; after it, the bolt shows while
            /// it is wider than 2 mm.
            /// </summary>
            public void Set(Vector3 origin, Vector3 end, float el, float dur, float maxW)
            {
                if (Root == null) return;
                Vector3 delta = end - origin;
                // The length has a 5 cm floor, so the direction division never divides by zero.
                float len = Mathf.Max(0.05f, delta.magnitude);
                Vector3 d = delta / len;
                Quaternion rot = Quaternion.FromToRotation(Vector3.up, d);
                float t = Time.time - _born;
                // Relative shape: 0 during the aim shim, then the WidthProfile curve.
                float shape = WidthProfile(el, dur);

                // --- thin aim shim at the muzzle ---
                bool aimOn = el < AimTime;
                _aimLine.SetActive(aimOn);
                if (aimOn)
                {
                    // The shim is 4.5 cm wide with a fast ±35% flicker. Place centres the 2-unit
                    // primitive cylinder at the midpoint with half the length as its y scale.
                    float aimW = 0.045f * (1f + 0.35f * Mathf.Sin(t * 90f));
                    Place(_aimLine, origin + d * (len * 0.5f), rot, aimW, len);
                    FxMaterials.SetColor(_aimMat, BeamColor * 2.4f, 1f);
                }
                // --- one-shot star burst when the thin shim becomes the real bolt ---
                if (!aimOn && !_exploded)
                {
                    _exploded = true;
                    Explode(origin, d, maxW, len);
                }
                // --- jitter ---
                if (Time.time >= _nextJitter)
                {
                    // A new random spin and a ±7% width change are picked every 0.045 s, not every
                    // frame.
                    _nextJitter = Time.time + 0.045f;
                    _spin = UnityEngine.Random.Range(0f, 360f);
                    _jit = UnityEngine.Random.Range(0.93f, 1.07f);
                }
                // Overall thickness of the bolt.
                float thick = shape * maxW;
                // The bolt is on once the shim is over and it is wider than 2 mm. The fade below
                // is 0 while the ratio is 0.3 or more and rises as the bolt thins; at ThinRatio it
                // is about 0.88, moving each layer's alpha most of the way to 1.
                bool on = !aimOn && thick > 0.002f;
                // As the bolt thins out, its layers go fully opaque.
                float fade = 1f - Mathf.Clamp01(shape / EndFade);

                foreach (var l in _layers)
                {
                    l.Go.SetActive(on);
                    if (!on) continue;
                    float s = thick * l.WidthFactor * _jit;
                    // Each layer spins about the beam axis by the shared random angle times its
                    // own multiplier; the middle layer turns the opposite way.
                    l.Go.transform.SetPositionAndRotation(origin, rot * Quaternion.Euler(0f, _spin * l.SpinMul, 0f));
                    l.Go.transform.localScale = new Vector3(s, len, s);
                    FxMaterials.SetColor(l.Mat, l.Color, Mathf.Lerp(l.Alpha, 1f, fade));
                }

                // --- glow sphere at the muzzle: small during the shim, then sized by the beam ---
                float muzzleT = Mathf.Clamp01(shape);
                _muzzle.transform.position = origin;
                _muzzle.transform.localScale = Vector3.one *
                    (aimOn ? 0.12f : 0.5f * muzzleT * Mathf.Clamp(maxW / 5f, 0.4f, 3f));
                FxMaterials.SetColor(_muzzleMat, Color.Lerp(BeamColor, Core, 0.6f) * 2f, 1f);

                // --- Tip glow: the bolt only, following the live end ---
                _tip.SetActive(on);
                _tip.transform.position = end;
                _tip.transform.localScale = Vector3.one * (1.2f * thick);
                FxMaterials.SetColor(_tipMat, BeamColor * 1.5f, 0.6f);
                // Both lights follow the ratio. The tip light reaches at least 8 m, and farther
                // for a thick bolt.
                if (_tipLight != null) { _tipLight.intensity = 6f * muzzleT; _tipLight.range = Mathf.Max(8f, thick * 3f); }
                if (_muzzleLight != null) _muzzleLight.intensity = aimOn ? 2f : 5f * muzzleT;
            }

            // --- one-shot muzzle effect: a bright core point + a star of lines around the
            // beam axis, fading over 0.32 s ---
            static void StarFlash(Vector3 at, Vector3 dir)
            {
                // A core flash plus eight rays around the beam axis at 45° steps starting from
                // 20°, alternating 3.4 m and 1.3 m long, and one 1.6 m ray along the beam. p is a
                // unit perpendicular; crossing with right is used for a vertical beam, where
                // crossing with up is near zero.
                float life = 0.32f;
                Flash(at, Core * 2.5f, 0.28f, life, 4f, 4f);
                try
                {
                    Vector3 p = Vector3.Cross(dir, Vector3.up);
                    if (p.sqrMagnitude < 0.0001f) p = Vector3.Cross(dir, Vector3.right);
                    p.Normalize();
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 d = Quaternion.AngleAxis(i * 45f + 20f, dir) * p;
                        float len = i % 2 == 0 ? 3.4f : 1.3f;
                        Ray4(at, d, len, 0.05f, life);
                    }
                    Ray4(at, dir, 1.6f, 0.06f, life);
                }
                catch { }
            }

            /// <summary>
            /// One star ray: a thin cylinder centred on the point, so it reaches half its length
            /// each way. It is registered as Kind 4, so UpdateFx thins it and removes it.
            /// </summary>
            static void Ray4(Vector3 at, Vector3 d, float len, float width, float life)
            {
                var m = FxMaterials.New();
                var g = MakeCylinder(m);
                g.transform.SetPositionAndRotation(at, Quaternion.FromToRotation(Vector3.up, d));
                g.transform.localScale = new Vector3(width, len * 0.5f, width);
                var fx = new Fx { Go = g, Mat = MatOf(g, m), BaseColor = Core * 2.6f,
                                  Start = Time.time, Dur = life, BaseScale = g.transform.localScale, Kind = 4 };
                FxMaterials.SetColor(fx.Mat, fx.BaseColor, 1f);
                _fx.Add(fx);
            }

            /// <summary>
            /// One-shot burst when the bolt appears, scaled by mul = width/5 clamped to 0.3–3; the
            /// default width of 5 gives 1.
            /// </summary>
            static void Explode(Vector3 origin, Vector3 dir, float maxW, float len)
            {
                // fire sound + bright flash + shock rings + outward shard burst,
                // scaled to this shot's beam width
                PlayOneShot(GetFireClip(), origin, 1f, 90f);
                MuzzleBurst(origin, dir);
                float mul = Mathf.Clamp(maxW / 5f, 0.3f, 3f);
                Flash(origin + dir * (2f * mul), Core * 2f, 2.6f * mul, 0.3f, 20f, 25f, 0.8f);
                float taperLen = TaperLength(len);
                try
                {
                    // Four rings at growing distances, capped at 60% of the beam. Each is at least
                    // 0.8 × mul wide, otherwise 1.45 × the drawn width at that point. Each starts
                    // 25 ms after the one before, so they ripple outward; UpdateFx hides them
                    // until their start time.
                    float[] ringDist = { 0.7f, 1.8f, 3.2f, 5f };
                    for (int i = 0; i < ringDist.Length; i++)
                    {
                        float d = Mathf.Min(ringDist[i] * mul, len * 0.6f);
                        float r = Mathf.Max(0.8f * mul, 1.45f * maxW * WidthAt(d, taperLen));
                        var m = FxMaterials.New();
                        var g = MakeMeshObject(_ringMesh, m);
                        g.transform.SetPositionAndRotation(origin + dir * d, Quaternion.FromToRotation(Vector3.up, dir));
                        g.transform.localScale = new Vector3(r, 1f, r);
                        var fx = new Fx { Go = g, Mat = MatOf(g, m), BaseColor = Color.Lerp(BeamColor, Core, 0.35f) * 1.8f,
                                          Alpha = 0.7f, Start = Time.time + i * 0.025f, Dur = 0.5f + i * 0.05f,
                                          BaseScale = g.transform.localScale, Kind = 2, Grow = 1.3f };
                        FxMaterials.SetColor(fx.Mat, fx.BaseColor, fx.Alpha);
                        _fx.Add(fx);
                    }

                    Vector3 p = Vector3.Cross(dir, Vector3.up);
                    if (p.sqrMagnitude < 0.0001f) p = Vector3.Cross(dir, Vector3.right);
                    p.Normalize();
                    // Fourteen shards at random distances up to 14 × mul or 70% of the beam,
                    // placed near the drawn width at that point and flung outward, a little
                    // forward and upward.
                    for (int i = 0; i < 14; i++)
                    {
                        float d = UnityEngine.Random.Range(0.8f, Mathf.Min(14f * mul, len * 0.7f));
                        float coneW = 0.5f * maxW * WidthAt(d, taperLen);
                        Vector3 rad = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), dir) * p;
                        var m = FxMaterials.New();
                        var g = MakeMeshObject(_shardMeshes[i % _shardMeshes.Length], m);
                        g.transform.SetPositionAndRotation(origin + dir * d + rad * (coneW * UnityEngine.Random.Range(0.6f, 1.1f)),
                                                           UnityEngine.Random.rotation);
                        float sz = UnityEngine.Random.Range(1.2f, 3.4f) * mul;
                        g.transform.localScale = new Vector3(sz, sz, sz);
                        var fx = new Fx { Go = g, Mat = MatOf(g, m), BaseColor = BeamColor * 1.5f, Alpha = 0.45f,
                                          Start = Time.time, Dur = UnityEngine.Random.Range(0.5f, 0.9f),
                                          BaseScale = g.transform.localScale, Kind = 3,
                                          Vel = rad * UnityEngine.Random.Range(8f, 22f) * mul + dir * UnityEngine.Random.Range(-2f, 8f)
                                                + Vector3.up * UnityEngine.Random.Range(0f, 4f),
                                          Spin = UnityEngine.Random.insideUnitSphere * 360f };
                        FxMaterials.SetColor(fx.Mat, fx.BaseColor, fx.Alpha);
                        _fx.Add(fx);
                    }
                }
                catch (Exception e) { MelonLoader.Melon<DalvanixMod>.Logger.Error("railgun explode fx: " + e); }
            }

            /// <summary>
            /// Positions a primitive cylinder, which is 2 units tall, centred at mid with half the
            /// length as its y scale.
            /// </summary>
            static void Place(GameObject g, Vector3 mid, Quaternion rot, float width, float len)
            {
                g.transform.SetPositionAndRotation(mid, rot);
                g.transform.localScale = new Vector3(width, len * 0.5f, width);
            }

            /// <summary>
            /// Destroys Root with all its children, then each layer material and the three glow
            /// materials, which destroying the objects leaves behind. Root is set to null so that
            /// later Set calls return early.
            /// </summary>
            public void Destroy()
            {
                try { if (Root != null) UnityEngine.Object.Destroy(Root); } catch { }
                foreach (var l in _layers) { try { if (l.Mat != null) UnityEngine.Object.Destroy(l.Mat); } catch { } }
                foreach (var m in new[] { _aimMat, _muzzleMat, _tipMat })
                    try { if (m != null) UnityEngine.Object.Destroy(m); } catch { }
                Root = null;
            }

            // --- bolt meshes: one jagged crystal per layer plus the ring and shard meshes;
            // cached and shared by every bolt ---

            static void EnsureMeshes()
            {
                // Builds each mesh once, and the fixed seeds give the same shapes every game. The
                // shard array is rebuilt when it is empty or its first mesh has been destroyed.
                if (_shellMesh == null) _shellMesh = CrystalMesh(11, 0.50f, 12);
                if (_bodyMesh == null) _bodyMesh = CrystalMesh(23, 0.22f, 14);
                if (_coreMesh == null) _coreMesh = CrystalMesh(37, 0.08f, 12);
                if (_ringMesh == null) _ringMesh = RingMesh(5);
                if (_shardMeshes == null || _shardMeshes.Length == 0 || _shardMeshes[0] == null)
                    _shardMeshes = new[] { ShardMesh(1), ShardMesh(2), ShardMesh(3) };
            }

            // One crystal mesh: circular cross-section, tapered at the muzzle end, jittered
            // radius per slice + per-slice phase smear = the jagged lightning look. Unit length,
            // scaled per frame by Set().
            static Mesh CrystalMesh(int seed, float jag, int radial)
            {
                // Slices: 23 over the first half, spaced by u^1.4 so they are densest near the
                // muzzle where the taper bends, then 10 evenly spaced to the tip, 33 in all. Each
                // slice radius is half the taper ratio, so full width is one unit across.
                var rnd = new System.Random(seed);
                var slices = new List<float>();
                for (int i = 0; i <= 22; i++) { float u = i / 22f; slices.Add(0.5f * Mathf.Pow(u, 1.4f)); }   // dense slices over the taper
                for (int i = 1; i <= 10; i++) { slices.Add(0.5f + 0.5f * i / 10f); }   // full-width beam

                int cols = radial + 1;   // duplicate seam vertex closes the ring
                var verts = new Vector3[slices.Count * cols];
                for (int i = 0; i < slices.Count; i++)
                {
                    float f = slices[i];
                    float baseR = 0.5f * WidthAt(f, 0.5f);   // body taper, 50% length
                    float rot = (float)rnd.NextDouble();   // seam sits in a different place each slice
                    for (int k = 0; k <= radial; k++)
                    {
                        int mod = k % radial;
                        if (k == radial) { verts[i * cols + k] = verts[i * cols]; continue; }
                        float ang = ((mod + (float)(rnd.NextDouble() - 0.5) * 0.6f + rot) / radial) * Mathf.PI * 2f;
                        // Even vertices push out by up to jag, and odd ones pull in by up to 35%
                        // of jag, which makes the jagged outline.
                        float j = (mod % 2 == 0)
                            ? (float)rnd.NextDouble()
                            : -(float)rnd.NextDouble() * 0.35f;
                        float r = baseR * (1f + jag * j);
                        verts[i * cols + k] = new Vector3(Mathf.Cos(ang) * r, f, Mathf.Sin(ang) * r);
                    }
                }

                var tris = new List<int>();
                // Two triangles join each pair of neighbouring vertices on adjacent slices; the
                // seam vertex lets the last column use k+1 without wrapping.
                for (int i = 0; i < slices.Count - 1; i++)
                {
                    for (int k = 0; k < radial; k++)
                    {
                        int a0 = i * cols + k, a1 = a0 + 1;
                        int b0 = a0 + cols, b1 = b0 + 1;
                        tris.Add(a0); tris.Add(b0); tris.Add(a1);
                        tris.Add(a1); tris.Add(b0); tris.Add(b1);
                    }
                }
                return BuildMesh("dalvanix_RailCrystal" + seed, verts, tris.ToArray());
            }

            // Thin flat ring in the XZ plane: inner circle to an outer rim with a slightly
            // jittered radius.
            static Mesh RingMesh(int seed)
            {
                // 36 segments, with an inner radius of 0.4 and an outer radius of 0.5 jittered by
                // up to ±3%, so a scale of r gives an outer diameter of about r. The last pair
                // reuses the first outer radius, so the loop closes without a step.
                var rnd = new System.Random(seed);
                const int segs = 36;
                var v = new Vector3[(segs + 1) * 2];
                for (int i = 0; i <= segs; i++)
                {
                    float ang = (i / (float)segs) * Mathf.PI * 2f;
                    float jitter = (i == segs ? 1f : 1f + 0.06f * (float)(rnd.NextDouble() - 0.5));
                    float outer = 0.5f * jitter;
                    if (i == segs) outer = v[1].magnitude;   // close the loop
                    v[i * 2] = new Vector3(Mathf.Cos(ang) * 0.4f, 0f, Mathf.Sin(ang) * 0.4f);
                    v[i * 2 + 1] = new Vector3(Mathf.Cos(ang) * outer, 0f, Mathf.Sin(ang) * outer);
                }
                var tris = new List<int>();
                for (int i = 0; i < segs; i++)
                {
                    int a = i * 2, b = a + 1, c = a + 2, d = a + 3;
                    tris.Add(a); tris.Add(c); tris.Add(b);     // upward
                    tris.Add(b); tris.Add(c); tris.Add(d);
                    tris.Add(a); tris.Add(b); tris.Add(c);     // downward (backfaces show)
                    tris.Add(b); tris.Add(d); tris.Add(c);
                }
                return BuildMesh("dalvanix_RailRing", v, tris.ToArray());
            }

            // Small flat star of triangles in the XZ plane, double-sided.
            static Mesh ShardMesh(int seed)
            {
                // The seed picks 3 or 4 spokes (odd seeds get 4), with lengths of 0.35–0.65 and
                // slightly shifted angles. Each triangle is added in both windings, so the star
                // shows from both sides.
                var rnd = new System.Random(seed * 97);
                int spokes = 3 + (seed % 2);
                var v = new Vector3[spokes + 1];
                v[0] = Vector3.zero;
                for (int i = 0; i < spokes; i++)
                {
                    float ang = ((i + (float)(rnd.NextDouble() - 0.5) * 0.5f) / spokes) * Mathf.PI * 2f;
                    float len = 0.35f + 0.3f * (float)rnd.NextDouble();
                    v[i + 1] = new Vector3(Mathf.Cos(ang) * len, 0f, Mathf.Sin(ang) * len);
                }
                var tris = new List<int>();
                for (int i = 0; i < spokes; i++)
                {
                    int a = i + 1, b = ((i + 1) % spokes) + 1;
                    tris.Add(0); tris.Add(a); tris.Add(b);
                    tris.Add(0); tris.Add(b); tris.Add(a);
                }
                return BuildMesh("dalvanix_RailShard" + seed, v, tris.ToArray());
            }

            /// <summary>
            /// Builds a mesh with white vertex colours and computed normals and bounds.
            /// DontUnloadUnusedAsset keeps Unity's unused-asset cleanup from freeing these cached
            /// meshes.
            /// </summary>
            static Mesh BuildMesh(string name, Vector3[] v, int[] tris)
            {
                var m = new Mesh();
                m.name = name;
                m.vertices = v;
                var col = new Color[v.Length];
                for (int i = 0; i < col.Length; i++) col[i] = Color.white;
                m.colors = col;   // plain white vertex colours
                m.triangles = tris;
                m.RecalculateNormals();
                m.RecalculateBounds();
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return m;
            }
        }

        // ====================================================================
        // Self-owned one-shot effects (flash / spike / ring / shard / star ray)
        // ====================================================================
        class Fx
        {
            /// <summary>
            /// One self-timed effect. Start and Dur give its 0..1 progress in UpdateFx, Kind picks
            /// the animation, and BaseColor and BaseScale are the values it scales from. Light
            /// fades from LightBase, Vel and Spin move shards, and Grow sets how far blooms and
            /// rings expand.
            /// </summary>
            public GameObject Go;
            public Material Mat;
            public Color BaseColor;
            public Light Light;
            public float LightBase;
            public float Start;
            public float Dur;
            public Vector3 BaseScale;
            public bool Spike;
            public int Kind;
            public Vector3 Vel;
            public Vector3 Spin;
            public float Alpha = 1f;
            public float Grow = 2f;
        }
        /// <summary>
        /// All live one-shot effects. UpdateFx removes finished ones, and OnLevelUnloaded clears
        /// the rest.
        /// </summary>
        static readonly List<Fx> _fx = new List<Fx>();

        // --- muzzle burst: two flashes plus a spray of thin spikes thrown mostly forward ---
        static void MuzzleBurst(Vector3 at, Vector3 dir)
        {
            // Two overlapping flashes, the white-hot one with a light, followed by twelve spikes.
            // Adding 0.6 × dir to a random unit vector tilts each spike forward, and each cylinder
            // runs from the muzzle outward, 0.6–1.8 m long and ThinRatio wide.
            Flash(at, Core * 2.2f, 0.9f, 0.35f, 12f, 10f, 1f);
            Flash(at, BeamColor * 1.6f, 1.4f, 0.45f, 0f, 0f, 0.6f);
            try
            {
                for (int i = 0; i < 12; i++)
                {
                    // biased forward so the spikes spray from the muzzle instead of forming a ball
                    Vector3 d = (UnityEngine.Random.onUnitSphere + dir * 0.6f).normalized;
                    float len = UnityEngine.Random.Range(0.6f, 1.8f);
                    var m = FxMaterials.New();
                    var g = MakeCylinder(m);
                    g.transform.SetPositionAndRotation(at + d * (len * 0.5f), Quaternion.FromToRotation(Vector3.up, d));
                    g.transform.localScale = new Vector3(ThinRatio, len * 0.5f, ThinRatio);
                    var fx = new Fx { Go = g, Mat = m, BaseColor = BeamColor * 1.8f,
                                      Start = Time.time, Dur = UnityEngine.Random.Range(0.25f, 0.45f),
                                      BaseScale = g.transform.localScale, Spike = true, Kind = 1 };
                    if (fx.Mat == null) try { fx.Mat = g.GetComponent<Renderer>().material; } catch { }
                    FxMaterials.SetColor(fx.Mat, fx.BaseColor, 1f);
                    _fx.Add(fx);
                }
            }
            catch { }
        }
        // --- simple expanding sphere flash (muzzle bloom, impact pop) ---
        static void Flash(Vector3 at, Color c, float size, float dur, float lightIntensity, float lightRange, float alpha = 1f)
        {
            // Adds a sphere of the given size and colour that grows and fades over dur (Kind 0),
            // with an optional point light that dims along with it. Failures are swallowed, so an
            // effect cannot interrupt a shot.
            try
            {
                var m = FxMaterials.New();
                var g = MakeSphere(m);
                g.transform.position = at;
                g.transform.localScale = Vector3.one * size;
                var fx = new Fx { Go = g, Mat = m, BaseColor = c, Alpha = alpha, Start = Time.time, Dur = dur,
                                  BaseScale = g.transform.localScale };
                if (fx.Mat == null) try { fx.Mat = g.GetComponent<Renderer>().material; } catch { }
                FxMaterials.SetColor(fx.Mat, c, alpha);
                if (lightIntensity > 0f)
                {
                    var lt = g.AddComponent<Light>();
                    lt.type = LightType.Point;
                    lt.color = c;
                    lt.range = lightRange;
                    lt.intensity = lightIntensity;
                    fx.Light = lt;
                    fx.LightBase = lightIntensity;
                }
                _fx.Add(fx);
            }
            catch { }
        }

        // ====================================================================
        // Sounds: procedural clips and spatial sources
        // ====================================================================
        const int Rate = 44100;
        /// <summary>
        /// Procedural clips are built on first use and kept for the session.
        /// </summary>
        static AudioClip _chargeClip, _fireClip, _loopClip;

        // --- per-frame update of the one-shot effects: Kind 0 bloom, 1 spike, 2 ring,
        // 3 shard, 4 star ray; finished ones are destroyed with their material ---
        static void UpdateFx()
        {
            // Advances each effect by u = elapsed / Dur. It iterates backwards so RemoveAt does
            // not skip the next entry. Finished or externally destroyed effects are removed
            // together with their materials, and a u below 0 means a delayed start, so the object
            // stays hidden.
            float dt = Time.deltaTime;
            for (int i = _fx.Count - 1; i >= 0; i--)
            {
                Fx f = _fx[i];
                float u = (Time.time - f.Start) / Mathf.Max(0.01f, f.Dur);
                if (f.Go == null || u >= 1f)
                {
                    try { if (f.Go != null) UnityEngine.Object.Destroy(f.Go); } catch { }
                    try { if (f.Mat != null) UnityEngine.Object.Destroy(f.Mat); } catch { }
                    _fx.RemoveAt(i);
                    continue;
                }
                if (u < 0f) { try { f.Go.SetActive(false); } catch { } continue; }
                try
                {
                    if (!f.Go.activeSelf) f.Go.SetActive(true);
                    float fade = 1f - u;
                    switch (f.Kind)
                    {
                        case 1:   // spike: thins and stretches while fading
                            FxMaterials.SetColor(f.Mat, f.BaseColor * (fade * fade), f.Alpha);
                            f.Go.transform.localScale = new Vector3(f.BaseScale.x * fade,
                                                                    f.BaseScale.y * (1f + 0.6f * u), f.BaseScale.z * fade);
                            break;
                        case 2:   // impact ring: expands and fades
                            FxMaterials.SetColor(f.Mat, f.BaseColor * fade, f.Alpha * fade);
                            f.Go.transform.localScale = new Vector3(f.BaseScale.x * (1f + f.Grow * u), 1f,
                                                                    f.BaseScale.z * (1f + f.Grow * u));
                            break;
                        case 3:   // shard: drifts with its velocity (slowed by drag), spins, grows and fades
                            f.Go.transform.position += f.Vel * dt;
                            // Drag shrinks the speed by 1.5 × dt each frame, clamped so that a
                            // long frame stops the shard instead of reversing it.
                            f.Vel *= Mathf.Clamp01(1f - 1.5f * dt);
                            f.Go.transform.rotation = Quaternion.Euler(f.Spin * dt) * f.Go.transform.rotation;
                            f.Go.transform.localScale = f.BaseScale * (1f + 0.3f * u);
                            FxMaterials.SetColor(f.Mat, f.BaseColor * fade, f.Alpha * fade);
                            break;
                        case 4:   // star ray: thins and lengthens while fading
                            FxMaterials.SetColor(f.Mat, f.BaseColor * Mathf.Pow(fade, 1.5f), f.Alpha);
                            f.Go.transform.localScale = new Vector3(f.BaseScale.x * fade,
                                                                    f.BaseScale.y * (1f + 0.3f * u), f.BaseScale.z * fade);
                            break;
                        default:  // bloom: snap in, gentle grow, fade
                            FxMaterials.SetColor(f.Mat, f.BaseColor * (fade * fade), f.Alpha);
                            f.Go.transform.localScale = f.BaseScale * (1f + f.Grow * u);
                            break;
                    }
                    if (f.Light != null) f.Light.intensity = f.LightBase * fade;
                }
                catch { }
            }
        }

        // The given material, else the renderer's copy.
        static Material MatOf(GameObject go, Material m)
        {
            // renderer.material returns the renderer's own instance, which the caller then owns
            // and must destroy.
            if (m != null) return m;
            try { var r = go.GetComponent<Renderer>(); return r != null ? r.material : null; }
            catch { return null; }
        }

        /// <summary>
        /// A primitive sphere with its collider removed, so effects never block the casts or get
        /// pushed.
        /// </summary>
        static GameObject MakeSphere(Material m)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "dalvanix_RailgunFx";
            StripCollider(go);   // damage is the beam's own sweep, never this mesh
            ApplyMat(go, m);
            return go;
        }

        static GameObject MakeCylinder(Material m)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.name = "dalvanix_RailgunBeamPart";
            StripCollider(go);
            ApplyMat(go, m);
            return go;
        }

        /// <summary>
        /// The collider is disabled first because Destroy only takes effect at the end of the
        /// frame; otherwise FindEnd and Tick casts in the same frame would still see it.
        /// </summary>
        static void StripCollider(GameObject go)
        {
            try { var c = go.GetComponent<Collider>(); if (c != null) { c.enabled = false; UnityEngine.Object.Destroy(c); } } catch { }
        }

        /// <summary>
        /// Shadows are off for every effect renderer.
        /// </summary>
        static void ApplyMat(GameObject go, Material m)
        {
            try
            {
                var r = go.GetComponent<Renderer>();
                if (r == null) return;
                if (m != null) r.material = m;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            catch { }
        }

        // An object drawing a shared mesh with the given material, without shadows.
        static GameObject MakeMeshObject(Mesh mesh, Material m)
        {
            // sharedMaterial assigns the given material without copying it, so that same material
            // is the one the caller later destroys.
            var go = new GameObject("dalvanix_RailgunMeshFx");
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            if (m != null) mr.sharedMaterial = m;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }

        // Spatial source on a game object so its sounds move with the thing that makes them
        // (charging orb, beam).
        static AudioSource MakeSource(GameObject host, AudioClip clip, float vol, float maxDist, bool loop)
        {
            // A fully 3D source with linear rolloff from 2 m to maxDist and no doppler, so the
            // moving beam does not shift in pitch. Its volume is the global Volume (0–2) times
            // vol. Returns null when there is no host or clip.
            if (host == null || clip == null) return null;
            try
            {
                var s = host.AddComponent<AudioSource>();
                s.clip = clip;
                s.spatialBlend = 1f;
                s.minDistance = 2f;
                s.maxDistance = maxDist;
                s.rolloffMode = AudioRolloffMode.Linear;
                s.dopplerLevel = 0f;
                s.volume = Mathf.Clamp(Volume.Value, 0f, 2f) * vol;
                s.loop = loop;
                return s;
            }
            catch (Exception e) { MelonLoader.Melon<DalvanixMod>.Logger.Error("railgun audio source: " + e); return null; }
        }

        // One-shot sound at a world position (scene object that destroys itself after).
        static void PlayOneShot(AudioClip clip, Vector3 at, float vol, float maxDist)
        {
            // The host object is destroyed 0.2 s after the clip ends.
            if (clip == null) return;
            try
            {
                var host = new GameObject("dalvanix_RailgunSound"); host.transform.position = at;
                var s = MakeSource(host, clip, vol, maxDist, false);
                if (s != null) s.Play();
                UnityEngine.Object.Destroy(host, clip.length + 0.2f);
            }
            catch (Exception e) { MelonLoader.Melon<DalvanixMod>.Logger.Error("railgun sound: " + e); }
        }

        // Rising energy charge (2.5 s, the climb tops out at 1.2 s, the default charge time):
        // a climbing tone with vibrato and a little noise, building volume.
        static AudioClip GetChargeClip()
        {
            // Pitch rises with the square of the ramp, from 180 Hz to 1480 Hz by 1.2 s, then
            // holds; at 0.6 s the ramp is 0.5, giving 505 Hz. The second voice runs at 1.5 times
            // the pitch with a ±6 Hz wobble, and the last 0.2 s fade to silence. Phase is
            // accumulated per sample, so the rising pitch stays continuous.
            if (_chargeClip != null) return _chargeClip;
            float dur = 2.5f;
            int n = (int)(Rate * dur);
            float[] d = new float[n];
            double ph = 0, ph2 = 0;
            var rnd = new System.Random(7);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float ramp = Mathf.Clamp01(t / 1.2f);
                // climbing tone + a second voice with vibrato
                double f = 180.0 + 1300.0 * ramp * ramp;
                ph += 2 * Math.PI * f / Rate;
                ph2 += 2 * Math.PI * (f * 1.5 + 6.0 * Math.Sin(t * 50.0)) / Rate;
                // envelope: fade in, louder as it charges
                float env = Mathf.Clamp01(t / 0.15f) * (0.35f + 0.25f * ramp);
                float v = (float)(Math.Sin(ph) * 0.6 + Math.Sin(ph2) * 0.25) + (float)(rnd.NextDouble() * 2 - 1) * 0.08f * ramp;
                if (t > dur - 0.2f) env *= (dur - t) / 0.2f;
                d[i] = v * env;
            }
            _chargeClip = MakeClip("dalvanix_railgun_charge", d);
            return _chargeClip;
        }

        // Fire burst: noise crack + falling kick + a deep whoosh + a rumble tail.
        static AudioClip GetFireClip()
        {
            // Four parts are summed, scaled by 0.8 and clipped to ±1: a noise crack that decays
            // within tens of milliseconds, a kick falling from 2540 Hz toward 140 Hz, a bass tone
            // falling from 110 Hz toward 35 Hz, and low-passed noise fading over about a second.
            // The fixed seed makes the clip identical every time.
            if (_fireClip != null) return _fireClip;
            float dur = 1.8f;
            int n = (int)(Rate * dur);
            float[] d = new float[n];
            var rnd = new System.Random(11);
            double ph1 = 0, ph2 = 0; float lp = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // crack: short noise burst, quick decay
                float noise = (float)(rnd.NextDouble() * 2 - 1);
                float crack = noise * Mathf.Exp(-t * 60f);
                // kick: sine falling fast from ~2540 Hz down to 140 Hz
                double f1 = 2400.0 * Math.Exp(-t * 9.0) + 140.0;
                ph1 += 2 * Math.PI * f1 / Rate;
                float kick = (float)Math.Sin(ph1) * Mathf.Exp(-t * 5f) * 0.55f;
                // whoosh: very deep descending tone (the big low rumble - this is the bass)
                double f2 = 75.0 * Math.Exp(-t * 2.5) + 35.0;
                ph2 += 2 * Math.PI * f2 / Rate;
                float whoosh = (float)Math.Sin(ph2) * Mathf.Exp(-t * 2.2f) * 0.9f;
                // rumble tail: low-passed noise that lingers
                lp += (noise - lp) * 0.04f;                  // one-pole low-pass
                float tail = lp * Mathf.Exp(-t * 1.6f) * 2.2f;
                float v = crack * 0.9f + kick + whoosh + tail;
                d[i] = Mathf.Clamp(v * 0.8f, -1f, 1f);
            }
            _fireClip = MakeClip("dalvanix_railgun_fire", d);
            return _fireClip;
        }

        // Beam hum: a buzzy tone with a filtered-noise crackle under it, one second looped.
        static AudioClip GetLoopClip()
        {
            // Exactly one second of samples, and the 90 Hz saw, 720 Hz hum and 12 Hz shimmer each
            // complete whole cycles within it, so the tonal parts repeat without a click at the
            // loop seam.
            if (_loopClip != null) return _loopClip;
            int n = Rate;
            var d = new float[n];
            var rnd = new System.Random(5);
            float noise = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                // saw buzz + a hum tone, with a slow shimmer and some crackle
                double buzz = (((t * 90.0) % 1.0) * 2 - 1) * 0.45;
                double hum = Math.Sin(2 * Math.PI * 720.0 * t) * 0.25;
                double shimmer = 0.8 + 0.2 * Math.Sin(2 * Math.PI * 12.0 * t);
                float raw = (float)(rnd.NextDouble() * 2 - 1);
                // A one-pole low-pass with 0.15 smoothing turns the white noise into a softer
                // crackle.
                noise += (raw - noise) * 0.15f;
                d[i] = (float)((buzz + hum + noise * 0.5) * shimmer * 0.7);
            }
            _loopClip = MakeClip("dalvanix_railgun_loop", d);
            return _loopClip;
        }

        /// <summary>
        /// Creates a mono 44.1 kHz clip filled from the sample array rather than streamed.
        /// DontUnloadUnusedAsset keeps the cached clip from being freed. Returns null on failure,
        /// which MakeSource and PlayOneShot treat as no sound.
        /// </summary>
        static AudioClip MakeClip(string name, float[] data)
        {
            try
            {
                var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
                clip.SetData(data, 0);
                clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return clip;
            }
            catch (Exception e) { MelonLoader.Melon<DalvanixMod>.Logger.Error("railgun audio clip: " + e); return null; }
        }
    }
}
