/*
 * Implements a two-handed gesture beam weapon for the local player, plus the effects that show
 * other players' shots. Update runs every frame: it watches the aiming hand's reach and the other
 * hand's distance from that wrist, builds up charge while both stay in place, and on release
 * starts a beam if the charge time was reached. While firing, UpdateBeam re-aims from the hand
 * each frame and shapes the width with WidthProfile, and Tick re-casts every 0.1 s to find the
 * beam end and to hit enemies, other players and loose rigidbodies. Charge and beam state go out
 * either through RailNetFx or as FusionRailgun packets; OnRemoteCharge and OnRemoteBeam rebuild
 * what other players send as local orbs and beams. All state lives in static fields, and
 * OnLevelUnloaded resets it and destroys the scene objects.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using LabFusion.Network;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Combat;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime;
using Il2CppSLZ.VRMK;
using MelonLoader;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Dalvanix
{
    // ---------------------------------------------------------------------
    // Railgun
    //   - aim one arm straight out, hold the other hand on its wrist to charge
    //   - let go after the charge time to fire the beam
    //   - the beam starts as a thin aim line, bursts open into the crystal
    //     body, holds, then folds back into a point
    // ---------------------------------------------------------------------
    internal static class Railgun
    {
        // ====================================================================
        // Settings
        // ====================================================================
        internal static MelonPreferences_Category Cat;
        /// <summary>
        /// Every entry is created in Init and read through .Value at the moment of use, so a menu
        /// change applies on the next frame; the menu callbacks round the value and write the file
        /// at once.
        /// </summary>
        internal static MelonPreferences_Entry<bool> Enabled;
        /// <summary>
        /// Swaps which controller and hand aim and which one grips the wrist; GetRefs and the Arm
        /// aim mode's shoulder side both read it.
        /// </summary>
        internal static MelonPreferences_Entry<bool> LeftHanded;
        /// <summary>
        /// Stored as the enum name string. Init parses it into _aim, which is what the code
        /// actually reads; the menu writes the name back.
        /// </summary>
        internal static MelonPreferences_Entry<string> Aim;
        /// <summary>
        /// Compared with the accumulated _charge when the hands separate. OnRemoteCharge also uses
        /// the local value to seek into the charge sound.
        /// </summary>
        internal static MelonPreferences_Entry<float> ChargeTime;
        /// <summary>
        /// Added to the time at which StopBeam runs, so a shot's cooldown starts when its beam
        /// ends, not when it fires.
        /// </summary>
        internal static MelonPreferences_Entry<float> Cooldown;
        /// <summary>
        /// Length of the damaging phase only; the aim line (AimTime) comes before it and the fade
        /// (EndFade) after. It is floored at 0.2 s wherever it is used.
        /// </summary>
        internal static MelonPreferences_Entry<float> BeamTime;
        /// <summary>
        /// Full beam width in meters; the visual scales it by WidthProfile, and the end flash and
        /// muzzle size scale with it as well.
        /// </summary>
        internal static MelonPreferences_Entry<float> BeamSize;
        /// <summary>
        /// FindEnd uses at least 5 m, so a lower stored value still gives a 5 m beam.
        /// </summary>
        internal static MelonPreferences_Entry<float> Range;
        /// <summary>
        /// Tick scales it by the current width profile, clamped: radius = clamp(HitRadius ×
        /// max(0.15, min(1, ratio)), 0.1, 8). With 2.5 that is 2.5 m at full width and 0.375 m at
        /// the thinnest.
        /// </summary>
        internal static MelonPreferences_Entry<float> HitRadius;       // capsule radius; narrower near the hand

        // What the beam does (rigidbodies here can include NPC ragdoll muscles).
        internal static MelonPreferences_Entry<bool> KillEnemies;
        /// <summary>
        /// Used in full on an enemy's first hit and at 15% on later ticks, with an upward part of
        /// 15% of that speed.
        /// </summary>
        internal static MelonPreferences_Entry<float> EnemyKnockback;
        /// <summary>
        /// Multiplied by each body's mass, clamped to 0.5–40 kg, to get an impulse applied every
        /// damaging tick.
        /// </summary>
        internal static MelonPreferences_Entry<float> PropForce;
        /// <summary>
        /// Percent of the target's max health per hit; HitPlayer clamps it to 0–100.
        /// </summary>
        internal static MelonPreferences_Entry<float> PlayerDamage;
        /// <summary>
        /// Applied only on a player's first hit of the shot, with an extra upward part of 20% of
        /// the speed.
        /// </summary>
        internal static MelonPreferences_Entry<float> PlayerKnockback;
        /// <summary>
        /// Passed to FusionDropkick.HitPlayer only on the first hit; later hits pass 0.
        /// </summary>
        internal static MelonPreferences_Entry<float> PlayerRagdoll;
        /// <summary>
        /// Only used when KillEnemies is off. It is applied at most once per 0.19 s per enemy
        /// brain.
        /// </summary>
        internal static MelonPreferences_Entry<float> EnemyDamage;

        // Multiplayer onlookers.
        internal static MelonPreferences_Entry<bool> NetFx;
        /// <summary>
        /// This flag is only set when RailNetFx is active. StopBeam uses it to choose between
        /// RailNetFx.BeamEnd and a FusionRailgun end packet.
        /// </summary>
        private static bool _netBeamStarted;      // first beam packet of this shot was sent
        private const float DamageInterval = 0.2f;

        // Self-recoil: speed (m/s) the player is pushed back along the beam, split
        // over its whole duration. 0 disables it.
        internal static MelonPreferences_Entry<float> Recoil;

        /// <summary>
        /// Clamped to 0–2 wherever it is used; it multiplies each source's own base volume.
        /// </summary>
        internal static MelonPreferences_Entry<float> Volume;

        // Aiming geometry.
        internal static MelonPreferences_Entry<float> ArmReach;       // meters from head to hand
        /// <summary>
        /// Compared with WristDist, which measures to the nearer of the controller and a point 0.08
        /// m behind it.
        /// </summary>
        internal static MelonPreferences_Entry<float> WristDistance;  // grab radius for the other hand on the aiming wrist

        // ====================================================================
        // Behaviour constants
        // ====================================================================
        // Hysteresis so jitter around the threshold doesn't cancel the charge.
        private const float ReleaseFactor = 1.7f;
        /// <summary>
        /// The other hand must stay beyond WristDistance × ReleaseFactor for this long before a
        /// release counts. With defaults: start needs ≤ 0.16 m, release needs &gt; 0.272 m for 0.08
        /// s, and distances in between neither start nor release.
        /// </summary>
        private const float ReleaseHold = 0.08f;
        /// <summary>
        /// Ticks are timed against Time.time. At low frame rates they run at most once per frame,
        /// so they can be spaced more widely than this.
        /// </summary>
        private const float TickInterval = 0.1f;   // how often the beam hits things
        /// <summary>
        /// Width profile value for the current frame. UpdateBeam writes it and Tick reads it to
        /// size the hit radius and end flash; StartBeam resets it to 0.
        /// </summary>
        private static float _curRatio;

        // ====================================================================
        // Timing + width profile.
        // On fire the beam shows an aim line for AimTime seconds, then bursts
        // open, holds, narrows, and folds back into a point in EndFade seconds.
        // ====================================================================
        internal const float AimTime = 0.2f;          // aim line only
        /// <summary>
        /// Also the length of the end flash in Explode, so that flash matches the fold-back time.
        /// </summary>
        internal const float EndFade = 0.3f;          // fold back into a point
        /// <summary>
        /// WidthProfile eases to this value at the end of BeamTime, then scales it down to zero
        /// over EndFade.
        /// </summary>
        internal const float ThinRatio = 0.035f;      // width left at the end of the beam time

        // ====================================================================
        // Runtime state
        // ====================================================================
        private static bool _charging;
        /// <summary>
        /// Seconds held so far in this charge. It is not clamped, so holding longer leaves it above
        /// ChargeTime, and ratio is clamped instead.
        /// </summary>
        private static float _charge;
        /// <summary>
        /// Time.time before which no new charge may start. It is written only by StopBeam.
        /// </summary>
        private static float _cooldownEnd;
        /// <summary>
        /// Set when a charge is cancelled for a lowered arm or a grabbed object. While it is set,
        /// nothing starts until the other hand moves beyond the release distance, so resting it on
        /// the wrist cannot retrigger a charge at once.
        /// </summary>
        private static bool _needRelease;
        /// <summary>
        /// Limits the cooldown log line to once per second while the player keeps attempting to
        /// charge.
        /// </summary>
        private static float _nextCooldownLog;
        /// <summary>
        /// Next time a FusionRailgun charge update may be sent; updates go out at most every
        /// ChargeSendInterval.
        /// </summary>
        private static float _nextChargeSend;
        /// <summary>
        /// True once the start packet (flag 1) went out. Later packets use flag 0, and CancelCharge
        /// sends the end packet (flag 2) only when this is set.
        /// </summary>
        private static bool _chargeSentStart;
        private const float ChargeSendInterval = 0.1f;

        // Beam.
        private static bool _firing;
        /// <summary>
        /// Time.time when the beam started; every elapsed value in UpdateBeam is measured from it.
        /// </summary>
        private static float _fireStart;
        /// <summary>
        /// Zeroed at StartBeam so the first Tick runs in the same frame the beam starts.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// Origin and direction follow the hand every frame while refs are available; otherwise
        /// they keep their last values.
        /// </summary>
        private static Vector3 _beamOrigin;
        /// <summary>
        /// Always origin + direction × _endDist, recomputed each frame and each tick.
        /// </summary>
        private static Vector3 _beamEnd;
        private static Vector3 _beamDir;
        /// <summary>
        /// These counters are only used in the beam-end log line.
        /// </summary>
        private static int _statKilled;   // enemies killed this shot
        private static int _statPlayers;  // other players hurt this shot
        private static int _statTicks;
        private static float _maxDist;
        /// <summary>
        /// A pointer present here means the first-hit handling has already been done for that brain
        /// during this shot: impact attack, full push and ownership-based dispatch.
        /// </summary>
        private static HashSet<IntPtr> _killed = new HashSet<IntPtr>();      // enemies already hit first by this beam
        /// <summary>
        /// Compared against 0.19 s; with 0.1 s ticks, a player standing in the beam is damaged
        /// every second tick.
        /// </summary>
        private static Dictionary<IntPtr, float> _playersHit = new Dictionary<IntPtr, float>(); // other players: last damage time
        /// <summary>
        /// Shared by the non-kill damage path, which uses the same 0.19 s gate per brain.
        /// </summary>
        private static Dictionary<IntPtr, float> _enemyHitTime = new Dictionary<IntPtr, float>(); // enemies: last damage time (0.2 s interval)

        /// <summary>
        /// Distance to the first static surface from the most recent FindEnd; it starts at 80 and
        /// is overwritten at each shot start and each tick.
        /// </summary>
        private static float _endDist = 80f;

        // Aim mode + relax-wrist buffer.
        private static RailAim _aim = RailAim.EyeThroughHand;
        /// <summary>
        /// -1 while the other hand is within the release distance; otherwise the time it first went
        /// beyond it, used for the ReleaseHold timer.
        /// </summary>
        private static float _offWristSince = -1f;

        // ====================================================================
        // Effect objects (visuals only; casts handle the actual gameplay)
        // ====================================================================
        private static GameObject _orb;        // charging orb at your hand
        /// <summary>
        /// Point light on the charge orb; its intensity and range follow the charge ratio.
        /// </summary>
        private static Light _orbLight;
        /// <summary>
        /// Lives on the orb, so destroying the orb also stops this sound.
        /// </summary>
        private static AudioSource _chargeSrc; // charging sound at your hand
        private static Material _orbMat;       // the orb's own material, reused every shot
        /// <summary>
        /// Null whenever no local beam is showing; StopBeam and OnLevelUnloaded destroy it.
        /// </summary>
        private static BeamVisual _myBeam;     // the cutter
        /// <summary>
        /// Looping hum on the beam's root object. Its volume is 0 during the aim line and then
        /// follows the width.
        /// </summary>
        private static AudioSource _beamSrc;   // beam hum
        internal static readonly Color BeamColor = new Color(0.20f, 1f, 0.25f, 1f);   // vivid green
        /// <summary>
        /// Near-white tint used for the inner core, flashes and rays; callers multiply it to make
        /// those parts brighter than the green.
        /// </summary>
        internal static readonly Color Core = new Color(0.92f, 1f, 0.92f, 1f);

        // Generated sounds.
        private static AudioClip _chargeClip;
        /// <summary>
        /// Each clip is generated once on first use and kept for the rest of the session.
        /// </summary>
        private static AudioClip _fireClip;
        private static AudioClip _loopClip;
        /// <summary>
        /// Sample rate of every generated clip, so sample i sits at time i / 44100 s.
        /// </summary>
        private const int Rate = 44100;

        // FX timelines driven by game time.
        private class Fx
        {
            /// <summary>
            /// One short-lived effect. Its progress is pct = (now − Start) / Dur; UpdateFx destroys
            /// Go and Mat once pct reaches 1, and a Start in the future delays it.
            /// </summary>
            public GameObject Go;
            public Material Mat;
            /// <summary>
            /// Color at pct 0; each Kind scales it down as the effect ages.
            /// </summary>
            public Color BaseColor;
            public Light Light;
            /// <summary>
            /// Light intensity at pct 0, fading linearly to 0.
            /// </summary>
            public float LightBase;
            public float Start;
            public float Dur;
            public Vector3 BaseScale;
            public bool Spike;          // muzzle burst spike
            public int Kind;            // 0 growth/heavy ease-out, 1=burst spike, 2=ring, 3=shard (tumble), 4=ray (collapses in width)
            /// <summary>
            /// Only used by Kind 3. It is damped each frame and moves the shard.
            /// </summary>
            public Vector3 Vel;
            /// <summary>
            /// Euler degrees per second applied to the shard's rotation (Kind 3).
            /// </summary>
            public Vector3 Spin;
            /// <summary>
            /// Material alpha; Kinds 2 and 3 also fade it by the remaining fraction.
            /// </summary>
            public float Alpha = 1f;
            /// <summary>
            /// Scale growth for Kind 0 and Kind 2: size × (1 + Grow × pct). The default 2 ends at
            /// three times the base size.
            /// </summary>
            public float Grow = 2f;
        }
        /// <summary>
        /// UpdateFx walks this list backwards so it can remove entries in place.
        /// </summary>
        private static List<Fx> _fx = new List<Fx>();

        // --- remote (another player's railgun in my game) --------------------
        private class RemoteBeam
        {
            /// <summary>
            /// Its audio source sits on Vis.Root, so destroying the visual also removes the sound.
            /// </summary>
            public BeamVisual Vis;
            public AudioSource Src;
            /// <summary>
            /// Time of the last packet. UpdateRemote drops the beam when more than 0.35 s pass
            /// without one.
            /// </summary>
            public float LastMsg;
            /// <summary>
            /// Local arrival time of the first packet, so remote timing uses the local BeamTime,
            /// not the sender's.
            /// </summary>
            public float Start;
            /// <summary>
            /// Origin and End are the latest reported points; the visual is redrawn from them every
            /// frame.
            /// </summary>
            public Vector3 Origin;
            public Vector3 End;
        }

        /// <summary>
        /// One other player's charging orb, created on their first charge packet. Target and
        /// Progress hold the last reported values, and UpdateRemoteCharge eases the orb toward
        /// Target.
        /// </summary>
        private class RemoteCharge
        {
            public GameObject Orb;
            public Light Light;
            public AudioSource Src;
            public Material Mat;
            public Vector3 Target;
            /// <summary>
            /// Charge ratio from 0 to 1 as the sender reported it; it drives size, light and
            /// flicker the same way the local ratio does.
            /// </summary>
            public float Progress;
            /// <summary>
            /// Time of the last packet; the orb is dropped after 0.4 s without one.
            /// </summary>
            public float LastMsg;
        }

        /// <summary>
        /// Keyed by the sender byte from the network handlers, so each player has at most one beam
        /// and one orb.
        /// </summary>
        private static readonly Dictionary<byte, RemoteBeam> _remote = new Dictionary<byte, RemoteBeam>();
        private static readonly Dictionary<byte, RemoteCharge> _remoteCharge = new Dictionary<byte, RemoteCharge>();
        /// <summary>
        /// Time of each sender's last charge-end packet; update packets that arrive within 0.3 s
        /// after it are ignored.
        /// </summary>
        private static readonly Dictionary<byte, float> _remoteChargeEnded = new Dictionary<byte, float>();

        // ====================================================================
        // Width profile
        // ====================================================================
        internal static float HoldTime(float dur) { return Mathf.Min(0.4f, dur * 0.3f); }

        /// <summary>
        /// Full visual length of a shot. Example: BeamTime 1.6 gives 0.2 + 1.6 + 0.3 = 2.1 s, after
        /// which UpdateBeam stops the beam.
        /// </summary>
        internal static float TotalTime(float dur) { return AimTime + dur + EndFade; }

        // 0 during the aim line, a quick overshoot, hold at full, ease down to
        // ThinRatio by the end of the beam time, then fade to 0.
        internal static float WidthProfile(float el, float dur)
        {
            // No width during the aim line: the crystal layers are hidden and no damage is dealt.
            if (el < AimTime) return 0f;
            // t counts from the end of the aim line.
            float t = el - AimTime;
            // The opening burst grows from 0.3 to 1.15 in 0.06 s; for example t = 0.03 gives
            // lerp(0.3, 1.15, 0.5) = 0.725.
            if (t < 0.06f) return Mathf.Lerp(0.3f, 1.15f, t / 0.06f);
            // It then settles from the overshoot back to 1 over 0.08 s; t = 0.10 gives 1.075.
            if (t < 0.14f) return Mathf.Lerp(1.15f, 1f, (t - 0.06f) / 0.08f);
            // HoldTime is min(0.4, 0.3 × dur), so dur 1.6 holds until t = 0.4. Below about 0.47 s
            // of beam time the hold ends before 0.14 and the flat stage is skipped.
            float hold = HoldTime(dur);
            if (t < hold) return 1f;
            // From the end of the hold to dur, the width eases down toward ThinRatio.
            if (t < dur)
            {
                // The divisor is floored at 0.05 so a hold equal to dur cannot divide by zero.
                // Example with dur 1.6 and t = 1.0: p = 0.6 / 1.2 = 0.5.
                float p = Mathf.Clamp01((t - hold) / Mathf.Max(0.05f, dur - hold));
                // Ease-out curve: drops fast at first, then flattens. p = 0.5 becomes 1 − 0.5^2.2
                // ≈ 0.78, so the width is lerp(1, 0.035, 0.78) ≈ 0.25.
                p = 1f - Mathf.Pow(1f - p, 2.2f);
                return Mathf.Lerp(1f, ThinRatio, p);
            }
            // After dur the thin width falls linearly to 0 over EndFade; for example t = dur +
            // 0.15 gives 0.035 × 0.5 = 0.0175.
            return ThinRatio * Mathf.Clamp01(1f - (t - dur) / EndFade);
        }

        // ====================================================================
        // Preferences + menu
        // ====================================================================
        internal static void Init()
        {
            // CreateEntry returns the value already stored in the preferences file when there is
            // one, else the given default; this must run before Update or BuildMenu read any
            // entry.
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
            ArmReach = Cat.CreateEntry("ArmReach", 0.5f, "Arm reach", "How far (m) from your head the aiming hand must be (arm straight out)");
            WristDistance = Cat.CreateEntry("WristDistance", 0.16f, "Wrist distance", "How close (m) the other hand must be to the aiming wrist to start charging");
            // An aim mode name that doesn't parse falls back to EyeThroughHand; the stored string
            // itself is left unchanged.
            if (!Enum.TryParse(Aim.Value, out _aim)) _aim = RailAim.EyeThroughHand;
            // Writes the file once, so entries that did not exist yet appear with their defaults.
            Cat.SaveToFile(false);
        }

        /// <summary>
        /// Each float control is given a start value, step, minimum and maximum. Its callback
        /// rounds to the step's precision, which removes float drift from repeated steps, and saves
        /// right away.
        /// </summary>
        internal static void BuildMenu(Page root)
        {
            // All railgun controls go on their own sub-page of the given root.
            Page page = root.CreatePage("Railgun", new Color(0.7f, 0.3f, 1f), 0, true);
            page.CreateBool("Railgun enabled", Color.white, Enabled.Value, v =>
            {
                Enabled.Value = v;
                Save();
                // Turning the railgun off mid-shot ends both charge and beam, and StopBeam starts
                // the cooldown as usual.
                if (!v)
                {
                    CancelCharge();
                    StopBeam();
                }
            });
            page.CreateBool("Aim with left arm", Color.white, LeftHanded.Value, v =>
            {
                LeftHanded.Value = v;
                Save();
                // Switching hands swaps which controller aims and which grips, so a charge in
                // progress is dropped.
                CancelCharge();
            });
            page.CreateEnum("Aim mode", Color.yellow, _aim, v =>
            {
                // _aim is updated directly, and AimDirection uses it on the very next frame.
                _aim = (RailAim)v;
                Aim.Value = _aim.ToString();
                Save();
            });
            // Example: stepping 0.1 from 1.2 gives 1.3 after rounding to two decimals, within the
            // 0.2–5 s range.
            page.CreateFloat("Charge time (sec)", Color.white, ChargeTime.Value, 0.1f, 0.2f, 5f, v => { ChargeTime.Value = (float)Math.Round(v, 2); Save(); });
            page.CreateFloat("Cooldown (sec)", Color.white, Cooldown.Value, 1f, 0f, 60f, v => { Cooldown.Value = (float)Math.Round(v, 1); Save(); });
            page.CreateFloat("Beam time (sec)", Color.white, BeamTime.Value, 0.2f, 0.2f, 6f, v => { BeamTime.Value = (float)Math.Round(v, 1); Save(); });
            page.CreateFloat("Beam width (m)", Color.white, BeamSize.Value, 0.5f, 0.5f, 15f, v => { BeamSize.Value = (float)Math.Round(v, 1); Save(); });
            page.CreateFloat("Range (m)", Color.white, Range.Value, 10f, 10f, 300f, v => { Range.Value = (float)Math.Round(v, 0); Save(); });
            page.CreateFloat("Hit radius (m)", Color.white, HitRadius.Value, 0.25f, 0.1f, 8f, v => { HitRadius.Value = (float)Math.Round(v, 2); Save(); });
            page.CreateBool("Kill enemies", Color.white, KillEnemies.Value, v => { KillEnemies.Value = v; Save(); });
            page.CreateFloat("Enemy push", Color.white, EnemyKnockback.Value, 1f, 0f, 100f, v => { EnemyKnockback.Value = (float)Math.Round(v, 1); Save(); });
            page.CreateFloat("Enemy damage (kill off)", Color.white, EnemyDamage.Value, 0.25f, 0f, 20f, v => { EnemyDamage.Value = (float)Math.Round(v, 2); Save(); });
            page.CreateFloat("Prop force", Color.white, PropForce.Value, 1f, 0f, 100f, v => { PropForce.Value = (float)Math.Round(v, 1); Save(); });
            page.CreateFloat("Player dmg per hit (%)", Color.yellow, PlayerDamage.Value, 5f, 0f, 100f, v => { PlayerDamage.Value = (float)Math.Round(v, 0); Save(); });
            page.CreateFloat("Player push", Color.yellow, PlayerKnockback.Value, 2f, 0f, 60f, v => { PlayerKnockback.Value = (float)Math.Round(v, 1); Save(); });
            page.CreateFloat("Player knockout (sec)", Color.yellow, PlayerRagdoll.Value, 0.5f, 0f, 6f, v => { PlayerRagdoll.Value = (float)Math.Round(v, 1); Save(); });
            page.CreateBool("Show to players w/o mod", Color.yellow, NetFx.Value, v => { NetFx.Value = v; Save(); });
            page.CreateFloat("Recoil", Color.white, Recoil.Value, 1f, 0f, 20f, v => { Recoil.Value = (float)Math.Round(v, 1); Save(); });
            page.CreateFloat("Volume", Color.white, Volume.Value, 0.1f, 0f, 2f, v => { Volume.Value = (float)Math.Round(v, 2); Save(); });
            page.CreateFloat("Arm reach (m)", Color.gray, ArmReach.Value, 0.05f, 0.2f, 1f, v => { ArmReach.Value = (float)Math.Round(v, 2); Save(); });
            page.CreateFloat("Wrist distance (m)", Color.gray, WristDistance.Value, 0.02f, 0.05f, 0.5f, v => { WristDistance.Value = (float)Math.Round(v, 2); Save(); });
        }

        private static void Save()
        {
            // false is passed straight to MelonPreferences' SaveToFile; every setting change goes
            // through this one write.
            Cat.SaveToFile(false);
        }

        /// <summary>
        /// Only writes when Dropkick.DebugLog exists and is on. Any exception is swallowed, so a
        /// logging failure never interrupts the frame.
        /// </summary>
        private static void Log(string s)
        {
            try
            {
                if (Dropkick.DebugLog != null && Dropkick.DebugLog.Value)
                    Melon<DalvanixMod>.Logger.Msg("[railgun] " + s);
            }
            catch { }
        }

        /// <summary>
        /// Resets local charge and beam flags and destroys every scene object this code created,
        /// without sending any network end message. Generated clips, meshes and the orb material
        /// stay cached in their static fields.
        /// </summary>
        internal static void OnLevelUnloaded()
        {
            _charging = false;
            _charge = 0f;
            _needRelease = false;
            _firing = false;
            // Each destroy has its own try, so one failure does not stop the rest of the cleanup.
            try { if (_orb != null) Object.Destroy(_orb); } catch { }
            _orb = null;
            _orbLight = null;
            _chargeSrc = null;
            try { if (_myBeam != null) _myBeam.Destroy(); } catch { }
            _myBeam = null;
            _beamSrc = null;
            // Each Fx owns its own material instance, so it is destroyed together with the object.
            foreach (Fx fx in _fx)
            {
                try { if (fx.Go != null) Object.Destroy(fx.Go); } catch { }
                try { if (fx.Mat != null) Object.Destroy(fx.Mat); } catch { }
            }
            _fx.Clear();
            // Destroying a remote beam's visual also removes its hum, which lives on the visual's
            // root.
            foreach (KeyValuePair<byte, RemoteBeam> kv in _remote)
                try { if (kv.Value.Vis != null) kv.Value.Vis.Destroy(); } catch { }
            _remote.Clear();
            foreach (KeyValuePair<byte, RemoteCharge> kv in _remoteCharge)
            {
                try { if (kv.Value.Orb != null) Object.Destroy(kv.Value.Orb); } catch { }
                try { if (kv.Value.Mat != null) Object.Destroy(kv.Value.Mat); } catch { }
            }
            _remoteCharge.Clear();
            // Clearing this means the next charge starts with a start packet again.
            _chargeSentStart = false;
        }

        // ====================================================================
        // Per-frame
        // ====================================================================
        internal static void Update()
        {
            // Effects and remote players' visuals advance every frame, even while the local
            // railgun is disabled, not the target avatar, or firing.
            UpdateFx();
            UpdateRemote();
            UpdateRemoteCharge();
            // While a beam is active nothing else runs; the beam always plays out until TotalTime
            // or until the railgun is disabled.
            if (_firing)
            {
                UpdateBeam();
                return;
            }
            // Each early exit below cancels an active charge, so the orb and the network charge
            // state don't linger while charging is impossible.
            if (!Enabled.Value)
            {
                if (_charging) CancelCharge();
                return;
            }
            Il2CppSLZ.VRMK.Avatar avatar = null;
            try { avatar = Player.Avatar; } catch { }
            if (!DalvanixMod.IsTarget(avatar))
            {
                if (_charging) CancelCharge();
                return;
            }
            // No charge runs while Dropkick.IsKicking is true.
            if (Dropkick.IsKicking)
            {
                if (_charging) CancelCharge();
                return;
            }
            // If the rig can't be read this frame, return without cancelling; an active charge
            // neither grows nor ends until the references come back.
            if (!GetRefs(out Transform aimCtrl, out Transform otherCtrl, out Transform head, out Hand aimHand, out Hand otherHand))
                return;

            Vector3 headPos = head.position;
            Vector3 handPos = aimCtrl.position;
            Vector3 reach = handPos - headPos;
            // The arm counts as out when the hand is at least ArmReach from the head and the
            // head-to-hand direction is within about 72.5° (dot > 0.3) of the flattened view
            // direction. A hand 60° above horizontal in front still passes (cos 60° = 0.5).
            bool armOut = reach.magnitude >= ArmReach.Value && Vector3.Dot(reach.normalized, FlatForward(head)) > 0.3f;
            // Uses the nearer of the controller and a point 0.08 m behind it, so gripping either
            // the wrist or the hand works.
            float wrist = WristDist(aimCtrl, otherCtrl);
            // Both hands must be empty, so holding a weapon or prop never starts or keeps a
            // charge.
            bool handsFree = HandEmpty(aimHand) && HandEmpty(otherHand);

            if (!_charging)
            {
                // Starting uses the plain threshold; only releasing uses the 1.7× threshold below.
                bool onWrist = wrist <= WristDistance.Value;
                // After a cancel, the hands must first separate beyond the release distance; that
                // frame only clears the flag, and a new charge can start on a later frame.
                if (_needRelease)
                {
                    if (wrist > WristDistance.Value * ReleaseFactor) _needRelease = false;
                    return;
                }
                // All three conditions must hold on the same frame before the cooldown is even
                // checked.
                if (!(armOut && onWrist && handsFree)) return;
                if (Time.time < _cooldownEnd)
                {
                    if (Time.time >= _nextCooldownLog)
                    {
                        _nextCooldownLog = Time.time + 1f;
                        Log("cooldown " + (_cooldownEnd - Time.time).ToString("0.0") + "s");
                    }
                    return;
                }
                // The code then falls through, so the orb is placed and the first charge time is
                // added in the same frame.
                StartCharge();
            }

            // The muzzle sits 0.12 m ahead of the hand along the aim, and the fired beam later
            // starts from this point.
            Vector3 dir = AimDirection(head, handPos);
            Vector3 muzzle = HandPoint(aimHand, handPos) + dir * 0.12f;
            // Lowering the arm or grabbing something cancels even at full charge; this check comes
            // before the release check, so it never fires.
            if (!armOut || !handsFree)
            {
                Log("charge cancelled (arm lowered / grabbed something)");
                CancelCharge();
                _needRelease = true;
                return;
            }

            // The other hand is beyond the release distance: start or continue the 0.08 s hold
            // timer.
            if (wrist > WristDistance.Value * ReleaseFactor)
            {
                if (_offWristSince < 0f) _offWristSince = Time.time;
                if (Time.time - _offWristSince >= ReleaseHold)
                {
                    // CancelCharge runs before StartBeam, so the orb disappears and the charge end
                    // goes out before the beam's first packet.
                    if (_charge >= ChargeTime.Value)
                    {
                        CancelCharge();
                        StartBeam(muzzle, dir);
                    }
                    else
                    {
                        Log("charge cancelled (released early " + _charge.ToString("0.00") + "/" + ChargeTime.Value.ToString("0.00") + ")");
                        CancelCharge();
                    }
                    // _needRelease is not required after a normal release, since the hands are
                    // already apart.
                    _needRelease = false;
                    return;
                }
            }
            else
            {
                // Back within range: the release timer restarts from zero next time.
                _offWristSince = -1f;
            }

            // The charge still grows during the 0.08 s release hold and while the hand is between
            // the start and release distances.
            _charge += Time.deltaTime;
            // The divisor is floored at 0.05 s. Example: ChargeTime 1.2 and 0.6 s held gives ratio
            // 0.5, which UpdateOrb turns into an orb about 0.105 m across before pulsing.
            float ratio = Mathf.Clamp01(_charge / Mathf.Max(0.05f, ChargeTime.Value));
            UpdateOrb(muzzle, ratio);
            // When RailNetFx is active it carries the charge to other players, and no
            // FusionRailgun charge packets are sent.
            if (RailNetFx.Active)
            {
                RailNetFx.ChargeUpdate(muzzle);
                return;
            }
            // The first packet goes out immediately; later ones at most every 0.1 s.
            if (!_chargeSentStart || Time.time >= _nextChargeSend)
            {
                _nextChargeSend = Time.time + ChargeSendInterval;
                // Flag 1 marks the start packet and flag 0 an update; CancelCharge sends flag 2.
                FusionRailgun.SendCharge(muzzle, ratio, (byte)(_chargeSentStart ? 0 : 1));
                _chargeSentStart = true;
            }
        }

        /// <summary>
        /// Picks the aiming and gripping controller and hand by LeftHanded. It returns false when
        /// the Player accessors throw or when any of the three transforms is null; the Hand outputs
        /// may still be null on success.
        /// </summary>
        private static bool GetRefs(out Transform aimCtrl, out Transform otherCtrl, out Transform head, out Hand aimHand, out Hand otherHand)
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
            catch
            {
                return false;
            }
            return aimCtrl != null && otherCtrl != null && head != null;
        }

        // Distance from the other hand to the aiming wrist (a bit behind the controller).
        private static float WristDist(Transform aimCtrl, Transform otherCtrl)
        {
            // The wrist point is taken 0.08 m back along the controller's forward axis.
            Vector3 ctrl = aimCtrl.position;
            Vector3 wrist = ctrl - aimCtrl.forward * 0.08f;
            // Taking the smaller distance means a grip on the hand itself also counts as on the
            // wrist.
            return Mathf.Min((otherCtrl.position - wrist).magnitude, (otherCtrl.position - ctrl).magnitude);
        }

        private static Vector3 FlatForward(Transform head)
        {
            // Removing the vertical part makes the arm-out test ignore head pitch.
            Vector3 f = head.forward;
            f.y = 0f;
            // Looking almost straight up or down leaves nearly nothing after flattening, so the
            // raw forward vector is used instead.
            return f.sqrMagnitude > 0.0001f ? f.normalized : head.forward;
        }

        private static Vector3 AimDirection(Transform head, Vector3 handPos)
        {
            // Each mode returns a unit vector. If the two points coincide, the branch falls back
            // to a forward vector.
            switch (_aim)
            {
                case RailAim.Arm:
                {
                    // shoulder estimate: below the head, out to the aiming side
                    Vector3 fwd = FlatForward(head);
                    // Cross(up, forward) points to the player's right in the engine's left-handed
                    // axes; side flips it for the left arm.
                    Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
                    float side = LeftHanded.Value ? -1f : 1f;
                    // Shoulder estimate: 0.22 m below the head and 0.17 m to the aiming side.
                    Vector3 shoulder = head.position + Vector3.down * 0.22f + right * (0.17f * side);
                    Vector3 d = handPos - shoulder;
                    return d.sqrMagnitude > 0.0001f ? d.normalized : fwd;
                }
                case RailAim.Look:
                    // Look mode ignores the hand entirely; only the start point still comes from
                    // it.
                    return head.forward;
                default:
                {
                    // Default EyeThroughHand: from the head through the hand, so the beam goes
                    // where the hand appears to point from the eyes.
                    Vector3 d = handPos - head.position;
                    return d.sqrMagnitude > 0.0001f ? d.normalized : head.forward;
                }
            }
        }

        /// <summary>
        /// Returns the Hand component's position when it exists; if it is missing or throws,
        /// returns the controller position passed in.
        /// </summary>
        private static Vector3 HandPoint(Hand h, Vector3 fallback)
        {
            try
            {
                if (h != null) return h.transform.position;
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// A null hand or an exception counts as empty, so missing data never blocks charging.
        /// </summary>
        private static bool HandEmpty(Hand h)
        {
            try
            {
                return h == null || Player.GetObjectInHand(h) == null;
            }
            catch
            {
                return true;
            }
        }

        // ====================================================================
        // Charge
        // ====================================================================
        private static void StartCharge()
        {
            // Resets the charge counter and release timer, then builds the orb, light and sound;
            // any effect failure is logged but does not undo _charging.
            _charging = true;
            _charge = 0f;
            _offWristSince = -1f;
            Log("charge start");
            try
            {
                // One orb material is created on the first charge and reused for every later
                // charge.
                if (_orbMat == null) _orbMat = FxMaterials.New();
                _orb = MakeSphere(_orbMat);
                // If FxMaterials.New gave nothing, the sphere's renderer material is used and kept
                // as the shared orb material.
                if (_orbMat == null) _orbMat = MatOf(_orb, null);
                _orbLight = _orb.AddComponent<Light>();
                _orbLight.type = LightType.Point;
                _orbLight.color = BeamColor;
                _orbLight.range = 2f;
                // Starts dark; UpdateOrb sets intensity and range from the charge ratio on the
                // same frame.
                _orbLight.intensity = 0f;
                // Not looped. The 2.5 s clip rises for 1.2 s, holds, and fades out in its last 0.2
                // s.
                _chargeSrc = MakeSource(_orb, GetChargeClip(), 0.6f, 25f, false);
                if (_chargeSrc != null) _chargeSrc.Play();
            }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("railgun charge fx: " + e); }
        }

        /// <summary>
        /// Called every charging frame with the current muzzle and a ratio from 0 to 1; it does
        /// nothing when no orb exists.
        /// </summary>
        private static void UpdateOrb(Vector3 pos, float t)
        {
            if (_orb == null) return;
            try
            {
                // ±15% pulse whose speed rises with charge, from 20 rad/s empty to 50 rad/s full.
                float pulse = 1f + 0.15f * Mathf.Sin(Time.time * (20f + 30f * t));
                // Grows from 0.03 m to 0.18 m across; at t = 0.5 that is 0.105 m before the pulse.
                float size = Mathf.Lerp(0.03f, 0.18f, t) * pulse;
                // Jitter of up to 4 mm at full charge; none when empty.
                _orb.transform.position = pos + Random.insideUnitSphere * 0.004f * t;
                _orb.transform.localScale = Vector3.one * size;
                if (_orbLight != null)
                {
                    // Light goes from 0.5 to 6 intensity and from 1 m to 4 m range.
                    _orbLight.intensity = Mathf.Lerp(0.5f, 6f, t);
                    _orbLight.range = Mathf.Lerp(1f, 4f, t);
                }
                if (_orbMat != null)
                {
                    // Flickers between green and near-white only once fully charged, so the player
                    // sees when a release will fire.
                    float flicker = t >= 1f ? 0.5f + 0.5f * Mathf.Sin(Time.time * 40f) : 0f;
                    // Brightness scales from 0.6× to 1.6× with charge.
                    FxMaterials.SetColor(_orbMat, Color.Lerp(BeamColor, Core, flicker) * Mathf.Lerp(0.6f, 1.6f, t), 1f);
                }
            }
            catch { }
        }

        /// <summary>
        /// Used both for aborted charges and just before firing. The end packet goes out only if a
        /// start packet went out, while RailNetFx.ChargeEnd is called every time.
        /// </summary>
        private static void CancelCharge()
        {
            if (_charging && _chargeSentStart)
                FusionRailgun.SendCharge(Vector3.zero, 0f, 2);
            RailNetFx.ChargeEnd();
            _chargeSentStart = false;
            _charging = false;
            _charge = 0f;
            _offWristSince = -1f;
            // Destroying the orb also removes its light and sound; the shared orb material is kept
            // for the next charge.
            try { if (_orb != null) Object.Destroy(_orb); } catch { }
            _orb = null;
            _orbLight = null;
            _chargeSrc = null;
        }

        // ====================================================================
        // Beam
        // ====================================================================
        private static void StartBeam(Vector3 origin, Vector3 dir)
        {
            // Resets every per-shot counter and hit record so nothing carries over from the
            // previous shot.
            _firing = true;
            _fireStart = Time.time;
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
            _beamOrigin = origin;
            _beamDir = dir;
            RigManager rm = null;
            try { rm = Player.RigManager; } catch { }
            // Finds the first static surface before the visual is built, so the first frame
            // already reaches the right length.
            _endDist = FindEnd(origin, dir, rm);
            _beamEnd = origin + dir * _endDist;
            try
            {
                // The BeamVisual constructor also spawns the star flash at the muzzle.
                _myBeam = new BeamVisual(origin, dir);
                _beamSrc = MakeSource(_myBeam.Root, GetLoopClip(), 0.7f, 60f, true);
                if (_beamSrc != null)
                {
                    // Starts silent and begins playing at once; UpdateBeam raises the volume after
                    // the aim line.
                    _beamSrc.volume = 0f;
                    _beamSrc.Play();
                }
            }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("railgun beam start: " + e); }
            Log("beam start (aim line " + AimTime.ToString("0.00") + "s, end " + _endDist.ToString("0.0") + "m)");
            // Runs the first frame right away, which also performs the first Tick because
            // _nextTick is 0.
            UpdateBeam();
        }

        private static void UpdateBeam()
        {
            // el is measured from the moment of firing and drives the aim line, hurt window, width
            // and sound.
            float el = Time.time - _fireStart;
            // Same 0.2 s floor as WidthProfile's callers, so a tiny setting can't collapse the
            // timeline.
            float dur = Mathf.Max(0.2f, BeamTime.Value);
            // The beam ends when the full timeline has passed or when the railgun is disabled
            // mid-shot.
            if (el >= TotalTime(dur) || !Enabled.Value)
            {
                StopBeam();
                return;
            }
            // The beam follows the hand every frame. If refs fail, the previous origin and
            // direction stay in use.
            if (GetRefs(out Transform aimCtrl, out Transform otherCtrl, out Transform head, out Hand aimHand, out Hand otherHand))
            {
                Vector3 handPos = aimCtrl.position;
                _beamDir = AimDirection(head, handPos);
                _beamOrigin = HandPoint(aimHand, handPos) + _beamDir * 0.12f;
            }
            // Damage only in the window between AimTime and AimTime + dur. Ticks still run during
            // the aim line and the fade, but only refresh the end point and send packets.
            bool hurt = el >= AimTime && el < AimTime + dur;
            _curRatio = WidthProfile(el, dur);
            // Tick timing comes from frame time, so at 90 fps a tick lands about every ninth
            // frame.
            if (Time.time >= _nextTick)
            {
                _nextTick = Time.time + TickInterval;
                Tick(_beamOrigin, _beamDir, hurt);
            }
            // Recomputed every frame from the last tick's distance, so the end point moves with
            // the aim between ticks.
            _beamEnd = _beamOrigin + _beamDir * _endDist;
            if (RailNetFx.Active)
            {
                // The last argument is true only on the first call of this shot, marking the beam
                // start for RailNetFx.
                RailNetFx.BeamUpdate(_beamOrigin, _beamDir, _endDist, !_netBeamStarted);
                _netBeamStarted = true;
            }
            if (_myBeam != null)
                _myBeam.Set(_beamOrigin, _beamEnd, el, dur, Mathf.Max(0.1f, BeamSize.Value));
            if (_beamSrc != null)
            {
                try
                {
                    // Silent during the aim line, then 0.7 × Volume × clamp01(0.3 + width). At
                    // full width the factor is 1; at the thin end it is about 0.33.
                    _beamSrc.volume = el < AimTime ? 0f : Mathf.Clamp(Volume.Value, 0f, 2f) * 0.7f * Mathf.Clamp01(0.3f + _curRatio);
                }
                catch { }
            }
        }

        // First static (non-rigidbody) surface along the beam, or full range.
        private static float FindEnd(Vector3 origin, Vector3 dir, RigManager myRm)
        {
            // Returns the distance to the nearest hit without a rigidbody, so props and ragdolls
            // never cut the beam short; with no such hit, it returns the full range.
            float range = Mathf.Max(5f, Range.Value);
            float end = range;
            try
            {
                // A 0.25 m sphere keeps thin gaps and edges from letting the end slip through
                // walls.
                RaycastHit[] hits = Physics.SphereCastAll(origin, 0.25f, dir, range, -1, QueryTriggerInteraction.Ignore);
                // SphereCastAll does not guarantee any order, so hits are sorted to find the
                // nearest.
                Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
                foreach (RaycastHit hit in hits)
                {
                    Collider col = hit.collider;
                    // The player's own rig and current sword never end the beam.
                    if (col == null || IsMine(col, myRm)) continue;
                    Rigidbody rb = null;
                    try { rb = col.attachedRigidbody; } catch { }
                    // Hits at 0.01 m or less are skipped: initial overlaps report distance 0, and
                    // a wall touching the muzzle would otherwise zero the beam.
                    if (rb == null && hit.distance > 0.01f)
                    {
                        end = hit.distance;
                        break;
                    }
                }
            }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("railgun cast: " + e); }
            return end;
        }

        /// <summary>
        /// The guard makes repeated calls harmless: only the first one starts the cooldown and
        /// sends the end.
        /// </summary>
        private static void StopBeam()
        {
            if (!_firing) return;
            _firing = false;
            // A negative cooldown setting counts as zero.
            _cooldownEnd = Time.time + Mathf.Max(0f, Cooldown.Value);
            try { if (_myBeam != null) _myBeam.Destroy(); } catch { }
            _myBeam = null;
            _beamSrc = null;
            // The end goes through the same channel the beam used: RailNetFx if it sent this
            // shot's beam, otherwise a FusionRailgun packet with flag 2.
            if (_netBeamStarted)
                RailNetFx.BeamEnd();
            else
                FusionRailgun.SendBeam(_beamOrigin, _beamEnd, 2);
            _netBeamStarted = false;
            Log("beam end ticks=" + _statTicks + " maxDist=" + _maxDist.ToString("0.0") + " killed=" + _statKilled + " players=" + _statPlayers);
        }

        /// <summary>
        /// Runs every 0.1 s while firing. It re-finds the end, and during the hurt window casts the
        /// beam, sorts the hits into enemies, players and props, applies each effect, adds recoil
        /// and flashes the end.
        /// </summary>
        private static void Tick(Vector3 origin, Vector3 dir, bool hurt)
        {
            _statTicks++;
            // Example: HitRadius 2.5 with ratio 1.075 gives min(1, ·) = 1, so 2.5 m; at ratio
            // 0.245 it gives about 0.61 m.
            float radius = Mathf.Clamp(HitRadius.Value * Mathf.Max(0.15f, Mathf.Min(1f, _curRatio)), 0.1f, 8f);
            RigManager myRm = null;
            try { myRm = Player.RigManager; } catch { }
            // Recomputed each tick, so the beam lengthens or shortens as walls and aim change.
            float end = FindEnd(origin, dir, myRm);
            _endDist = end;
            _beamEnd = origin + dir * end;
            if (end > _maxDist) _maxDist = end;
            // Outside the hurt window a tick only moves the end and, without RailNetFx, sends a
            // beam packet.
            if (!hurt)
            {
                if (!RailNetFx.Active)
                    FusionRailgun.SendBeam(origin, _beamEnd, (byte)(_statTicks == 1 ? 1 : 0));
                return;
            }

            // thin cast near the hand, full-radius cast for the rest
            List<RaycastHit> all = new List<RaycastHit>();
            // The near part covers a quarter of the beam (half of the half-length taper). For an
            // 80 m beam that is 20 m, cast with a radius of at most 0.5 m.
            float nearLen = Mathf.Min(end, BeamVisual.TaperLength(end) * 0.5f);
            float nearRadius = Mathf.Min(radius, 0.5f);
            try
            {
                // Thin cast for the tapered part, so the narrow section near the hand doesn't
                // sweep wide.
                all.AddRange(Physics.SphereCastAll(origin, nearRadius, dir, nearLen, -1, QueryTriggerInteraction.Ignore));
            }
            catch { }
            // Example: end 80, nearLen 20, radius 2.5 gives a far cast starting at 17.5 m and
            // travelling 60 m. Its sphere covers 15–80 m, overlapping the near cast.
            if (end > nearLen)
            {
                float offset = Mathf.Max(0f, nearLen - radius);
                Vector3 farStart = origin + dir * offset;
                float farLen = end - (nearLen - radius);
                try
                {
                    foreach (RaycastHit h in Physics.SphereCastAll(farStart, radius, dir, Mathf.Max(0.01f, farLen - radius), -1, QueryTriggerInteraction.Ignore))
                    {
                        RaycastHit hit = h;
                        // Far-cast distances are measured from farStart, so the offset moves them
                        // onto the origin's scale. Initial-overlap hits are left for the fix-up
                        // below.
                        if (hit.distance > 0f && hit.point != Vector3.zero) hit.distance += offset;
                        all.Add(hit);
                    }
                }
                catch { }
            }
            RaycastHit[] hits = all.ToArray();
            for (int i = 0; i < hits.Length; i++)
            {
                // overlaps at the cast start report no point: use the closest point instead
                if (hits[i].distance <= 0f || hits[i].point == Vector3.zero)
                {
                    try
                    {
                        // Overlapping colliders get their closest point to the origin. Distance is
                        // that point projected onto the beam axis, so colliders behind the origin
                        // come out negative.
                        Vector3 p = hits[i].collider.ClosestPoint(origin);
                        hits[i].point = p;
                        hits[i].distance = Vector3.Dot(p - origin, dir);
                    }
                    catch { }
                }
            }
            // Sorting by distance means each target's first entry below is its nearest collider.
            Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));

            // Keyed by native pointer, so a target struck by many colliders is handled once per
            // tick.
            Dictionary<IntPtr, (AIBrain, Collider, Vector3)> enemies = new Dictionary<IntPtr, (AIBrain, Collider, Vector3)>();
            Dictionary<IntPtr, (RigManager, Collider, Vector3)> players = new Dictionary<IntPtr, (RigManager, Collider, Vector3)>();
            Dictionary<IntPtr, (Rigidbody, Vector3)> props = new Dictionary<IntPtr, (Rigidbody, Vector3)>();
            foreach (RaycastHit hit in hits)
            {
                // Hits past the end surface are ignored, with 1 cm slack.
                if (hit.distance > end + 0.01f) break;
                // Allows targets slightly behind the muzzle, down to 0.2 m, to still be hit.
                if (hit.distance < -0.2f) continue;
                Collider col = hit.collider;
                if (col == null || IsMine(col, myRm)) continue;
                Vector3 point = hit.point;
                // A zero point falls back to the collider's position.
                if (point == Vector3.zero) point = col.transform.position;

                AIBrain brain = null;
                try { brain = col.GetComponentInParent<AIBrain>(); } catch { }
                // The AIBrain check comes first, so an NPC's ragdoll bodies count as the enemy and
                // are never pushed as props.
                if (brain != null)
                {
                    if (!enemies.ContainsKey(brain.Pointer))
                        enemies[brain.Pointer] = (brain, col, point);
                    continue;
                }
                RigManager rm = null;
                try { rm = col.GetComponentInParent<RigManager>(); } catch { }
                // Any other rig, including the player's own rig filtered out above, is grouped as
                // a player.
                if (rm != null)
                {
                    if (!players.ContainsKey(rm.Pointer))
                        players[rm.Pointer] = (rm, col, point);
                    continue;
                }
                Rigidbody rb = null;
                try { rb = col.attachedRigidbody; } catch { }
                // Kinematic bodies are not pushed.
                if (rb != null && !rb.isKinematic && !props.ContainsKey(rb.Pointer))
                    props[rb.Pointer] = (rb, point);
            }

            foreach (KeyValuePair<IntPtr, (AIBrain, Collider, Vector3)> kv in enemies)
            {
                // HashSet.Add returns true only the first time this brain is added during the
                // shot.
                bool first = _killed.Add(kv.Key);
                HitEnemy(kv.Value.Item1, kv.Value.Item2, kv.Value.Item3, dir, first);
            }

            // Players are only hit in a server session (FusionSword.InServer) when
            // Dropkick.HitPlayers allows it.
            if (FusionSword.InServer && Dropkick.HitPlayers.Value)
            {
                foreach (KeyValuePair<IntPtr, (RigManager, Collider, Vector3)> kv in players)
                {
                    // The 0.19 s gate with 0.1 s ticks damages a player every second tick, about 5
                    // times per second.
                    bool first = !_playersHit.TryGetValue(kv.Key, out float last);
                    if (!first && Time.time - last < 0.19f) continue;
                    _playersHit[kv.Key] = Time.time;
                    // Only a successful first hit counts toward the players stat.
                    if (HitPlayer(kv.Value.Item1, kv.Value.Item2, kv.Value.Item3, dir, first) && first)
                        _statPlayers++;
                }
            }

            foreach (KeyValuePair<IntPtr, (Rigidbody, Vector3)> kv in props)
            {
                try
                {
                    Rigidbody rb = kv.Value.Item1;
                    // Example with PropForce 8: a 2 kg body gets 16 N·s (8 m/s); a 100 kg body is
                    // capped at 40 kg, giving 320 N·s (3.2 m/s); a 0.2 kg body is raised to 0.5
                    // kg, giving 4 N·s (20 m/s).
                    float mass = Mathf.Clamp(rb.mass, 0.5f, 40f);
                    rb.AddForceAtPosition(dir * PropForce.Value * mass, kv.Value.Item2, ForceMode.Impulse);
                }
                catch { }
            }

            // Recoil is only applied on hurt ticks, which cover the beam time and not the aim line
            // or fade.
            if (Recoil.Value > 0f)
            {
                try
                {
                    PhysicsRig rig = DalvanixMod.GetPhysRig();
                    if (rig != null)
                    {
                        // Each tick adds a share of the total. Example: Recoil 4, BeamTime 1.6
                        // gives share 0.0625, so 0.25 m/s per tick, and 16 ticks add 4 m/s in all.
                        float share = TickInterval / Mathf.Max(0.2f, BeamTime.Value);
                        Vector3 push = -dir * (Recoil.Value * share);
                        // The velocity change goes onto every non-kinematic body of the player's
                        // physics rig, so the body moves as one.
                        foreach (Rigidbody rb in rig.GetComponentsInChildren<Rigidbody>())
                            if (rb != null && !rb.isKinematic) rb.velocity += push;
                    }
                }
                catch { }
            }

            // Impact flash at the end. Example: BeamSize 5 at full width gives a 2 m sphere
            // lasting 0.25 s with alpha 0.6 and no light.
            Flash(_beamEnd, BeamColor * 1.4f, 0.4f * Mathf.Max(0.5f, BeamSize.Value) * Mathf.Clamp(_curRatio, 0.08f, 1f), 0.25f, 0f, 0f, 0.6f);
            // Without RailNetFx, every tick is also sent as a beam packet; flag 1 marks the first.
            if (!RailNetFx.Active)
                FusionRailgun.SendBeam(origin, _beamEnd, (byte)(_statTicks == 1 ? 1 : 0));
        }

        /// <summary>
        /// True for colliders under the player's own rig or the currently held sword. Any exception
        /// counts as not mine.
        /// </summary>
        private static bool IsMine(Collider c, RigManager myRm)
        {
            try
            {
                if (myRm != null && c.transform.IsChildOf(myRm.transform)) return true;
                GameObject sword = DalvanixMod.CurrentSword;
                if (sword != null && c.transform.IsChildOf(sword.transform)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// A piercing Attack whose normal faces back along the beam toward the shooter.
        /// </summary>
        private static Attack MakeAttack(float damage, Vector3 point, Vector3 dir, Collider col)
        {
            Attack attack = new Attack();
            attack.damage = damage;
            attack.normal = -dir;
            attack.origin = point;
            attack.direction = dir;
            attack.backFacing = false;
            attack.attackType = Il2CppSLZ.Marrow.Data.AttackType.Piercing;
            attack.collider = col;
            return attack;
        }

        /// <summary>
        /// On the first hit, a fixed 50-damage impact attack goes to the hit collider's
        /// ImpactProperties. The damage, kill and push work is wrapped in act and run now or later
        /// depending on first hit and NPC ownership.
        /// </summary>
        private static void HitEnemy(AIBrain brain, Collider col, Vector3 point, Vector3 dir, bool first)
        {
            string name = "?";
            try { name = brain.gameObject.name; } catch { }

            // The impact attack is sent only once per brain per shot.
            if (first)
            {
                Attack impact = MakeAttack(50f, point, dir, col);
                try
                {
                    // ImpactProperties is searched on the collider, then on its rigidbody, then on
                    // its parents, each step in its own try.
                    ImpactProperties props = null;
                    try { props = col.GetComponent<ImpactProperties>(); } catch { }
                    try
                    {
                        if (props == null && col.attachedRigidbody != null)
                            props = col.attachedRigidbody.GetComponent<ImpactProperties>();
                    }
                    catch { }
                    try
                    {
                        if (props == null) props = col.GetComponentInParent<ImpactProperties>();
                    }
                    catch { }
                    if (props != null) props.ReceiveAttack(impact);
                }
                catch { }
            }

            // The puppet master is what FusionNpc checks for ownership before act may run.
            PuppetMaster puppet = null;
            try { puppet = brain.puppetMaster; } catch { }

            // act re-reads isDead when it runs, since it may run after other hits have already
            // changed the NPC.
            Action act = () =>
            {
                bool killed = false;
                bool wasDead = false;
                // Both damage and kill are skipped for NPCs that were already dead; the push still
                // applies.
                try { wasDead = brain.isDead; } catch { }

                // Per-tick damage path, used only with KillEnemies off and a positive damage
                // value.
                if (!wasDead && !KillEnemies.Value && EnemyDamage.Value > 0f)
                {
                    // Same 0.19 s gate as players, so about every second tick.
                    if (!_enemyHitTime.TryGetValue(brain.Pointer, out float last) || Time.time - last >= 0.19f)
                    {
                        _enemyHitTime[brain.Pointer] = Time.time;
                        try
                        {
                            SubBehaviourHealth health = brain.behaviour != null ? brain.behaviour.health : null;
                            if (health != null)
                            {
                                // The damage goes to the muscle that owns the hit collider, or
                                // index 0 if none matches.
                                int muscle = MuscleIndex(brain.puppetMaster, col);
                                health.TakeDamage(muscle, MakeAttack(EnemyDamage.Value, point, dir, col));
                                try { killed = brain.isDead; } catch { }
                                // isDead is re-read after damage so only the hit that actually
                                // killed is counted.
                                if (killed) _statKilled++;
                            }
                        }
                        catch (Exception e) { Melon<DalvanixMod>.Logger.Error("railgun damage: " + e); }
                    }
                }

                // Kill path: via the health behaviour if there is one, else via the puppet master.
                if (!wasDead && KillEnemies.Value)
                {
                    try
                    {
                        SubBehaviourHealth health = brain.behaviour != null ? brain.behaviour.health : null;
                        if (health != null)
                            health.Kill();
                        else if (brain.puppetMaster != null)
                            brain.puppetMaster.Kill();
                        // If isDead cannot be read after a kill call, the kill is assumed to have
                        // worked.
                        try { killed = brain.isDead; } catch { killed = true; }
                        if (killed) _statKilled++;
                    }
                    catch (Exception e) { Melon<DalvanixMod>.Logger.Error("railgun kill: " + e); }
                }

                try
                {
                    // Example with EnemyKnockback 4: the first hit adds 4 m/s along the beam plus
                    // 0.6 m/s up; later ticks add 0.6 m/s plus 0.09 m/s up.
                    float speed = first ? EnemyKnockback.Value : EnemyKnockback.Value * 0.15f;
                    Vector3 push = dir * speed + Vector3.up * (speed * 0.15f);
                    foreach (Rigidbody rb in brain.GetComponentsInChildren<Rigidbody>())
                        if (rb != null && !rb.isKinematic) rb.AddForce(push, ForceMode.VelocityChange);
                }
                catch { }

                // Logged only on the first hit or a kill, so per-tick hits don't flood the log.
                if (first || killed)
                    Log("hit " + name + " killed=" + killed + (wasDead ? " (already dead)" : ""));
            };

            // The first hit always goes through FusionNpc.RunWhenOwned, so the initial damage and
            // push are not dropped.
            if (first)
            {
                FusionNpc.RunWhenOwned(puppet, act, "railgun " + name);
                return;
            }
            // Later hits run right away when FusionNpc.CanActNow allows it.
            if (FusionNpc.CanActNow(puppet))
            {
                act();
                return;
            }
            // Otherwise, later hits are only deferred when not killing; with kill on they are
            // dropped, since the first hit already killed.
            if (!KillEnemies.Value)
                FusionNpc.RunWhenOwned(puppet, act, "railgun " + name);
        }

        /// <summary>
        /// Finds the muscle whose transform is the collider's rigidbody transform (or the
        /// collider's own transform when it has none). Returns 0 when no muscle matches or anything
        /// throws.
        /// </summary>
        private static int MuscleIndex(PuppetMaster pm, Collider col)
        {
            try
            {
                if (pm == null || col == null) return 0;
                Transform target = col.attachedRigidbody != null ? col.attachedRigidbody.transform : col.transform;
                var muscles = pm.muscles;
                if (muscles == null) return 0;
                for (int i = 0; i < muscles.Length; i++)
                {
                    Muscle m = muscles[i];
                    // Native pointers are compared, since separate wrapper objects can refer to
                    // the same transform.
                    if (m != null && m.transform != null && m.transform.Pointer == target.Pointer)
                        return i;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Returns false without any effect unless FusionDropkick.IsOtherPlayer accepts the rig;
        /// otherwise it builds the attack and knockback and hands them to FusionDropkick.HitPlayer.
        /// </summary>
        private static bool HitPlayer(RigManager rm, Collider col, Vector3 point, Vector3 dir, bool firstHit)
        {
            if (!FusionDropkick.IsOtherPlayer(rm)) return false;
            float maxHp = -1f;
            try
            {
                // maxHp stays at -1 when the rig has no readable health.
                if (rm.health != null) maxHp = rm.health.max_Health;
            }
            catch { }
            float pct = Mathf.Clamp(PlayerDamage.Value, 0f, 100f) / 100f;
            // Example: 40% of a 100 max-health target is 40 damage. Without a known max health it
            // becomes 0.4 × 10 = 4.
            Attack attack = MakeAttack(maxHp > 0f ? maxHp * pct : pct * 10f, point, dir, col);
            // Push and knockout apply only on the first hit. Example with PlayerKnockback 10: 10
            // m/s along the beam plus 2 m/s up.
            Vector3 push = firstHit ? dir * PlayerKnockback.Value + Vector3.up * (PlayerKnockback.Value * 0.2f) : Vector3.zero;
            float ragdoll = firstHit ? PlayerRagdoll.Value : 0f;
            bool ok = FusionDropkick.HitPlayer(rm, col, attack, push, ragdoll, out string who);
            Log("hit " + who + " ok=" + ok + " targetMaxHp=" + maxHp.ToString("0.##") + (firstHit ? " (first)" : ""));
            return ok;
        }

        // ====================================================================
        // Remote players (flags: 1 = start, 0 = update, 2 = end)
        // ====================================================================
        internal static void OnRemoteCharge(byte sender, Vector3 pos, float progress, byte flags)
        {
            // Packets from one sender are expected in order: a start, updates every 0.1 s, then an
            // end. Any non-end packet creates the orb if it is missing.
            try
            {
                _remoteCharge.TryGetValue(sender, out RemoteCharge rc);
                // ignore late updates right after an end
                if (flags == 0 && rc == null && _remoteChargeEnded.TryGetValue(sender, out float ended) && Time.time - ended < 0.3f)
                    return;
                // An end packet records the time and removes the orb; it may arrive when no orb
                // exists.
                if (flags == 2)
                {
                    _remoteChargeEnded[sender] = Time.time;
                    if (rc != null)
                    {
                        try { if (rc.Orb != null) Object.Destroy(rc.Orb); } catch { }
                        try { if (rc.Mat != null) Object.Destroy(rc.Mat); } catch { }
                        _remoteCharge.Remove(sender);
                    }
                    return;
                }
                // Both start and update packets can create the orb, so a missed start packet still
                // shows the charge.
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
                        // Seeks the charge sound to match the reported progress using the local
                        // ChargeTime. Example: progress 0.5 × 1.2 s = 0.6 s, capped at clip length
                        // − 0.05 (2.45 s).
                        try { rc.Src.time = Mathf.Clamp(progress * ChargeTime.Value, 0f, rc.Src.clip.length - 0.05f); } catch { }
                        rc.Src.Play();
                    }
                    _remoteCharge[sender] = rc;
                }
                // Only targets are stored here; UpdateRemoteCharge moves the orb toward them each
                // frame.
                rc.Target = pos;
                rc.Progress = progress;
                rc.LastMsg = Time.time;
            }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("railgun remote charge: " + e); }
        }

        /// <summary>
        /// Animates each remote orb like the local one and drops any that was destroyed or went
        /// silent.
        /// </summary>
        private static void UpdateRemoteCharge()
        {
            if (_remoteCharge.Count == 0) return;
            List<byte> dead = null;
            foreach (KeyValuePair<byte, RemoteCharge> kv in _remoteCharge)
            {
                RemoteCharge rc = kv.Value;
                // With the 0.1 s send interval, a 0.4 s gap means about four missed updates; the
                // orb is then removed.
                if (rc.Orb == null || Time.time - rc.LastMsg > 0.4f)
                {
                    try { if (rc.Orb != null) Object.Destroy(rc.Orb); } catch { }
                    try { if (rc.Mat != null) Object.Destroy(rc.Mat); } catch { }
                    if (dead == null) dead = new List<byte>();
                    dead.Add(kv.Key);
                    continue;
                }
                try
                {
                    float t = rc.Progress;
                    // Eases toward the reported point instead of jumping. At 90 fps the factor is
                    // about 0.22 per frame; at 20 fps or lower it snaps.
                    rc.Orb.transform.position = Vector3.Lerp(rc.Orb.transform.position, rc.Target, Mathf.Clamp01(Time.deltaTime * 20f));
                    // Same size, pulse, light and flicker curves as UpdateOrb, without the
                    // position jitter.
                    float pulse = 1f + 0.15f * Mathf.Sin(Time.time * (20f + 30f * t));
                    rc.Orb.transform.localScale = Vector3.one * (Mathf.Lerp(0.03f, 0.18f, t) * pulse);
                    if (rc.Light != null)
                    {
                        rc.Light.intensity = Mathf.Lerp(0.5f, 6f, t);
                        rc.Light.range = Mathf.Lerp(1f, 4f, t);
                    }
                    float flicker = t >= 1f ? 0.5f + 0.5f * Mathf.Sin(Time.time * 40f) : 0f;
                    FxMaterials.SetColor(rc.Mat, Color.Lerp(BeamColor, Core, flicker) * Mathf.Lerp(0.6f, 1.6f, t), 1f);
                }
                catch { }
            }
            // Removal waits until after the loop, since the dictionary can't change during
            // foreach.
            if (dead != null)
                foreach (byte k in dead) _remoteCharge.Remove(k);
        }

        /// <summary>
        /// A beam packet from a sender first removes that sender's charge orb, then creates,
        /// updates or ends their beam.
        /// </summary>
        internal static void OnRemoteBeam(byte sender, Vector3 origin, Vector3 end, byte flags)
        {
            try
            {
                if (_remoteCharge.TryGetValue(sender, out RemoteCharge rc))
                {
                    try { if (rc.Orb != null) Object.Destroy(rc.Orb); } catch { }
                    try { if (rc.Mat != null) Object.Destroy(rc.Mat); } catch { }
                    _remoteCharge.Remove(sender);
                }
                if (!_remote.TryGetValue(sender, out RemoteBeam rb))
                {
                    // An end packet for an unknown beam is ignored rather than creating one.
                    if (flags == 2) return;
                    // If origin and end coincide, the direction falls back to world forward; it is
                    // only used for the star flash.
                    Vector3 dir = (end - origin).sqrMagnitude > 0.0001f ? (end - origin).normalized : Vector3.forward;
                    // Start is the local arrival time of the first packet, so the remote timeline
                    // begins then.
                    rb = new RemoteBeam { Vis = new BeamVisual(origin, dir), Start = Time.time };
                    rb.Src = MakeSource(rb.Vis.Root, GetLoopClip(), 0.7f, 60f, true);
                    if (rb.Src != null)
                    {
                        rb.Src.volume = 0f;
                        rb.Src.Play();
                    }
                    _remote[sender] = rb;
                }
                // Refreshed before the end check, so a beam that just ended is not also counted as
                // timed out.
                rb.LastMsg = Time.time;
                if (flags == 2)
                {
                    rb.Vis.Destroy();
                    _remote.Remove(sender);
                    return;
                }
                // Stored for UpdateRemote to draw every frame.
                rb.Origin = origin;
                rb.End = end;
            }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("railgun remote beam: " + e); }
        }

        /// <summary>
        /// Draws every remote beam on its timeline and drops beams that ended, went silent or
        /// overran.
        /// </summary>
        private static void UpdateRemote()
        {
            if (_remote.Count == 0) return;
            List<byte> dead = new List<byte>();
            // Remote beams use the local BeamTime and BeamSize, so onlookers see their own
            // settings' timing and width.
            float dur = Mathf.Max(0.2f, BeamTime.Value);
            foreach (KeyValuePair<byte, RemoteBeam> kv in _remote)
            {
                RemoteBeam rb = kv.Value;
                float el = Time.time - rb.Start;
                // A remote beam is dropped after 0.35 s without packets, or 0.5 s after its full
                // timeline (2.6 s with BeamTime 1.6).
                if (Time.time - rb.LastMsg > 0.35f || el > TotalTime(dur) + 0.5f)
                {
                    try { rb.Vis.Destroy(); } catch { }
                    dead.Add(kv.Key);
                    continue;
                }
                try
                {
                    // The same visual path as the local beam, fed with the last reported points.
                    rb.Vis.Set(rb.Origin, rb.End, el, dur, Mathf.Max(0.1f, BeamSize.Value));
                    if (rb.Src != null)
                        rb.Src.volume = el < AimTime ? 0f : Mathf.Clamp(Volume.Value, 0f, 2f) * 0.7f * Mathf.Clamp01(0.3f + WidthProfile(el, dur));
                }
                catch { }
            }
            foreach (byte k in dead) _remote.Remove(k);
        }

        // ====================================================================
        // FX helpers
        // ====================================================================
        private static GameObject MakeMeshObject(Mesh mesh, Material m)
        {
            // Uses sharedMesh so the cached generated mesh is referenced, not duplicated per
            // effect.
            GameObject go = new GameObject("dalvanix_RailgunMeshFx");
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            if (m != null) r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go;
        }

        /// <summary>
        /// Two flashes plus 12 thin spikes; each spike is an Fx of Kind 1.
        /// </summary>
        private static void MuzzleBurst(Vector3 at, Vector3 dir)
        {
            // The first flash carries a strong light; the second, larger one has none.
            Flash(at, Core * 2.2f, 0.9f, 0.35f, 12f, 10f, 1f);
            Flash(at, BeamColor * 1.6f, 1.4f, 0.45f, 0f, 0f, 0.6f);
            try
            {
                for (int i = 0; i < 12; i++)
                {
                    // Adding 0.6 × dir to a random unit vector tilts the spikes toward the front
                    // of the shot.
                    Vector3 d = (Random.onUnitSphere + dir * 0.6f).normalized;
                    float len = Random.Range(0.6f, 1.8f);
                    Material m = FxMaterials.New();
                    GameObject go = MakeCylinder(m);
                    // A cylinder primitive is 2 units tall, so y scale len/2 gives length len.
                    // Centering it at len/2 out places its inner end at the muzzle.
                    go.transform.SetPositionAndRotation(at + d * (len * 0.5f), Quaternion.FromToRotation(Vector3.up, d));
                    go.transform.localScale = new Vector3(0.035f, len * 0.5f, 0.035f);
                    Fx fx = new Fx { Go = go, Mat = m, BaseColor = BeamColor * 1.8f, Start = Time.time, Dur = Random.Range(0.25f, 0.45f), BaseScale = go.transform.localScale, Spike = true, Kind = 1 };
                    // Falls back to the renderer's own material when FxMaterials.New gave none.
                    if (m == null)
                        try { fx.Mat = go.GetComponent<Renderer>().material; } catch { }
                    FxMaterials.SetColor(fx.Mat, fx.BaseColor, 1f);
                    _fx.Add(fx);
                }
            }
            catch { }
        }

        /// <summary>
        /// A growing, fading sphere: Kind 0 with the default Grow 2, so it ends at three times its
        /// size.
        /// </summary>
        private static void Flash(Vector3 at, Color c, float size, float dur, float lightIntensity, float lightRange, float alpha = 1f)
        {
            try
            {
                Material m = FxMaterials.New();
                GameObject go = MakeSphere(m);
                go.transform.position = at;
                go.transform.localScale = Vector3.one * size;
                Fx fx = new Fx { Go = go, Mat = m, BaseColor = c, Alpha = alpha, Start = Time.time, Dur = dur, BaseScale = go.transform.localScale };
                if (m == null)
                    try { fx.Mat = go.GetComponent<Renderer>().material; } catch { }
                FxMaterials.SetColor(fx.Mat, c, alpha);
                // Only adds a light when an intensity is given; UpdateFx fades it linearly.
                if (lightIntensity > 0f)
                {
                    Light l = go.AddComponent<Light>();
                    l.type = LightType.Point;
                    l.color = c;
                    l.range = lightRange;
                    l.intensity = lightIntensity;
                    fx.Light = l;
                    fx.LightBase = lightIntensity;
                }
                _fx.Add(fx);
            }
            catch { }
        }

        /// <summary>
        /// Ages every effect by its own Start and Dur, applies the shape and color curve for its
        /// Kind, and destroys it at the end.
        /// </summary>
        private static void UpdateFx()
        {
            float dt = Time.deltaTime;
            for (int i = _fx.Count - 1; i >= 0; i--)
            {
                Fx fx = _fx[i];
                // Dur is floored at 0.01 s to avoid dividing by zero.
                float pct = (Time.time - fx.Start) / Mathf.Max(0.01f, fx.Dur);
                // An effect whose object was destroyed elsewhere is removed from the list too.
                if (fx.Go == null || pct >= 1f)
                {
                    try { if (fx.Go != null) Object.Destroy(fx.Go); } catch { }
                    try { if (fx.Mat != null) Object.Destroy(fx.Mat); } catch { }
                    _fx.RemoveAt(i);
                    continue;
                }
                // A negative pct means Start lies in the future; the object stays hidden until
                // then.
                if (pct < 0f)
                {
                    // delayed start
                    try { fx.Go.SetActive(false); } catch { }
                    continue;
                }
                try
                {
                    if (!fx.Go.activeSelf) fx.Go.SetActive(true);
                    float inv = 1f - pct;
                    switch (fx.Kind)
                    {
                        // Spike: the color falls with the square of the remaining fraction, and it
                        // thins while growing up to 60% longer.
                        case 1:
                            FxMaterials.SetColor(fx.Mat, fx.BaseColor * (inv * inv), fx.Alpha);
                            fx.Go.transform.localScale = new Vector3(fx.BaseScale.x * inv, fx.BaseScale.y * (1f + 0.6f * pct), fx.BaseScale.z * inv);
                            break;
                        // Ring: widens by Grow (1.3 from Explode, so 2.3× at the end) while color
                        // and alpha fade linearly.
                        case 2:
                            FxMaterials.SetColor(fx.Mat, fx.BaseColor * inv, fx.Alpha * inv);
                            fx.Go.transform.localScale = new Vector3(fx.BaseScale.x * (1f + fx.Grow * pct), 1f, fx.BaseScale.z * (1f + fx.Grow * pct));
                            break;
                        // Shard: moves by Vel, and the velocity is damped by 1.5 × dt per frame
                        // (about 0.983 per frame at 90 fps). It also tumbles by Spin and swells
                        // 30%.
                        case 3:
                            fx.Go.transform.position += fx.Vel * dt;
                            fx.Vel *= Mathf.Clamp01(1f - 1.5f * dt);
                            fx.Go.transform.rotation = Quaternion.Euler(fx.Spin * dt) * fx.Go.transform.rotation;
                            fx.Go.transform.localScale = fx.BaseScale * (1f + 0.3f * pct);
                            FxMaterials.SetColor(fx.Mat, fx.BaseColor * inv, fx.Alpha * inv);
                            break;
                        // Ray: width collapses to nothing, length grows 30%, and color fades with
                        // the remaining fraction to the power 1.5.
                        case 4:
                            FxMaterials.SetColor(fx.Mat, fx.BaseColor * Mathf.Pow(inv, 1.5f), fx.Alpha);
                            fx.Go.transform.localScale = new Vector3(fx.BaseScale.x * inv, fx.BaseScale.y * (1f + 0.3f * pct), fx.BaseScale.z * inv);
                            break;
                        // Default (Flash): example size 0.4 with Grow 2 ends at 1.2, dimming with
                        // the square of the remaining fraction.
                        default:
                            FxMaterials.SetColor(fx.Mat, fx.BaseColor * (inv * inv), fx.Alpha);
                            fx.Go.transform.localScale = fx.BaseScale * (1f + fx.Grow * pct);
                            break;
                    }
                    // Light fades linearly, on the same schedule for every Kind.
                    if (fx.Light != null) fx.Light.intensity = fx.LightBase * inv;
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns the given material, else the renderer's per-object material, else null; callers
        /// use it when FxMaterials.New returned nothing.
        /// </summary>
        private static Material MatOf(GameObject go, Material m)
        {
            if (m != null) return m;
            try
            {
                Renderer r = go.GetComponent<Renderer>();
                return r != null ? r.material : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A sphere primitive with its collider removed, so effects never block casts or physics.
        /// </summary>
        private static GameObject MakeSphere(Material m)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "dalvanix_RailgunFx";
            StripCollider(go);
            ApplyMat(go, m);
            return go;
        }

        private static GameObject MakeCylinder(Material m)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.name = "dalvanix_RailgunBeamPart";
            StripCollider(go);
            ApplyMat(go, m);
            return go;
        }

        /// <summary>
        /// Object.Destroy is deferred to the end of the frame, so the collider is disabled first to
        /// keep it out of this frame's casts.
        /// </summary>
        private static void StripCollider(GameObject go)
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
        /// Assigns the material if given, and turns off shadow casting and receiving on the
        /// primitive's renderer.
        /// </summary>
        private static void ApplyMat(GameObject go, Material m)
        {
            try
            {
                Renderer r = go.GetComponent<Renderer>();
                if (r == null) return;
                if (m != null) r.material = m;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            catch { }
        }

        // ====================================================================
        // Audio
        // ====================================================================
        private static AudioSource MakeSource(GameObject host, AudioClip clip, float vol, float maxDist, bool loop)
        {
            // Returns null if there is no host or no clip, so callers check before Play.
            if (host == null || clip == null) return null;
            try
            {
                AudioSource src = host.AddComponent<AudioSource>();
                src.clip = clip;
                // Fully 3D with linear rolloff from 2 m to maxDist and no Doppler shift.
                src.spatialBlend = 1f;
                src.minDistance = 2f;
                src.maxDistance = maxDist;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.dopplerLevel = 0f;
                // Volume is set once here. Only the beam hums are changed afterwards (by
                // UpdateBeam and UpdateRemote).
                src.volume = Mathf.Clamp(Volume.Value, 0f, 2f) * vol;
                src.loop = loop;
                return src;
            }
            catch (Exception e)
            {
                Melon<DalvanixMod>.Logger.Error("railgun audio source: " + e);
                return null;
            }
        }

        /// <summary>
        /// Plays a clip from a temporary object at a position.
        /// </summary>
        private static void PlayOneShot(AudioClip clip, Vector3 at, float vol, float maxDist)
        {
            if (clip == null) return;
            try
            {
                GameObject go = new GameObject("dalvanix_RailgunSound");
                go.transform.position = at;
                AudioSource src = MakeSource(go, clip, vol, maxDist, false);
                if (src != null) src.Play();
                // The temporary object destroys itself 0.2 s after the clip ends.
                Object.Destroy(go, clip.length + 0.2f);
            }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("railgun sound: " + e); }
        }

        // Rising whine with a fifth above it and some noise.
        private static AudioClip GetChargeClip()
        {
            // Built on first use and then returned from the cache.
            if (_chargeClip != null) return _chargeClip;
            float len = 2.5f;
            // 2.5 s at 44100 Hz is 110250 samples.
            int n = (int)(Rate * len);
            float[] data = new float[n];
            double phase = 0d;
            double phase2 = 0d;
            // A fixed seed makes the noise identical every time the clip is built.
            System.Random rng = new System.Random(7);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float rise = Mathf.Clamp01(t / 1.2f);
                // Pitch rises quadratically over 1.2 s from 180 Hz to 1480 Hz; at 0.6 s it is 180
                // + 1300 × 0.25 = 505 Hz.
                double freq = 180f + 1300f * rise * rise;
                phase += Math.PI * 2.0 * freq / Rate;
                // Second voice at 1.5× the pitch (a fifth above) with ±6 Hz vibrato.
                phase2 += Math.PI * 2.0 * (freq * 1.5 + 6d * Math.Sin(t * 50f)) / Rate;
                // 0.15 s fade-in, with the level growing from 0.35 to 0.6 as the pitch rises.
                float env = Mathf.Clamp01(t / 0.15f) * (0.35f + 0.25f * rise);
                float s = (float)(Math.Sin(phase) * 0.6 + Math.Sin(phase2) * 0.25) + (float)(rng.NextDouble() * 2d - 1d) * 0.08f * rise;
                // Linear fade over the last 0.2 s (2.3–2.5 s) so the clip doesn't end with a
                // click.
                if (t > len - 0.2f) env *= (len - t) / 0.2f;
                data[i] = s * env;
            }
            _chargeClip = MakeClip("dalvanix_railgun_charge", data);
            return _chargeClip;
        }

        // Crack + falling zap + low boom + rumble.
        private static AudioClip GetFireClip()
        {
            // Built on first use and then returned from the cache.
            if (_fireClip != null) return _fireClip;
            float len = 1.8f;
            int n = (int)(Rate * len);
            float[] data = new float[n];
            System.Random rng = new System.Random(11);
            double boomPhase = 0d;
            double zapPhase = 0d;
            float rumble = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float noise = (float)(rng.NextDouble() * 2d - 1d);
                // Noise burst that drops to about 5% within 0.05 s.
                float crack = noise * Mathf.Exp(-t * 60f);
                // Zap pitch falls from 2540 Hz toward 140 Hz; by 0.25 s it is about 393 Hz.
                double zapFreq = 2400d * Math.Exp(-t * 9f) + 140d;
                zapPhase += Math.PI * 2.0 * zapFreq / Rate;
                float zap = (float)Math.Sin(zapPhase) * Mathf.Exp(-t * 5f) * 0.55f;
                // Boom pitch glides from 110 Hz toward 35 Hz while its level decays more slowly.
                double boomFreq = 75d * Math.Exp(-t * 2.5) + 35d;
                boomPhase += Math.PI * 2.0 * boomFreq / Rate;
                float boom = (float)Math.Sin(boomPhase) * Mathf.Exp(-t * 2.2f) * 0.9f;
                // One-pole low-pass of the same noise, giving a low rumble.
                rumble += (noise - rumble) * 0.04f;
                float low = rumble * Mathf.Exp(-t * 1.6f) * 2.2f;
                // The sum is clamped to the valid −1 to 1 sample range.
                data[i] = Mathf.Clamp((crack * 0.9f + zap + boom + low) * 0.8f, -1f, 1f);
            }
            _fireClip = MakeClip("dalvanix_railgun_fire", data);
            return _fireClip;
        }

        // One-second hum loop: saw + high tone + filtered noise, with a wobble.
        private static AudioClip GetLoopClip()
        {
            // Built on first use and then returned from the cache.
            if (_loopClip != null) return _loopClip;
            // Exactly one second of samples, so the loop length is one second.
            int n = Rate;
            float[] data = new float[n];
            System.Random rng = new System.Random(5);
            float noise = 0f;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                // A 90 Hz saw, a 720 Hz tone and a 12 Hz wobble all complete whole cycles in one
                // second, so those parts join at the loop point.
                double saw = 2d * (t * 90d % 1d) - 1d;
                double tone = Math.Sin(Math.PI * 2.0 * 720.0 * t) * 0.25;
                double wobble = 0.8 + 0.2 * Math.Sin(Math.PI * 2.0 * 12.0 * t);
                float r = (float)(rng.NextDouble() * 2d - 1d);
                // One-pole low-pass noise that adds hiss.
                noise += (r - noise) * 0.15f;
                data[i] = (float)((saw * 0.45 + tone + noise * 0.5) * wobble * 0.7);
            }
            _loopClip = MakeClip("dalvanix_railgun_loop", data);
            return _loopClip;
        }

        /// <summary>
        /// Builds a mono, non-streamed clip at Rate from the samples, or returns null and logs if
        /// creation fails.
        /// </summary>
        private static AudioClip MakeClip(string name, float[] data)
        {
            try
            {
                AudioClip clip = AudioClip.Create(name, data.Length, 1, Rate, false);
                clip.SetData(data, 0);
                // Keeps the generated clip from being unloaded as unused, since it is cached in a
                // static field.
                clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return clip;
            }
            catch (Exception e)
            {
                Melon<DalvanixMod>.Logger.Error("railgun audio clip: " + e);
                return null;
            }
        }

        // ====================================================================
        // Beam visual: a charge-time aim line, then crystal layers from the
        // muzzle to the end point, a muzzle dot and a glowing tip.
        // ====================================================================
        private class BeamVisual
        {
            /// <summary>
            /// The crystal mesh starts at 4% of full width at the muzzle; WidthAt uses the same
            /// value.
            /// </summary>
            private const float StartRatio = 0.04f;            // muzzle width of the taper (thin needle)
            /// <summary>
            /// Parent of the layers, aim line, muzzle and tip, so destroying it removes them all,
            /// including the hum source.
            /// </summary>
            public GameObject Root;
            private Layer[] _layers;
            private GameObject _aimLine;            // thin aim line before the burst
            private GameObject _muzzle;              // dot at the muzzle
            private GameObject _tip;                 // bright emitter at the end
            private Material _aimMat, _muzzleMat, _tipMat;
            private Light _tipLight, _muzzleLight;
            /// <summary>
            /// Used only for the aim line's flicker phase.
            /// </summary>
            private float _born;                   // time at creation
            /// <summary>
            /// Ensures the burst effects and fire sound happen only once, on the first frame after
            /// the aim line.
            /// </summary>
            private bool _exploded;
            /// <summary>
            /// Every 0.045 s a new random spin angle and a ±7% width jitter are chosen, giving the
            /// crackling look.
            /// </summary>
            private float _nextJitter;
            private float _spin;
            private float _jit = 1f;
            /// <summary>
            /// Generated once and shared by every beam, local and remote.
            /// </summary>
            private static Mesh _shellMesh, _bodyMesh, _coreMesh, _ringMesh;
            private static Mesh[] _shardMeshes;

            /// <summary>
            /// One crystal tube. WidthFactor scales the beam width, SpinMul scales the shared
            /// random spin (negative turns the other way), and Alpha is the base opacity.
            /// </summary>
            private class Layer
            {
                public GameObject Go;
                public Material Mat;
                public float WidthFactor;
                public Color Color;
                public float Alpha;
                public float SpinMul;
            }

            /// <summary>
            /// Builds all parts hidden or dark under a new root and spawns the star flash; Set
            /// drives everything after that.
            /// </summary>
            public BeamVisual(Vector3 origin, Vector3 dir)
            {
                _born = Time.time;
                Root = new GameObject("dalvanix_RailgunBeam");
                // Meshes are built on the first beam and reused afterwards.
                EnsureMeshes();
                // outer shell, body, bright inner core; each spins at its own rate
                _layers = new[]
                {
                    MakeLayer(_shellMesh, 1.25f, BeamColor * 1.1f, 0.33f, 1f),
                    MakeLayer(_bodyMesh,  1f,    BeamColor * 1.6f, 0.55f, -0.6f),
                    MakeLayer(_coreMesh,  0.5f,  Core * 3.2f,      1f,    0.35f),
                };
                _aimMat = FxMaterials.New();
                _muzzleMat = FxMaterials.New();
                _tipMat = FxMaterials.New();
                // Aim line stays a cylinder.
                _aimLine = MakeCylinder(_aimMat);
                _aimLine.transform.SetParent(Root.transform, false);
                // Each MatOf call keeps the created material, or falls back to the renderer's own
                // material.
                _aimMat = MatOf(_aimLine, _aimMat);
                _muzzle = MakeSphere(_muzzleMat);
                _muzzle.transform.SetParent(Root.transform, false);
                _muzzleMat = MatOf(_muzzle, _muzzleMat);
                _tip = MakeSphere(_tipMat);
                _tip.transform.SetParent(Root.transform, false);
                _tipMat = MatOf(_tip, _tipMat);
                try
                {
                    // Both lights are created together; the tip light starts dark and the muzzle
                    // light starts at 2.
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
                // The star flash plays once, at creation.
                StarFlash(origin, dir);
            }

            /// <summary>
            /// Creates a layer hidden until the beam bursts open; its material falls back to the
            /// renderer's own if none was created.
            /// </summary>
            private Layer MakeLayer(Mesh mesh, float factor, Color c, float alpha, float spinMul)
            {
                Layer l = new Layer { WidthFactor = factor, Color = c, Alpha = alpha, SpinMul = spinMul, Mat = FxMaterials.New() };
                l.Go = MakeMeshObject(mesh, l.Mat);
                l.Go.transform.SetParent(Root.transform, false);
                if (l.Mat == null) l.Mat = MatOf(l.Go, null);
                l.Go.SetActive(false);
                return l;
            }

            // Length over which the beam widens from StartRatio to full.
            internal static float TaperLength(float len) { return len * 0.5f; }
            /// <summary>
            /// Smoothstep from 4% to full width over taperLen. Example: pos 10 m with taperLen 40
            /// gives p 0.25, smoothstep about 0.156, width about 0.19.
            /// </summary>
            internal static float WidthAt(float pos, float taperLen)
            {
                // A near-zero taper length or a point past it is at full width.
                if (taperLen <= 0.01f || pos >= taperLen) return 1f;
                float p = Mathf.Clamp01(pos / taperLen);
                p = p * p * (3f - 2f * p);                      // smoothstep
                return Mathf.Lerp(StartRatio, 1f, p);
            }

            // el = seconds since fire, dur = configured beam time, maxW = full width.
            public void Set(Vector3 origin, Vector3 end, float el, float dur, float maxW)
            {
                // Does nothing after Destroy has cleared Root.
                if (Root == null) return;
                Vector3 seg = end - origin;
                // The length is floored at 0.05 m so the direction stays defined.
                float len = Mathf.Max(0.05f, seg.magnitude);
                Vector3 fdir = seg / len;
                // Every part is built along local +y, so this rotation lines them up with the
                // beam.
                Quaternion rot = Quaternion.FromToRotation(UnityEngine.Vector3.up, fdir);
                float age = Time.time - _born;
                // The same WidthProfile as damage, so what is seen matches the hit radius over
                // time.
                float f = Railgun.WidthProfile(el, dur);
                bool aiming = el < Railgun.AimTime;

                // Aim line only exists during the AimTime slice
                _aimLine.SetActive(aiming);
                // The aim line runs from origin to end and flickers ±35% around 4.5 cm wide.
                if (aiming)
                {
                    // The flicker uses time since creation, at 90 rad/s.
                    float aimWidth = 0.045f * (1f + 0.35f * Mathf.Sin(age * 90f));
                    Place(_aimLine, origin + fdir * (len * 0.5f), rot, aimWidth, len);
                    FxMaterials.SetColor(_aimMat, BeamColor * 2.4f, 1f);
                }

                // Explosion burst once, on the first frame after the aim line
                if (!aiming && !_exploded) { _exploded = true; Explode(origin, fdir, maxW, len); }

                // Jitter and spin are re-rolled here on a timer, independent of frame rate.
                if (Time.time >= _nextJitter)
                {
                    _nextJitter = Time.time + 0.045f;
                    _spin = Random.Range(0f, 360f);
                    _jit = Random.Range(0.93f, 1.07f);
                }

                // Actual width in meters. Example: f = 1 with maxW 5 gives 5 m, so shell 6.25 m,
                // body 5 m and core 2.5 m before jitter.
                float carry = f * maxW;
                // Layers and tip show only after the aim line and while the width exceeds 2 mm.
                bool cutterOn = !aiming && carry > 0.002f;
                // Thin beam gets more opaque so it stays readable
                float fade01 = 1f - Mathf.Clamp01(f / Railgun.EndFade);
                // fade01 is 0 while f ≥ 0.3 and rises toward 1 as f shrinks. At f = 0.035 it is
                // about 0.88, so the shell goes from 0.33 alpha to about 0.92.
                foreach (Layer l in _layers)
                {
                    l.Go.SetActive(cutterOn);
                    if (!cutterOn) continue;
                    // Mesh diameter is 1 at full taper, so x and z scale equal the width in
                    // meters.
                    float w = carry * l.WidthFactor * _jit;
                    // All layers start at the origin; local y spans 0 to 1, so a y scale of len
                    // reaches the end.
                    l.Go.transform.SetPositionAndRotation(origin, rot * Quaternion.Euler(0f, _spin * l.SpinMul, 0f));
                    l.Go.transform.localScale = new Vector3(w, len, w);
                    FxMaterials.SetColor(l.Mat, l.Color, Mathf.Lerp(l.Alpha, 1f, fade01));
                }

                // Muzzle dot + tip scale with the same profile
                float carryAmt = Mathf.Clamp01(f);
                _muzzle.transform.position = origin;
                // The muzzle dot is 0.12 m during the aim line, then 0.5 × width fraction ×
                // clamp(maxW / 5, 0.4, 3): 0.5 m at full width with maxW 5.
                _muzzle.transform.localScale = Vector3.one * (aiming ? 0.12f : 0.5f * carryAmt * Mathf.Clamp(maxW / 5f, 0.4f, 3f));
                FxMaterials.SetColor(_muzzleMat, Color.Lerp(BeamColor, Core, 0.6f) * 2f, 1f);
                _tip.SetActive(cutterOn);
                _tip.transform.position = end;
                // The tip sphere is 1.2 × the width: 6 m at width 5.
                _tip.transform.localScale = Vector3.one * (1.2f * carry);
                FxMaterials.SetColor(_tipMat, BeamColor * 1.5f, 0.6f);
                // Tip light range is at least 8 m, and 3 × the width when larger (15 m at width
                // 5).
                if (_tipLight != null) { _tipLight.intensity = 6f * carryAmt; _tipLight.range = Mathf.Max(8f, carry * 3f); }
                if (_muzzleLight != null) _muzzleLight.intensity = aiming ? 2f : 5f * carryAmt;
            }

            // Star of rays around the muzzle when the beam is created.
            private static void StarFlash(Vector3 at, Vector3 dir)
            {
                // One flash with a light, then 9 rays that share a 0.32 s life.
                float life = 0.32f;
                Flash(at, Core * 2.5f, 0.28f, life, 4f, 4f, 1f);
                try
                {
                    // Any vector perpendicular to dir works as the start of the rays; a vertical
                    // dir uses world right instead.
                    Vector3 right = Vector3.Cross(dir, Vector3.up);
                    if (right.sqrMagnitude < 0.0001f) right = Vector3.Cross(dir, Vector3.right);
                    right.Normalize();
                    // 8 rays around the beam axis, alternating long/short, plus one forward
                    for (int i = 0; i < 8; i++)
                    {
                        // Rays sit every 45° around the beam axis starting at 20°, alternating 3.4
                        // m and 1.3 m.
                        Vector3 d = Quaternion.AngleAxis(i * 45f + 20f, dir) * right;
                        float len = (i % 2 == 0) ? 3.4f : 1.3f;
                        Ray4(at, d, len, 0.050f, life);
                    }
                    // One extra ray along the beam itself.
                    Ray4(at, dir, 1.6f, 0.060f, life);
                }
                catch { }
            }

            // A ray from the muzzle that collapses in width - used by StarFlash.
            private static void Ray4(Vector3 at, Vector3 d, float len, float width, float life)
            {
                // Thin cylinder ray (Kind 4) that collapses in width over its life.
                Material m = FxMaterials.New();
                GameObject go = MakeCylinder(m);
                // Centered on the muzzle with height len, so the ray reaches len / 2 to each side
                // of it.
                go.transform.SetPositionAndRotation(at, Quaternion.FromToRotation(UnityEngine.Vector3.up, d));
                go.transform.localScale = new Vector3(width, len * 0.5f, width);
                Fx fx = new Fx { Go = go, Mat = MatOf(go, m), BaseColor = Core * 2.6f, Start = Time.time, Dur = life, BaseScale = go.transform.localScale, Kind = 4 };
                FxMaterials.SetColor(fx.Mat, fx.BaseColor, 1f);
                _fx.Add(fx);
            }

            private static void Explode(Vector3 origin, Vector3 dir, float maxW, float len)
            {
                // Runs once when the beam bursts open: fire sound, muzzle burst, a large flash,
                // four rings and fourteen shards.
                PlayOneShot(GetFireClip(), origin, 1f, 90f);
                MuzzleBurst(origin, dir);
                // Size factor g = maxW / 5 clamped to 0.3–3, so effects scale with beam width (g =
                // 1 at width 5).
                float g = Mathf.Clamp(maxW / 5f, 0.3f, 3f);
                // Flash 2 × g ahead of the muzzle; it lasts EndFade with a strong light.
                Flash(origin + dir * (2f * g), Core * 2f, 2.6f * g, Railgun.EndFade, 20f, 25f, 0.8f);
                float tl = TaperLength(len);
                try
                {
                    // Rings along the beam, staggered, expanding and fading
                    float[] dists = { 0.7f, 1.8f, 3.2f, 5f };
                    for (int i = 0; i < dists.Length; i++)
                    {
                        // Ring spacing scales with g but is capped at 60% of the beam length.
                        float d = Mathf.Min(dists[i] * g, len * 0.6f);
                        // The ring fits the tapered beam at its distance but is at least 0.8 × g
                        // wide. Example: width 5, len 80, d 0.7 gives a taper width of about 0.04,
                        // so 0.3 m, and 0.8 m is used.
                        float scale = Mathf.Max(0.8f * g, 1.45f * maxW * WidthAt(d, tl));
                        Material m = FxMaterials.New();
                        GameObject go = MakeMeshObject(_ringMesh, m);
                        go.transform.SetPositionAndRotation(origin + dir * d, Quaternion.FromToRotation(UnityEngine.Vector3.up, dir));
                        go.transform.localScale = new Vector3(scale, 1f, scale);
                        // Each ring starts 25 ms after the previous one and lives 50 ms longer;
                        // UpdateFx hides it until its start.
                        Fx fx = new Fx { Go = go, Mat = MatOf(go, m), BaseColor = Color.Lerp(BeamColor, Core, 0.35f) * 1.8f, Alpha = 0.7f, Start = Time.time + i * 0.025f, Dur = 0.5f + i * 0.05f, BaseScale = go.transform.localScale, Kind = 2, Grow = 1.3f };
                        FxMaterials.SetColor(fx.Mat, fx.BaseColor, fx.Alpha);
                        _fx.Add(fx);
                    }
                    // Shards flying out around the beam, tumbling
                    Vector3 right = Vector3.Cross(dir, Vector3.up);
                    if (right.sqrMagnitude < 0.0001f) right = Vector3.Cross(dir, Vector3.right);
                    right.Normalize();
                    for (int i = 0; i < 14; i++)
                    {
                        // Shards spawn between 0.8 m and min(14 × g, 70% of the length) along the
                        // beam.
                        float d = Random.Range(0.8f, Mathf.Min(14f * g, len * 0.7f));
                        float w = 0.5f * maxW * WidthAt(d, tl);
                        Vector3 outv = Quaternion.AngleAxis(Random.Range(0f, 360f), dir) * right;
                        Material m = FxMaterials.New();
                        GameObject go = MakeMeshObject(_shardMeshes[i % _shardMeshes.Length], m);
                        // Placed just outside the local taper width (0.6–1.1 × half-width) in a
                        // random direction around the axis.
                        go.transform.SetPositionAndRotation(origin + dir * d + outv * (w * Random.Range(0.6f, 1.1f)), Random.rotation);
                        float s = Random.Range(1.2f, 3.4f) * g;
                        go.transform.localScale = new Vector3(s, s, s);
                        // Flies outward at 8–22 × g m/s, with some forward or backward drift and a
                        // small upward component, and tumbles randomly.
                        Fx fx = new Fx
                        {
                            Go = go,
                            Mat = MatOf(go, m),
                            BaseColor = BeamColor * 1.5f,
                            Alpha = 0.45f,
                            Start = Time.time,
                            Dur = Random.Range(0.5f, 0.9f),
                            BaseScale = go.transform.localScale,
                            Kind = 3,
                            Vel = outv * Random.Range(8f, 22f) * g + dir * Random.Range(-2f, 8f) + UnityEngine.Vector3.up * Random.Range(0f, 4f),
                            Spin = Random.insideUnitSphere * 360f,
                        };
                        FxMaterials.SetColor(fx.Mat, fx.BaseColor, fx.Alpha);
                        _fx.Add(fx);
                    }
                }
                catch (Exception e) { Melon<DalvanixMod>.Logger.Error("railgun explode fx: " + e); }
            }

            /// <summary>
            /// Centers a cylinder between two points: a 2-unit-tall primitive with y scale len / 2
            /// spans len.
            /// </summary>
            private static void Place(GameObject g, Vector3 mid, Quaternion rot, float width, float len)
            {
                g.transform.SetPositionAndRotation(mid, rot);
                g.transform.localScale = new Vector3(width, len * 0.5f, width);
            }

            /// <summary>
            /// Destroying Root removes all child objects, but material instances survive their
            /// objects, so each is destroyed separately.
            /// </summary>
            public void Destroy()
            {
                try { if (Root != null) Object.Destroy(Root); } catch { }
                foreach (Layer l in _layers)
                    try { if (l.Mat != null) Object.Destroy(l.Mat); } catch { }
                foreach (Material m in new[] { _aimMat, _muzzleMat, _tipMat })
                    try { if (m != null) Object.Destroy(m); } catch { }
                Root = null;
            }

            /// <summary>
            /// Builds any missing mesh. The three crystal layers differ in seed, jaggedness and
            /// vertex count around the ring.
            /// </summary>
            private static void EnsureMeshes()
            {
                if (_shellMesh == null) _shellMesh = CrystalMesh(11, 0.50f, 12);
                if (_bodyMesh == null) _bodyMesh = CrystalMesh(23, 0.22f, 14);
                if (_coreMesh == null) _coreMesh = CrystalMesh(37, 0.08f, 12);
                if (_ringMesh == null) _ringMesh = RingMesh(5);
                // The shards are rebuilt if the array or its first mesh is missing.
                if (_shardMeshes == null || _shardMeshes.Length == 0 || _shardMeshes[0] == null)
                    _shardMeshes = new[] { ShardMesh(1), ShardMesh(2), ShardMesh(3) };
            }

            // Jagged tube along local +y (0 = muzzle, 1 = far end), tapered near the muzzle.
            private static Mesh CrystalMesh(int seed, float jag, int radial)
            {
                // A seeded generator makes each layer's shape the same on every build.
                System.Random rng = new System.Random(seed);
                List<float> ys = new List<float>();   // local y, 0 .. 1
                // 23 rings across the first half with t^1.4 spacing, denser at the muzzle. Ring 11
                // sits at about y 0.19.
                for (int i = 0; i <= 22; i++)
                {
                    float t = i / 22f;                // dense rings near the muzzle
                    float a = 0.5f * Mathf.Pow(t, 1.4f);
                    ys.Add(a);
                }
                // Ten more evenly spaced rings from y 0.55 to 1, giving 33 in all.
                for (int i = 1; i <= 10; i++)
                {
                    float t = i / 10f;                // far half
                    ys.Add(0.5f + 0.5f * t);
                }
                // One extra column repeats the first vertex, so the seam closes without gaps.
                int cols = radial + 1;
                Vector3[] v = new Vector3[ys.Count * cols];
                for (int yi = 0; yi < ys.Count; yi++)
                {
                    float y = ys[yi];
                    // The radius follows WidthAt with a taper over half the length, from 0.02 at y
                    // 0 to 0.5 from y 0.5 on, matching TaperLength.
                    float baseRadius = 0.5f * WidthAt(y, 0.5f);
                    // Rotates the whole ring by up to one segment, so the ridges don't line up
                    // along the tube.
                    float rotJitter = (float)rng.NextDouble() * 1f;  // per-ring rotation
                    for (int r = 0; r <= radial; r++)
                    {
                        int k = r % radial;
                        // The seam column copies column 0, which was filled on this row's first
                        // iteration.
                        if (r == radial) { v[yi * cols + r] = v[yi * cols + 0]; continue; }
                        // Each vertex angle is also shifted by up to ±0.3 of a segment.
                        float ring = ((k + (float)(rng.NextDouble() - 0.5) * 0.6f) + rotJitter) / radial * Mathf.PI * 2f;
                        // alternate points out and slightly in
                        float polarity = (k % 2 == 0) ? (float)rng.NextDouble() : -(float)rng.NextDouble() * 0.35f;
                        // Even vertices push out by up to jag and odd ones pull in by up to 0.35 ×
                        // jag. With the shell's 0.5 that is 1.5× to 0.825× the base radius.
                        float rad = baseRadius * (1f + jag * polarity);
                        v[yi * cols + r] = new Vector3(Mathf.Cos(ring) * rad, y, Mathf.Sin(ring) * rad);
                    }
                }
                List<int> tris = new List<int>();
                for (int yi = 0; yi < ys.Count - 1; yi++)
                    for (int r = 0; r < radial; r++)
                    {
                        // Two triangles per quad between ring yi and ring yi + 1.
                        int a = yi * cols + r, b = a + 1, c = a + cols, d = c + 1;
                        tris.Add(a); tris.Add(c); tris.Add(b);
                        tris.Add(b); tris.Add(c); tris.Add(d);
                    }
                return BuildMesh("dalvanix_RailCrystal" + seed, v, tris.ToArray());
            }

            // Flat ring in the XZ plane, axis along local +y.
            private static Mesh RingMesh(int seed)
            {
                // Seeded, so the ring's small radius wobble is the same on every build.
                System.Random rng = new System.Random(seed);
                // Alternating inner and outer vertices: 37 steps, the last at 360°, repeating the
                // first.
                Vector3[] v = new Vector3[74];                       // 2 * 37 vertices
                for (int k = 0; k <= 36; k++)
                {
                    float a = k / 36f * Mathf.PI * 2f;
                    // The outer radius varies by ±3% around 0.5.
                    float outer = 0.5f * (k == 36 ? 1f : 1f + 0.06f * (float)(rng.NextDouble() - 0.5));
                    // The closing vertex takes the first outer radius, so the ring joins without a
                    // step.
                    if (k == 36) outer = v[1].magnitude;
                    // Fixed inner radius of 0.4, giving a band 0.1 wide at scale 1.
                    v[k * 2] = new Vector3(Mathf.Cos(a) * 0.4f, 0f, Mathf.Sin(a) * 0.4f);
                    v[k * 2 + 1] = new Vector3(Mathf.Cos(a) * outer, 0f, Mathf.Sin(a) * outer);
                }
                List<int> tris = new List<int>();
                for (int k = 0; k < 36; k++)
                {
                    int i = k * 2, i2 = i + 1, i3 = i + 2, i4 = i + 3;
                    tris.Add(i); tris.Add(i3); tris.Add(i2);
                    tris.Add(i2); tris.Add(i3); tris.Add(i4);
                    tris.Add(i); tris.Add(i2); tris.Add(i3);         // back faces too, so
                    tris.Add(i2); tris.Add(i4); tris.Add(i3);         // the ring shows from both sides
                }
                return BuildMesh("dalvanix_RailRing", v, tris.ToArray());
            }

            // Small flat crystal shard
            private static Mesh ShardMesh(int seed)
            {
                // Seeds 1, 2 and 3 give 4, 3 and 4 outer points.
                System.Random rng = new System.Random(seed * 97);
                int n = 3 + seed % 2;
                Vector3[] v = new Vector3[n + 1];
                v[0] = UnityEngine.Vector3.zero;
                for (int i = 0; i < n; i++)
                {
                    float ang = (i + (float)(rng.NextDouble() - 0.5) * 0.5f) / n * Mathf.PI * 2f;
                    // Outer points sit 0.35–0.65 from the center with jittered angles.
                    float rad = 0.35f + 0.3f * (float)rng.NextDouble();
                    v[i + 1] = new Vector3(Mathf.Cos(ang) * rad, 0f, Mathf.Sin(ang) * rad);
                }
                List<int> tris = new List<int>();
                for (int i = 0; i < n; i++)
                {
                    // The modulo wraps the last edge back to the first outer point.
                    int a = i + 1, b = (i + 1) % n + 1;
                    tris.Add(0); tris.Add(a); tris.Add(b);
                    tris.Add(0); tris.Add(b); tris.Add(a);       // back faces too
                }
                return BuildMesh("dalvanix_RailShard" + seed, v, tris.ToArray());
            }

            /// <summary>
            /// Packs the vertices and triangles into a mesh with white vertex colors and computed
            /// normals and bounds.
            /// </summary>
            private static Mesh BuildMesh(string name, Vector3[] v, int[] tris)
            {
                Mesh m = new Mesh();
                m.name = name;
                m.vertices = v;
                Color[] c = new Color[v.Length];
                for (int i = 0; i < c.Length; i++) c[i] = Color.white;
                m.colors = c;
                m.triangles = tris;
                m.RecalculateNormals();
                m.RecalculateBounds();
                // Kept from being unloaded as unused, since the static fields reuse it across
                // levels.
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return m;
            }
        }
    }
}
