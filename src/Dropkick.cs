/*
 * Adds a kick to the player's rig, triggered by a tap of a bound controller button. In the air it
 * lunges forward and, if enabled, ragdolls the player into a held lying pose with straight legs;
 * on the ground it swings one leg forward with physics. Update polls input and releases timed
 * states, while FixedUpdate drives the pose, the swinging leg and the hit tests. Hits on AI
 * enemies fire impact, sound and dent effects, then hand damage, limpness, knockback and gravity
 * assist to FusionNpc.RunWhenOwned; hits on other players go to FusionDropkick. Kicks received
 * from other players arrive through OnHitByPlayer and are applied on the next physics tick.
 */
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Combat;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.VRMK;
using MelonLoader;
using System.Collections.Generic;
using UnityEngine;

namespace Dalvanix
{
    /// <summary>
    /// Nothing here runs on its own: Update, FixedUpdate and the level and menu hooks must be
    /// called from outside. Init must run before them, because the preference entries it creates
    /// are null until then and Update reads them.
    /// </summary>
    internal static class Dropkick
    {
        /// <summary>
        /// Category that holds every entry below; each menu callback saves it to file right after
        /// changing a value.
        /// </summary>
        internal static MelonPreferences_Category Cat;
        internal static MelonPreferences_Entry<bool> Enabled;
        internal static MelonPreferences_Entry<bool> LieDown;
        internal static MelonPreferences_Entry<bool> InstantLie;
        internal static MelonPreferences_Entry<float> Damage;
        internal static MelonPreferences_Entry<float> Knockback;
        internal static MelonPreferences_Entry<float> LungeSpeed;
        internal static MelonPreferences_Entry<float> PoseStrength;
        internal static MelonPreferences_Entry<float> LieAngle;
        internal static MelonPreferences_Entry<float> KickTime;
        internal static MelonPreferences_Entry<float> RagdollTime;
        internal static MelonPreferences_Entry<float> Cooldown;
        internal static MelonPreferences_Entry<bool> GravityAssist;
        internal static MelonPreferences_Entry<bool> PunchSound;
        internal static MelonPreferences_Entry<float> PunchVolume;
        /// <summary>
        /// Punch clips taken from the player's HandSFX and cached by GetPunchClips; cleared on
        /// level unload so the next level looks them up again.
        /// </summary>
        private static AudioClip[] _punchClips;
        /// <summary>
        /// Earliest Time.time at which the next punch sound may play; PlayPunch moves it 0.05 s
        /// ahead on each attempt.
        /// </summary>
        private static float _nextPunchSound;
        internal static MelonPreferences_Entry<bool> HitPlayers;
        internal static MelonPreferences_Entry<float> PlayerDamage;
        internal static MelonPreferences_Entry<bool> AllowHitOnMe;
        internal static MelonPreferences_Entry<bool> DebugLog;
        internal static MelonPreferences_Entry<bool> GroundKick;
        internal static MelonPreferences_Entry<bool> GroundKickLeft;
        internal static MelonPreferences_Entry<float> GroundKickTime;
        internal static MelonPreferences_Entry<float> GroundKickCooldown;
        internal static MelonPreferences_Entry<float> GroundKickHeight;
        /// <summary>
        /// Stored as the KickBind name; Init parses it back into _bind.
        /// </summary>
        internal static MelonPreferences_Entry<string> Bind;

        /// <summary>
        /// Longest press, in seconds, that still counts as a tap: pressed at 10.00 and released at
        /// 10.25 gives 0.25, so the kick starts; released at 10.40 it does not.
        /// </summary>
        private const float TapMaxSeconds = 0.30f;
        /// <summary>
        /// Radius of the sphere tested around the foot tip in CollectLegHits.
        /// </summary>
        private const float FootRadius = 0.22f;
        private const float ShinRadius = 0.15f;      // 정강이 캡슐 반지름
        private const float MaxReceivedRagdoll = 6f; // 받은 RagdollTime 상한
        /// <summary>
        /// Radius of the sphere placed 0.9 m ahead of the pelvis, which ProcessHits uses when no
        /// leg gives a hit volume.
        /// </summary>
        private const float FallbackRadius = 0.30f;
        /// <summary>
        /// Knockback default, which Init also writes over old saved values of 12 or 18.
        /// </summary>
        private const float NewDefaultKnockback = 5f;
        /// <summary>
        /// A dent receiver farther than this from the hit point is not used; FindDentReceiver
        /// compares squared distances against 0.35 squared, 0.1225.
        /// </summary>
        private const float DentSearchRadius = 0.35f;
        /// <summary>
        /// Gravity assist lasts at least this long even when RagdollTime is shorter or zero.
        /// </summary>
        private const float MinGravityAssistSeconds = 1.5f;

        /// <summary>
        /// Time before which TryStart refuses to begin any kick. Both kinds of kick share it, and
        /// CooldownEnd exposes it read-only.
        /// </summary>
        private static float _cooldownEnd;
        internal static float CooldownEnd => _cooldownEnd;
        /// <summary>
        /// True only during the airborne dropkick; the ground kick uses _groundKick instead.
        /// </summary>
        private static bool _kicking;
        private static float _kickStart;
        /// <summary>
        /// Flat, normalized facing chosen in TryStart. Both kinds of kick use it as the attack
        /// direction, the knockback direction and the offset of the hit volumes.
        /// </summary>
        private static Vector3 _kickDir;
        /// <summary>
        /// Set only when RagdollRig succeeded for a lying kick; EndPlayerRagdoll uses it to decide
        /// whether to stand the rig back up.
        /// </summary>
        private static bool _playerRagdolled;
        private static float _knockApplyAt = -1f;     // 받은 넉백 적용 예정 시각
        private static float _selfRagdollUntil = -1f; // 받은 넘어짐을 풀 예정 시각
        /// <summary>
        /// Parallel with _poseTargets: index i holds a body and the world rotation HoldPose turns
        /// it toward. Both are null outside a lying kick.
        /// </summary>
        private static UnityEngine.Rigidbody[] _poseRbs;
        private static Quaternion[] _poseTargets;
        private static Il2CppSLZ.Marrow.PhysLimb _legL;
        private static Il2CppSLZ.Marrow.PhysLimb _legR;
        /// <summary>
        /// Saved forceMultiplier of each leg; -1 means nothing was saved, so RestoreLegServos
        /// leaves that leg alone.
        /// </summary>
        private static float _legLForce = -1f;
        private static float _legRForce = -1f;
        /// <summary>
        /// Rig that was ragdolled, kept so standing up and calling KinematicLegs target that same
        /// rig rather than whatever DalvanixMod.GetPhysRig returns later.
        /// </summary>
        private static Il2CppSLZ.Marrow.PhysicsRig _ragdollRig;
        /// <summary>
        /// Set when SetupPose switched the legs to physical; EndPlayerRagdoll then calls
        /// KinematicLegs.
        /// </summary>
        private static bool _madeLegsPhysical;

        // 다른 플레이어에게 받은 킥
        private static bool _pendingHit;
        /// <summary>
        /// Latest received hit, written by OnHitByPlayer and consumed on the next FixedUpdate; a
        /// second hit arriving before that tick overwrites the first.
        /// </summary>
        private static Vector3 _pendingVel;
        private static float _pendingRagdoll;
        private static byte _pendingSender;
        /// <summary>
        /// Clamped velocity from the last received hit, added to the rig by ProcessHitByPlayer once
        /// _knockApplyAt passes.
        /// </summary>
        private static Vector3 _knockVel;

        // 지상 킥
        private static bool _groundKick;       // 지상 킥 진행 중
        /// <summary>
        /// Time the ground kick began; the leg aim and the 0.06 s hit delay are measured from it.
        /// </summary>
        private static float _gkStart;
        private static Il2CppSLZ.Marrow.PhysLimb _gkLeg;    // 킥하는 다리
        private static float _gkServo = -1f;   // 그 다리의 원래 forceMultiplier
        private static bool _gkMadePhysical;  // 킥 시작에 다리를 물리로 바꿨는지(끝날 때 되돌림)
        /// <summary>
        /// Rig the ground kick started on, which EndGroundKick prefers when calling KinematicLegs.
        /// </summary>
        private static Il2CppSLZ.Marrow.PhysicsRig _gkRig;
        private const float GroundKickMaxUpSpeed = 0.3f; // 킥 중 바디 위쪽 속도 상한(m/s) - 킥 반작용으로 붕 뜨던 것 완화
        /// <summary>
        /// Every Rigidbody of the rig except the kicking leg's upper, lower and end bodies;
        /// GroundKickHoldDown clamps their upward speed.
        /// </summary>
        private static UnityEngine.Rigidbody[] _gkBodyRbs;
        private static float _gkMaxVy;                   // 로그용 - 클램프 전 바디 최대 위쪽 속도
        private const float GroundKickExtend = 0.12f;    // 이 초 동안 아래에서 목표 방향으로 올라옴
        private const float GroundKickGain = 30f;        // 지상 킥 각속도 게인

        /// <summary>
        /// Active bind; the Bind entry holds its name for saving.
        /// </summary>
        private static KickBind _bind = KickBind.RightB_Tap;
        /// <summary>
        /// Times of the last thumbstick click on each hand, used only by BothSticksClick. The two
        /// sentinels differ by 10 s, so a reset pair can never pass the 0.25 s pairing test.
        /// </summary>
        private static float _leftStickDownTime = -10f;
        private static float _rightStickDownTime = -10f;
        private static float _bDownTime = -1f; // 버튼을 누른 시각. 안 눌렸으면 -1

        /// <summary>
        /// Native pointers of enemies and players already hit by the current kick, so each is hit
        /// at most once per kick; cleared when a kick starts and on level unload.
        /// </summary>
        private static readonly HashSet<System.IntPtr> _hitThisKick = new HashSet<System.IntPtr>();
        /// <summary>
        /// Enemies whose muscle weight is lowered; UpdateLimp restores them when their time runs
        /// out.
        /// </summary>
        private static readonly List<Limp> _limp = new List<Limp>();
        /// <summary>
        /// Enemies getting extra gravity, at most one entry per brain pointer; ApplyGravAssist
        /// serves them every physics tick.
        /// </summary>
        private static readonly List<GravAssist> _grav = new List<GravAssist>();

        /// <summary>
        /// One limp enemy: OrigMuscleWeight is the value saved before it was lowered to 0.02, and
        /// Until is the Time.time at which it is put back.
        /// </summary>
        private class Limp
        {
            public Il2CppSLZ.Marrow.PuppetMasta.PuppetMaster Pm;
            public AIBrain Brain;
            public float OrigMuscleWeight;
            public float Until;
        }

        /// <summary>
        /// Gravity assist for one enemy: the bodies that had gravity off at the moment of the hit,
        /// and the Time.time when the help stops.
        /// </summary>
        private class GravAssist
        {
            public System.IntPtr BrainPtr;
            public Rigidbody[] Rbs;
            public float Until;
        }

        /// <summary>
        /// True during either kind of kick.
        /// </summary>
        internal static bool IsKicking => _kicking || _groundKick;

        /// <summary>
        /// Writes only when the DebugLog entry is on, though callers still build the string.
        /// </summary>
        private static void Log(string s) { if (DebugLog.Value) Melon<DalvanixMod>.Logger.Msg("[dropkick] " + s); }

        /// <summary>
        /// Creates or loads every preference entry, parses the saved bind, migrates old knockback
        /// values, saves, and tries to register with FusionDropkick; Update retries that
        /// registration each frame.
        /// </summary>
        internal static void Init()
        {
            Cat = MelonPreferences.CreateCategory("dalvanixDropkick", "dalvanix TelleVo - Dropkick");
            Enabled = Cat.CreateEntry("Enabled", true, "Dropkick enabled", "In the air, tap the bound button (default B) to dropkick");
            LieDown = Cat.CreateEntry("LieDown", true, "Lie down", "Your body falls back (ragdoll) with feet forward while kicking");
            InstantLie = Cat.CreateEntry("InstantLie", true, "Instant lie down", "Snap the body into the lying pose the moment the kick starts");
            Damage = Cat.CreateEntry("Damage", 2f, "Damage", "Damage dealt to each enemy hit");
            Knockback = Cat.CreateEntry("Knockback", NewDefaultKnockback, "Knockback", "Velocity (m/s) added to enemies hit");
            LungeSpeed = Cat.CreateEntry("LungeSpeed", 7f, "Lunge speed", "Forward speed (m/s) added to you when kicking");
            PoseStrength = Cat.CreateEntry("PoseStrength", 20f, "Pose strength", "How strongly your body is held in the lying pose");
            LieAngle = Cat.CreateEntry("LieAngle", 15f, "Lie angle", "Degrees your head is raised above horizontal while lying (0 = flat)");
            KickTime = Cat.CreateEntry("KickTime", 0.9f, "Kick time", "Seconds the kick hits and you stay lying down");
            RagdollTime = Cat.CreateEntry("RagdollTime", 3f, "Ragdoll time", "Seconds enemies stay limp after being hit");
            Cooldown = Cat.CreateEntry("Cooldown", 1.5f, "Cooldown", "Seconds between dropkicks");
            GravityAssist = Cat.CreateEntry("GravityAssist", true, "Gravity assist",
                "Apply gravity to hit enemies while they are limp (fixes enemies floating away)");
            PunchSound = Cat.CreateEntry("PunchSound", true, "Punch sound",
                "Play the game's punch sound when the dropkick hits");
            PunchVolume = Cat.CreateEntry("PunchVolume", 1f, "Punch volume", "Volume of the punch sound (0~2)");
            HitPlayers = Cat.CreateEntry("HitPlayers", true, "Hit players (multi)",
                "Multiplayer: dropkick also hits other Fusion players");
            PlayerDamage = Cat.CreateEntry("PlayerDamagePercent", 25f, "Player damage (%)",
                "Damage dealt to other players, in % of their max health (follows the server's friendly-fire setting)");
            AllowHitOnMe = Cat.CreateEntry("AllowHitOnMe", true, "Players can dropkick me",
                "Multiplayer: get knocked back/knocked out when another player with this mod dropkicks you");
            GroundKick = Cat.CreateEntry("GroundKick", true, "Ground kick",
                "On the ground, the same button does a normal kick (no lying down)");
            GroundKickLeft = Cat.CreateEntry("GroundKickLeft", false, "Ground kick with left leg",
                "Kick with the left leg instead of the right");
            GroundKickTime = Cat.CreateEntry("GroundKickTime", 0.45f, "Ground kick time",
                "Seconds the leg stays out and can hit");
            GroundKickCooldown = Cat.CreateEntry("GroundKickCooldown", 0.5f, "Ground kick cooldown",
                "Seconds between ground kicks");
            GroundKickHeight = Cat.CreateEntry("GroundKickHeight", 0.2f, "Ground kick height",
                "How high the leg is raised: 0 = straight forward, 1 = straight up, negative = lower");
            DebugLog = Cat.CreateEntry("DebugLog", false, "Debug log",
                "Write debug info (dropkick hits, sword, multiplayer) to the MelonLoader log");

            Bind = Cat.CreateEntry("Bind", KickBind.RightB_Tap.ToString(), "Bind",
                "RightB_Tap, RightA_Tap, LeftY_Tap, LeftX_Tap, RightStickClick_Tap, LeftStickClick_Tap, BothSticksClick");
            // An unknown or misspelled saved name falls back to RightB_Tap, while the entry keeps
            // the bad text until the bind is changed.
            if (!System.Enum.TryParse(Bind.Value, out _bind)) _bind = KickBind.RightB_Tap;
            // 옛 설정 파일의 값(12, 18)이 그대로면 새 기본값(5)으로 마이그레이션
            if (Mathf.Approximately(Knockback.Value, 18f)
                || Mathf.Approximately(Knockback.Value, 12f))
                Knockback.Value = NewDefaultKnockback;
            // Saves at once so new entries and the migrated knockback reach the file.
            Cat.SaveToFile(false);
            FusionDropkick.TryRegister();
        }

        /// <summary>
        /// The quick menu's "Bind" row: the current bind's name, and a step to the next bind in
        /// declaration order that does what the menu's Bind callback does.
        /// </summary>
        internal static string EnumText() => _bind.ToString();

        /// <summary>
        /// Advances to the next KickBind in declaration order, wrapping from the last back to the
        /// first, then saves and swallows any save error. Clearing _bDownTime keeps a press begun
        /// on the old button from completing a tap on the new one.
        /// </summary>
        internal static void EnumNext()
        {
            var values = (KickBind[])System.Enum.GetValues(typeof(KickBind));
            _bind = values[(System.Array.IndexOf(values, _bind) + 1) % values.Length];
            Bind.Value = _bind.ToString();
            _bDownTime = -1f;
            try { Cat.SaveToFile(false); } catch { }
        }

        /// <summary>
        /// Builds the Dropkick page; every control writes its entry and saves at once. Slider
        /// values are rounded to 1 or 2 decimals so repeated steps such as 0.1 leave no long float
        /// tails. The slider limits bound only menu input; values loaded from the file are not
        /// checked here.
        /// </summary>
        internal static void BuildMenu(Page root)
        {
            Page p = root.CreatePage("Dropkick", Color.white);
            p.CreateBool("Dropkick enabled", Color.white, Enabled.Value, v => { Enabled.Value = v; Cat.SaveToFile(false); });
            p.CreateEnum("Bind", Color.yellow, _bind, v =>
            {
                // Same reset as EnumNext, so both paths leave _bind, the entry and the tap timer
                // in step.
                _bind = (KickBind)v;
                Bind.Value = _bind.ToString();
                _bDownTime = -1f;
                Cat.SaveToFile(false);
            });
            p.CreateBool("Lie down", Color.white, LieDown.Value, v => { LieDown.Value = v; Cat.SaveToFile(false); });
            p.CreateBool("Instant lie down", Color.white, InstantLie.Value, v => { InstantLie.Value = v; Cat.SaveToFile(false); });
            p.CreateFloat("Damage", Color.white, Damage.Value, 0.5f, 0f, 50f, v => { Damage.Value = (float)System.Math.Round(v, 1); Cat.SaveToFile(false); });
            p.CreateFloat("Knockback", Color.white, Knockback.Value, 1f, 0f, 60f, v => { Knockback.Value = (float)System.Math.Round(v, 1); Cat.SaveToFile(false); });
            p.CreateFloat("Lunge speed", Color.white, LungeSpeed.Value, 0.5f, 0f, 20f, v => { LungeSpeed.Value = (float)System.Math.Round(v, 1); Cat.SaveToFile(false); });
            p.CreateFloat("Pose strength", Color.white, PoseStrength.Value, 1f, 1f, 60f, v => { PoseStrength.Value = (float)System.Math.Round(v, 1); Cat.SaveToFile(false); });
            p.CreateFloat("Lie angle (deg)", Color.white, LieAngle.Value, 5f, -30f, 60f, v => { LieAngle.Value = (float)System.Math.Round(v, 1); Cat.SaveToFile(false); });
            p.CreateFloat("Kick time (sec)", Color.white, KickTime.Value, 0.1f, 0.2f, 3f, v => { KickTime.Value = (float)System.Math.Round(v, 2); Cat.SaveToFile(false); });
            p.CreateFloat("Ragdoll time (sec)", Color.white, RagdollTime.Value, 0.5f, 0f, 10f, v => { RagdollTime.Value = (float)System.Math.Round(v, 1); Cat.SaveToFile(false); });
            p.CreateFloat("Cooldown (sec)", Color.white, Cooldown.Value, 0.25f, 0f, 10f, v => { Cooldown.Value = (float)System.Math.Round(v, 2); Cat.SaveToFile(false); });
            p.CreateBool("Punch sound", Color.white, PunchSound.Value, v => { PunchSound.Value = v; Cat.SaveToFile(false); });
            p.CreateFloat("Punch volume", Color.white, PunchVolume.Value, 0.1f, 0f, 2f, v => { PunchVolume.Value = (float)System.Math.Round(v, 2); Cat.SaveToFile(false); });
            p.CreateBool("Hit players (multi)", Color.yellow, HitPlayers.Value, v => { HitPlayers.Value = v; Cat.SaveToFile(false); });
            p.CreateFloat("Player damage (%)", Color.yellow, PlayerDamage.Value, 5f, 0f, 100f, v => { PlayerDamage.Value = (float)System.Math.Round(v, 1); Cat.SaveToFile(false); });
            p.CreateBool("Players can dropkick me", Color.yellow, AllowHitOnMe.Value, v => { AllowHitOnMe.Value = v; Cat.SaveToFile(false); });
            p.CreateBool("Ground kick", Color.cyan, GroundKick.Value, v => { GroundKick.Value = v; Cat.SaveToFile(false); });
            p.CreateBool("Ground kick left leg", Color.cyan, GroundKickLeft.Value, v => { GroundKickLeft.Value = v; Cat.SaveToFile(false); });
            p.CreateFloat("Ground kick time (sec)", Color.cyan, GroundKickTime.Value, 0.05f, 0.2f, 1.5f, v => { GroundKickTime.Value = (float)System.Math.Round(v, 2); Cat.SaveToFile(false); });
            p.CreateFloat("Ground kick cooldown", Color.cyan, GroundKickCooldown.Value, 0.1f, 0f, 5f, v => { GroundKickCooldown.Value = (float)System.Math.Round(v, 2); Cat.SaveToFile(false); });
            p.CreateFloat("Ground kick height", Color.cyan, GroundKickHeight.Value, 0.05f, -0.5f, 1f, v => { GroundKickHeight.Value = (float)System.Math.Round(v, 2); Cat.SaveToFile(false); });
            p.CreateBool("Debug log", Color.gray, DebugLog.Value, v => { DebugLog.Value = v; Cat.SaveToFile(false); });
            p.CreateBool("Gravity assist", Color.white, GravityAssist.Value, v =>
            {
                GravityAssist.Value = v;
                // Turning assist off drops every pending entry now; ApplyGravAssist would also
                // drop them on its next tick.
                if (!v) _grav.Clear();
                Cat.SaveToFile(false);
            });
        }

        /// <summary>
        /// Clears per-level state: any ground kick ends without calling KinematicLegs, the air kick
        /// and ragdoll flags drop, the hit, limp and gravity lists empty, and the cached punch
        /// clips are forgotten so the next level searches its own rig.
        /// </summary>
        internal static void OnLevelUnloaded()
        {
            EndGroundKick(false);
            _kicking = false; _playerRagdolled = false; _ragdollRig = null;
            _hitThisKick.Clear(); _limp.Clear(); _grav.Clear();
            _bDownTime = -1f;
            _punchClips = null;
            _pendingHit = false;
            _knockApplyAt = -1f;
            _selfRagdollUntil = -1f;
        }

        /// <summary>킥과 그로 인한 넘어짐을 즉시 풂.</summary>
        internal static void ForceStandUp()
        {
            // Passing true lets EndGroundKick also call KinematicLegs if the ground kick made the
            // legs physical.
            EndGroundKick(true);
            _kicking = false;
            EndPlayerRagdoll();
        }

        /// <summary>
        /// Per-frame work. Releasing limp enemies and a timed received ragdoll runs even when the
        /// kick is disabled; after that the bound button is polled and TryStart is called on a tap
        /// or on a paired stick click.
        /// </summary>
        internal static void Update()
        {
            UpdateLimp();
            FusionDropkick.TryRegister();

            // 다른 플레이어에게 받은 넘어짐이 끝나면 일으켜 세움
            if (_selfRagdollUntil > 0f && Time.time >= _selfRagdollUntil)
            {
                _selfRagdollUntil = -1f;
                try
                {
                    var phys = DalvanixMod.GetPhysRig();
                    // If a lying dropkick has started during the received ragdoll, the rig is left
                    // as it is so EndPlayerRagdoll can stand it up when the kick ends.
                    if (phys != null && !(_kicking && _playerRagdolled)) phys.UnRagdollRig();
                }
                catch { }
            }

            // Input is read only while enabled; a controller lookup that throws skips the rest of
            // this frame.
            if (!Enabled.Value) return;
            BaseController right = null, left = null;
            try { right = Player.RightController; left = Player.LeftController; }
            catch { return; }

            // Both sticks must be clicked within 0.25 s of each other, and the check passes only
            // in the 0.05 s after the later click: left at 5.00 and right at 5.20 starts a kick on
            // the frame at 5.20.
            if (_bind == KickBind.BothSticksClick)
            {
                if (left == null || right == null) return;
                if (left.GetThumbStickDown()) _leftStickDownTime = Time.time;
                if (right.GetThumbStickDown()) _rightStickDownTime = Time.time;
                if (Mathf.Abs(_leftStickDownTime - _rightStickDownTime) <= 0.25f &&
                    Time.time - Mathf.Max(_leftStickDownTime, _rightStickDownTime) < 0.05f)
                {
                    // Resets both times to different sentinels so the same pair cannot fire again
                    // on the next frame.
                    _leftStickDownTime = -10f; _rightStickDownTime = -20f;
                    TryStart();
                }
                return;
            }
            // Left-hand binds read the left controller; every other bind reads the right one.
            var ctl = (_bind == KickBind.LeftY_Tap || _bind == KickBind.LeftX_Tap || _bind == KickBind.LeftStickClick_Tap)
                ? left : right;
            if (ctl == null) return;

            // 누른 뒤 짧게 떼면(탭) 킥
            bool pressed, released;
            // LeftX_Tap shares the A-button calls and LeftY_Tap falls through to the B-button
            // calls, both on the left controller.
            switch (_bind)
            {
                case KickBind.RightA_Tap:
                case KickBind.LeftX_Tap:
                    pressed = ctl.GetAButtonDown(); released = ctl.GetAButtonUp(); break;
                case KickBind.RightStickClick_Tap:
                case KickBind.LeftStickClick_Tap:
                    pressed = ctl.GetThumbStickDown(); released = ctl.GetThumbStickUp(); break;
                default:
                    pressed = ctl.GetBButtonDown(); released = ctl.GetBButtonUp(); break;
            }
            // _bDownTime is -1 when no press is pending, so a release with no recorded press is
            // not a tap.
            if (pressed) _bDownTime = Time.time;
            if (released)
            {
                bool tap = _bDownTime >= 0f && Time.time - _bDownTime <= TapMaxSeconds;
                _bDownTime = -1f;
                if (tap) TryStart();
            }
        }

        /// <summary>
        /// Starts a kick if none is running and the cooldown has passed. The player must be on a
        /// target avatar with a rig and pelvis. A grounded player gets the ground kick, if it is
        /// enabled; an airborne one gets the dropkick with lunge and optional lying pose.
        /// </summary>
        private static void TryStart()
        {
            // Either kind of kick blocks a new one, and the shared cooldown blocks both.
            if (_kicking || _groundKick || Time.time < _cooldownEnd) return;
            Il2CppSLZ.VRMK.Avatar av = null;
            try { av = Player.Avatar; } catch { }
            // The kick only runs for avatars that DalvanixMod.IsTarget accepts.
            if (!DalvanixMod.IsTarget(av)) return;

            var phys = DalvanixMod.GetPhysRig();
            if (phys == null || phys.m_pelvis == null) return;

            // If reading the grounded flag throws, the player counts as grounded and gets the
            // ground kick; a null physG counts as airborne.
            bool grounded = true;
            try { grounded = phys.physG != null && phys.physG.isGrounded; }
            catch { }

            // 가로 방향: 머리가 보는 쪽(없으면 골반 앞)
            Vector3 fwd = Vector3.zero;
            try { fwd = BoneLib.Player.Head.forward; } catch { }
            fwd.y = 0f;
            // Looking almost straight up or down leaves a flattened vector shorter than 0.1, so
            // the pelvis forward is used; if that is also short, no kick starts.
            if (fwd.sqrMagnitude < 0.01f)
            {
                fwd = phys.m_pelvis.forward;
                fwd.y = 0f;
            }
            if (fwd.sqrMagnitude < 0.01f) return;
            fwd.Normalize();

            if (grounded)
            {
                // A ground tap with GroundKick off does nothing and sets no cooldown.
                if (GroundKick.Value) StartGroundKick(phys, fwd);
                return;
            }

            _kickDir = fwd;
            _kicking = true;
            _kickStart = Time.time;
            // The cooldown covers the kick itself plus Cooldown: with Cooldown 1.5 and KickTime
            // 0.9, the next kick is possible 2.4 s after this one starts.
            _cooldownEnd = Time.time + Mathf.Max(0f, Cooldown.Value) + KickTime.Value;
            _hitThisKick.Clear();

            if (LieDown.Value)
            {
                try { phys.RagdollRig(); _playerRagdolled = true; _ragdollRig = phys; }
                catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("dropkick ragdoll player: " + ex); }
            }

            // Pose setup runs only when RagdollRig succeeded; a failed ragdoll gives a plain
            // lunging kick that FixedUpdate ends on landing.
            if (_playerRagdolled) SetupPose(phys, fwd);

            // 앞으로 돌진
            try
            {
                // With LungeSpeed 7, each non-kinematic body gains 7 m/s along the facing plus 1
                // m/s upward, added to its current velocity.
                Vector3 boost = fwd * LungeSpeed.Value + Vector3.up * 1f;
                foreach (var rb in phys.GetComponentsInChildren<Rigidbody>())
                {
                    if (rb == null || rb.isKinematic) continue;
                    rb.velocity += boost;
                }
            }
            catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("dropkick lunge: " + ex); }

            Log("start dir=" + _kickDir + " lieDown=" + _playerRagdolled);
        }

        /// <summary>t가 parent 아래(자식)에 있는지</summary>
        private static bool IsUnder(Transform t, Transform parent)
        {
            // A null parent gives false, and any exception from the native call also counts as not
            // under the parent.
            try { return parent != null && t != null && t.IsChildOf(parent); }
            catch { return false; }
        }

        /// <summary>
        /// Builds the lying pose for an airborne kick. pose rotates an upright frame facing dir
        /// into one lying on its back, with the head toward -dir and raised by LieAngle. Bodies are
        /// snapped into that pose now if InstantLie is on; otherwise HoldPose turns them toward it.
        /// Leg targets are then replaced so the legs point along the kick, and leg servos are
        /// zeroed and saved for RestoreLegServos.
        /// </summary>
        private static void SetupPose(PhysicsRig phys, Vector3 dir)
        {
            _madeLegsPhysical = false;
            try
            {
                // 다리가 키네마틱이면 물리로 바꿈(끝날 때 되돌림)
                if ((phys.legLf != null && phys.legLf.rbUpper != null && phys.legLf.rbUpper.isKinematic)
                    || (phys.legRt != null && phys.legRt.rbUpper != null && phys.legRt.rbUpper.isKinematic))
                {
                    // The switch happens before the lists below are gathered, and those lists skip
                    // kinematic bodies.
                    phys.PhysicalLegs();
                    _madeLegsPhysical = true;
                }
            }
            catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("dropkick physical legs: " + ex); }

            try
            {
                Quaternion currentLook = Quaternion.LookRotation(dir, Vector3.up);
                // With LieAngle 15 the lift is 0.262 rad, so the head direction is about 0.966 of
                // -dir plus 0.259 up; 0 lies flat and negative values tip the head below
                // horizontal.
                float lift = LieAngle.Value * Mathf.Deg2Rad;
                Vector3 lieLook = -dir * Mathf.Cos(lift) + Vector3.up * Mathf.Sin(lift);
                Vector3 lieDir = lieLook.normalized;
                // Up of the lying frame: world up with its part along lieDir removed, so it is
                // perpendicular to the head direction.
                Vector3 lieUp = (Vector3.up - lieDir * Vector3.Dot(Vector3.up, lieDir)).normalized;
                // Inverse(currentLook) removes the upright facing, and LookRotation(lieUp, lieDir)
                // puts forward along lieUp and up along lieDir, so pose maps a body's upright axes
                // onto the lying ones.
                var pose = Quaternion.LookRotation(lieUp, lieDir) * Quaternion.Inverse(currentLook);

                // 손 아래 Rigidbody는 건드리지 않음
                Transform handL = null, handR = null;
                try { if (phys.leftHand != null) handL = phys.leftHand.transform; } catch { }
                try { if (phys.rightHand != null) handR = phys.rightHand.transform; } catch { }
                // 즉시 눕기: 골반을 기준으로 몸 전체를 눕힌 자세로 옮김
                if (InstantLie.Value)
                {
                    int snapped = 0;
                    try
                    {
                        // Each body is turned about the pelvis position by pose, moving both its
                        // position and its rotation; the Rigidbody and its Transform are both set,
                        // and spin is cleared.
                        Vector3 anchor0 = phys.m_pelvis.position;
                        foreach (var rb in phys.GetComponentsInChildren<Rigidbody>())
                        {
                            if (rb == null || rb.isKinematic) continue;
                            if (IsUnder(rb.transform, handL) || IsUnder(rb.transform, handR)) continue;
                            Vector3 p = anchor0 + pose * (rb.position - anchor0);
                            Quaternion q = pose * rb.rotation;
                            rb.position = p;
                            rb.rotation = q;
                            rb.transform.SetPositionAndRotation(p, q);
                            rb.angularVelocity = Vector3.zero;
                            snapped++;
                        }
                    }
                    catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("dropkick instant lie: " + ex); }
                    Log("instant lie snapped=" + snapped);
                }
                var rbs = new System.Collections.Generic.List<Rigidbody>();
                var targets = new System.Collections.Generic.List<Quaternion>();
                foreach (var rb in phys.GetComponentsInChildren<Rigidbody>())
                {
                    if (rb == null || rb.isKinematic) continue;
                    if (IsUnder(rb.transform, handL) || IsUnder(rb.transform, handR)) continue;
                    rbs.Add(rb);
                    // With InstantLie the bodies already hold the lying rotation, so that rotation
                    // is the target; otherwise the target is pose applied to the current rotation.
                    targets.Add(InstantLie.Value ? rb.rotation : pose * rb.rotation);
                }
                // -lieDir points forward along dir and down by LieAngle, so the legs aim away from
                // the head.
                Vector3 kickWorld = -lieDir;
                string legDbg = "";
                try { legDbg += "L:" + StraightenLeg(phys.legLf, kickWorld, rbs, targets); }
                catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("dropkick leg L: " + ex); }
                try { legDbg += " R:" + StraightenLeg(phys.legRt, kickWorld, rbs, targets); }
                catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("dropkick leg R: " + ex); }
                // 다리 서보를 꺼서 자세 보정을 밀어내지 않게 함(끝날 때 복원)
                try
                {
                    _legL = phys.legLf;
                    _legR = phys.legRt;
                    // Each leg's old multiplier is saved before it is zeroed; a missing leg keeps
                    // the -1 sentinel.
                    if (_legL != null) { _legLForce = _legL.forceMultiplier; _legL.forceMultiplier = 0f; }
                    if (_legR != null) { _legRForce = _legR.forceMultiplier; _legR.forceMultiplier = 0f; }
                    legDbg += " servoL=" + _legLForce.ToString("0.##") + " servoR=" + _legRForce.ToString("0.##");
                }
                catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("dropkick leg servo: " + ex); }
                Log("pose rbs=" + rbs.Count + " madePhysical=" + _madeLegsPhysical + " " + legDbg);
                // The arrays are published last; if anything above throws, the catch leaves both
                // null and HoldPose skips this kick.
                _poseRbs = rbs.ToArray();
                _poseTargets = targets.ToArray();
            }
            catch (System.Exception ex) { _poseRbs = null; _poseTargets = null; Melon<DalvanixMod>.Logger.Error("dropkick pose setup: " + ex); }
        }

        /// <summary>
        /// Replaces the target of rb if it is already listed, matching by Pointer, or else appends
        /// rb with its target, so the two lists always stay the same length.
        /// </summary>
        private static void SetTarget(System.Collections.Generic.List<Rigidbody> rbs,
            System.Collections.Generic.List<Quaternion> tg, Rigidbody rb, Quaternion target)
        {
            if (rb == null) return;
            int i = rbs.FindIndex(x => x != null && x.Pointer == rb.Pointer);
            if (i >= 0) tg[i] = target; else { rbs.Add(rb); tg.Add(target); }
        }

        /// <summary>
        /// Sets world-rotation targets that swing the thigh axis (upper to lower body) and the shin
        /// axis (lower to end body) onto legDir. Shin and foot share one rotation, so the foot
        /// keeps its angle to the shin. Returns a debug text showing which bodies exist; without an
        /// upper or lower body it sets nothing.
        /// </summary>
        private static string StraightenLeg(Il2CppSLZ.Marrow.PhysLimb leg, Vector3 legDir,
            System.Collections.Generic.List<Rigidbody> rbs, System.Collections.Generic.List<Quaternion> tg)
        {
            if (leg == null) return "noLeg";
            Rigidbody up = leg.rbUpper, low = leg.rbLower, end = leg.rbEnd;
            string dbg = "up=" + (up != null) + "/k=" + (up != null && up.isKinematic)
                + " low=" + (low != null) + " end=" + (end != null);
            if (up == null || low == null) return dbg;
            // 허벅지 방향을 legDir로
            Vector3 axUp = low.position - up.position;
            // A near-zero axis has no direction, so that segment keeps its current target.
            if (axUp.sqrMagnitude > 1e-6f)
                SetTarget(rbs, tg, up, Quaternion.FromToRotation(axUp.normalized, legDir) * up.rotation);
            // 정강이와 발도 legDir로
            if (end != null)
            {
                Vector3 axLow = end.position - low.position;
                if (axLow.sqrMagnitude > 1e-6f)
                {
                    var q = Quaternion.FromToRotation(axLow.normalized, legDir);
                    SetTarget(rbs, tg, low, q * low.rotation);
                    SetTarget(rbs, tg, end, q * end.rotation);
                }
            }
            return dbg;
        }

        /// <summary>시작 때 0으로 내린 다리 서보 값을 복구.</summary>
        private static void RestoreLegServos()
        {
            try { if (_legL != null && _legLForce >= 0f) _legL.forceMultiplier = _legLForce; } catch { }
            try { if (_legR != null && _legRForce >= 0f) _legR.forceMultiplier = _legRForce; } catch { }
            // The fields are reset so a second call changes nothing.
            _legL = null; _legR = null; _legLForce = -1f; _legRForce = -1f;
        }

        /// <summary>
        /// 눕기 자세 유지: 각 Rigidbody를 목표 회전으로 돌리고 속도는 몸 평균 쪽으로 맞춤.
        /// </summary>
        private static void HoldPose()
        {
            if (_poseRbs == null || _poseRbs.Length == 0) return;
            // Strength is at least 1. A body 30° off its target with strength 20 gets 30 × 0.01745
            // × 20 ≈ 10.5 rad/s about the error axis, capped at 50 rad/s.
            float correctorStrength = Mathf.Max(1f, PoseStrength.Value);
            Vector3 avgVel = Vector3.zero;
            int vn = 0;
            // The average includes kinematic bodies, though only non-kinematic ones are changed
            // below.
            for (int i = 0; i < _poseRbs.Length; i++)
            {
                Rigidbody rb = _poseRbs[i];
                if (rb == null) continue;
                avgVel += rb.velocity;
                vn++;
            }
            // If every listed body is gone, nothing is applied this tick.
            if (vn == 0) return;
            avgVel /= vn;
            for (int i = 0; i < _poseRbs.Length; i++)
            {
                Rigidbody rb = _poseRbs[i];
                if (rb == null || rb.isKinematic) continue;
                // The error is the target times the inverse of the current world rotation, which
                // is the turn still needed in world space.
                Quaternion targetErr = _poseTargets[i] * Quaternion.Inverse(rb.rotation);
                targetErr.ToAngleAxis(out float ang, out Vector3 axis);
                if (float.IsNaN(axis.x) || axis.sqrMagnitude < 1e-6f) continue;
                // ToAngleAxis gives 0 to 360 degrees; values above 180 become negative so the body
                // turns the shorter way.
                if (ang > 180f) ang -= 360f;
                Vector3 w = axis * (ang * Mathf.Deg2Rad * correctorStrength);
                if (w.magnitude > 50f) w = w.normalized * 50f;
                rb.angularVelocity = w;
                // Each tick moves the velocity halfway to the average, so 4 m/s against an average
                // of 2 becomes 3 and the parts move together.
                rb.velocity = Vector3.Lerp(rb.velocity, avgVel, 0.5f);
            }
        }

        /// <summary>
        /// Ends the lying pose. It clears the pose arrays and restores the leg servos even if no
        /// ragdoll happened. Only if the player was ragdolled does it stand the rig up and, when
        /// SetupPose made the legs physical, call KinematicLegs; both steps prefer the stored
        /// _ragdollRig.
        /// </summary>
        private static void EndPlayerRagdoll()
        {
            _poseRbs = null; _poseTargets = null;
            RestoreLegServos();
            if (!_playerRagdolled) return;
            _playerRagdolled = false;
            try
            {
                var phys = _ragdollRig != null ? _ragdollRig : DalvanixMod.GetPhysRig();
                if (phys != null) phys.UnRagdollRig();
            }
            catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("dropkick stand up: " + ex); }
            if (_madeLegsPhysical)
            {
                try
                {
                    var phys = _ragdollRig != null ? _ragdollRig : DalvanixMod.GetPhysRig();
                    if (phys != null) phys.KinematicLegs();
                }
                catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("dropkick kinematic legs: " + ex); }
                _madeLegsPhysical = false;
            }
            _ragdollRig = null;
        }

        /// <summary>
        /// Physics-tick work. Gravity assist and received hits are processed every tick; after
        /// that, a running ground kick takes the rest of the tick. Otherwise an air kick ends when
        /// the rig is gone or KickTime has passed, a non-lying kick also ends on landing, and the
        /// lying pose is held before the hit tests.
        /// </summary>
        internal static void FixedUpdate()
        {
            ApplyGravAssist();
            ProcessHitByPlayer();
            if (_groundKick) { GroundKickFixed(); return; }
            if (!_kicking) return;

            var phys = DalvanixMod.GetPhysRig();
            // A lost rig ends the kick, and standing up then uses the stored rig if there is one.
            if (phys == null || phys.m_pelvis == null) { _kicking = false; EndPlayerRagdoll(); return; }
            float t = Time.time - _kickStart;
            // KickTime counts from the tap: with 0.9, the pose and hit tests stop 0.9 s after it.
            if (t > KickTime.Value) { _kicking = false; EndPlayerRagdoll(); return; }

            // 눕지 않는 킥은 착지하면 끝
            if (!_playerRagdolled)
            {
                bool grounded = false;
                try { grounded = phys.physG != null && phys.physG.isGrounded; }
                catch { }
                // Landing within the first 0.15 s does not end the kick; this path has no ragdoll
                // to undo.
                if (grounded && t > 0.15f) { _kicking = false; return; }
            }

            if (_playerRagdolled) HoldPose();

            // A null leg means both legs are tested.
            ProcessHits(phys, null);
        }

        // =========================== 지상 킥 ===========================

        private static void StartGroundKick(Il2CppSLZ.Marrow.PhysicsRig phys, Vector3 dir)
        {
            // Starts a one-leg ground kick. It picks the leg from GroundKickLeft, sets the
            // cooldown, makes the legs physical if that upper leg is kinematic, zeroes the leg's
            // servo (-1 if that throws, so nothing is restored), and gathers the other bodies for
            // the upward-speed clamp. Without a leg that has upper and lower bodies it logs and
            // returns with no cooldown.
            Il2CppSLZ.Marrow.PhysLimb leg = null;
            try { leg = GroundKickLeft.Value ? phys.legLf : phys.legRt; }
            catch { }
            if (leg == null || leg.rbUpper == null || leg.rbLower == null)
            {
                Log("ground kick: leg not found");
                return;
            }
            _kickDir = dir;
            _groundKick = true;
            _gkStart = Time.time;
            _gkLeg = leg;
            _gkRig = phys;
            _hitThisKick.Clear();
            // Kick time is at least 0.2 s: with GroundKickTime 0.45 and GroundKickCooldown 0.5,
            // the next kick is possible 0.95 s after this one starts.
            _cooldownEnd = Time.time + Mathf.Max(0.2f, GroundKickTime.Value) + Mathf.Max(0f, GroundKickCooldown.Value);

            _gkMadePhysical = false;
            try
            {
                // Only the kicking leg's upper body is checked here, while SetupPose checks both
                // legs.
                if (leg.rbUpper.isKinematic)
                {
                    phys.PhysicalLegs();
                    _gkMadePhysical = true;
                }
            }
            catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("ground kick physical legs: " + ex); }

            // 킥하는 다리의 서보를 꺼서 로코가 다리를 되돌리지 않게 함
            try { _gkServo = leg.forceMultiplier; leg.forceMultiplier = 0f; }
            catch { _gkServo = -1f; }

            // 킥하는 다리를 뺀 몸의 Rigidbody(위쪽 속도 제한용)
            _gkBodyRbs = null;
            _gkMaxVy = 0f;
            try
            {
                // The kicking leg's bodies are told apart by Pointer; a missing end body uses
                // IntPtr.Zero.
                System.IntPtr upPtr = leg.rbUpper.Pointer;
                System.IntPtr lowPtr = leg.rbLower.Pointer;
                System.IntPtr endPtr = leg.rbEnd != null ? leg.rbEnd.Pointer : System.IntPtr.Zero;
                var all = phys.GetComponentsInChildren<Rigidbody>();
                var body = new List<Rigidbody>();
                for (int i = 0; i < all.Length; i++)
                {
                    Rigidbody rb = all[i];
                    if (rb == null) continue;
                    System.IntPtr ptr = rb.Pointer;
                    if (ptr == upPtr || ptr == lowPtr || ptr == endPtr) continue;
                    body.Add(rb);
                }
                _gkBodyRbs = body.ToArray();
            }
            catch (System.Exception ex) { _gkBodyRbs = null; Melon<DalvanixMod>.Logger.Error("ground kick body rbs: " + ex); }

            Log("ground kick start leg=" + (GroundKickLeft.Value ? "L" : "R") + " madePhysical=" + _gkMadePhysical
                + " servo=" + _gkServo.ToString("0.##"));
        }

        /// <summary>
        /// Runs each physics tick of a ground kick. It ends the kick once its time passes or the
        /// rig, the leg or the leg's bodies are gone. Otherwise it sets angular velocities that
        /// swing the leg toward the aim, clamps the body's rise, and after 0.06 s tests hits for
        /// this leg only.
        /// </summary>
        private static void GroundKickFixed()
        {
            float t = Time.time - _gkStart;
            var phys = DalvanixMod.GetPhysRig();
            var leg = _gkLeg;
            // Uses the same 0.2 s floor as the cooldown in StartGroundKick.
            if (phys == null || leg == null || t > Mathf.Max(0.2f, GroundKickTime.Value)) { EndGroundKick(true); return; }

            Rigidbody up = null, low = null, end = null;
            try { up = leg.rbUpper; low = leg.rbLower; end = leg.rbEnd; }
            catch { }
            if (up == null || low == null) { EndGroundKick(true); return; }

            // 목표 방향: 킥 방향 + 높이. 처음엔 아래에서 목표로 부드럽게 올라옴
            float height = Mathf.Clamp(GroundKickHeight.Value, -0.5f, 1f);
            // Height is clamped to -0.5..1 and added to the flat kick direction; 0.2 tilts the
            // goal about 11° upward.
            Vector3 goal = (_kickDir + Vector3.up * height).normalized;
            // Smoothstep over GroundKickExtend: at t = 0.06 s, s is 0.5 and stays 0.5 after
            // easing, so the aim is halfway along the arc from straight down to the goal; from
            // 0.12 s on it is the goal itself.
            float s = Mathf.Clamp01(t / GroundKickExtend);
            s = s * s * (3f - 2f * s);
            Vector3 aim = Vector3.Slerp(Vector3.down, goal, s).normalized;

            try
            {
                Vector3 wUp = TurnToward(low.position - up.position, aim);
                up.angularVelocity = wUp;
                // Shin and foot share one angular velocity taken from the shin axis; without a
                // foot body the shin reuses the thigh's.
                Vector3 wLow = wUp;
                if (end != null) wLow = TurnToward(end.position - low.position, aim);
                low.angularVelocity = wLow;
                if (end != null) end.angularVelocity = wLow;
            }
            catch { }

            GroundKickHoldDown();
            // Hits start at 0.06 s, when the aim is already halfway up.
            if (t >= 0.06f) ProcessHits(phys, leg);
        }

        /// <summary>킥 반작용으로 몸이 뜨지 않게 바디의 위쪽 속도를 제한.</summary>
        private static void GroundKickHoldDown()
        {
            var rbs = _gkBodyRbs;
            if (rbs == null) return;
            for (int i = 0; i < rbs.Length; i++)
            {
                Rigidbody rb = rbs[i];
                if (rb == null || rb.isKinematic) continue;
                Vector3 v = rb.velocity;
                // _gkMaxVy records the highest value seen before clamping, for the log at the end
                // of the kick.
                if (v.y > _gkMaxVy) _gkMaxVy = v.y;
                if (v.y > GroundKickMaxUpSpeed)
                {
                    v.y = GroundKickMaxUpSpeed;
                    rb.velocity = v;
                }
            }
        }

        /// <summary>축 axisNow를 target 쪽으로 돌리는 각속도.</summary>
        private static Vector3 TurnToward(Vector3 axisNow, Vector3 target)
        {
            // A near-zero axis gives no turn, as does an error whose axis comes back NaN or zero.
            if (axisNow.sqrMagnitude < 1e-6f) return Vector3.zero;
            Quaternion q = Quaternion.FromToRotation(axisNow.normalized, target);
            q.ToAngleAxis(out float ang, out Vector3 axis);
            if (float.IsNaN(axis.x) || axis.sqrMagnitude < 1e-6f) return Vector3.zero;
            if (ang > 180f) ang -= 360f;
            // Gain 30 turns a 90° error into 1.571 × 30 ≈ 47 rad/s; errors above about 115° hit
            // the 60 rad/s cap.
            Vector3 w = axis.normalized * (ang * Mathf.Deg2Rad * GroundKickGain);
            if (w.magnitude > 60f) w = w.normalized * 60f;
            return w;
        }

        /// <summary>
        /// Ends a ground kick; a second call returns at once because the first clears both the flag
        /// and the leg. The servo is put back whenever one was saved, but KinematicLegs runs only
        /// when restoreLegs is true and the start made the legs physical.
        /// </summary>
        private static void EndGroundKick(bool restoreLegs)
        {
            if (!_groundKick && _gkLeg == null) return;
            _groundKick = false;
            try { if (_gkLeg != null && _gkServo >= 0f) _gkLeg.forceMultiplier = _gkServo; } catch { }
            if (restoreLegs && _gkMadePhysical)
            {
                try
                {
                    var phys = _gkRig != null ? _gkRig : DalvanixMod.GetPhysRig();
                    if (phys != null) phys.KinematicLegs();
                }
                catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("ground kick kinematic legs: " + ex); }
            }
            _gkMadePhysical = false;
            _gkLeg = null;
            _gkRig = null;
            _gkServo = -1f;
            _gkBodyRbs = null;
            Log("ground kick end (max body up speed before clamp=" + _gkMaxVy.ToString("0.##") + ")");
        }

        // =========================== 판정 ===========================

        private static void ProcessHits(Il2CppSLZ.Marrow.PhysicsRig phys, Il2CppSLZ.Marrow.PhysLimb onlyLeg)
        {
            // Gathers colliders from the leg hit volumes, or from a sphere ahead of the pelvis
            // when no leg gives one; cols and froms stay parallel, with froms[i] the point cols[i]
            // was tested from. For each enemy brain, and for each other player's rig when
            // HitPlayers is on and FusionSword.InServer is true, only the contact closest to its
            // test point counts, and _hitThisKick limits each target to one hit per kick.
            var cols = new List<Collider>();
            var froms = new List<Vector3>();
            bool anyLeg = false;
            if (onlyLeg != null)
            {
                // An exception from a leg is swallowed, which leaves anyLeg false for that leg.
                try { anyLeg |= CollectLegHits(onlyLeg, cols, froms); } catch { }
            }
            else
            {
                try { anyLeg |= CollectLegHits(phys.legLf, cols, froms); } catch { }
                try { anyLeg |= CollectLegHits(phys.legRt, cols, froms); } catch { }
            }
            // 다리를 못 찾으면 골반 앞쪽 구로 판정
            if (!anyLeg)
            {
                // The fallback sphere sits 0.9 m along the kick from the pelvis, with radius 0.30.
                Vector3 center = phys.m_pelvis.position + _kickDir * 0.9f;
                try
                {
                    foreach (var c in Physics.OverlapSphere(center, FallbackRadius))
                    {
                        cols.Add(c);
                        froms.Add(center);
                    }
                }
                catch { }
            }

            // 적마다 가장 가까운 접촉 하나
            var enemies = new Dictionary<System.IntPtr, (AIBrain brain, Collider col, Vector3 point, Vector3 from, float dist)>();
            // Distances are squared and taken from the closest point on the collider to its test
            // point, or from the collider's position if ClosestPoint throws.
            for (int i = 0; i < cols.Count; i++)
            {
                Collider col = cols[i];
                if (col == null) continue;
                AIBrain brain = null;
                try { brain = col.GetComponentInParent<AIBrain>(); } catch { }
                if (brain == null || _hitThisKick.Contains(brain.Pointer)) continue;
                Vector3 point = col.transform.position;
                try { point = col.ClosestPoint(froms[i]); } catch { }
                float dist = (point - froms[i]).sqrMagnitude;
                if (!enemies.TryGetValue(brain.Pointer, out var prev) || dist < prev.dist)
                    enemies[brain.Pointer] = (brain, col, point, froms[i], dist);
            }
            foreach (var kv in enemies)
            {
                // Marked before the hit runs, so an enemy whose effects are deferred is not hit
                // again by later ticks of this kick.
                _hitThisKick.Add(kv.Key);
                HitEnemy(kv.Value.brain, kv.Value.col, kv.Value.point, kv.Value.from);
            }

            if (HitPlayers.Value && FusionSword.InServer)
            {
                System.IntPtr self = System.IntPtr.Zero;
                // The local rig is excluded by pointer; if that pointer cannot be read, self stays
                // zero and no rig is excluded.
                try { if (BoneLib.Player.RigManager != null) self = BoneLib.Player.RigManager.Pointer; } catch { }
                var players = new Dictionary<System.IntPtr, (Il2CppSLZ.Marrow.RigManager rm, Collider col, Vector3 point, Vector3 from, float dist)>();
                for (int i = 0; i < cols.Count; i++)
                {
                    Collider col = cols[i];
                    if (col == null) continue;
                    Il2CppSLZ.Marrow.RigManager rm = null;
                    try { rm = col.GetComponentInParent<Il2CppSLZ.Marrow.RigManager>(); } catch { }
                    if (rm == null || rm.Pointer == self || _hitThisKick.Contains(rm.Pointer)) continue;
                    Vector3 point = col.transform.position;
                    try { point = col.ClosestPoint(froms[i]); } catch { }
                    float dist = (point - froms[i]).sqrMagnitude;
                    if (!players.TryGetValue(rm.Pointer, out var prev) || dist < prev.dist)
                        players[rm.Pointer] = (rm, col, point, froms[i], dist);
                }
                foreach (var kv in players)
                {
                    // Rigs that FusionDropkick.IsOtherPlayer rejects are skipped without being
                    // marked, so they are checked again on the next tick.
                    if (!FusionDropkick.IsOtherPlayer(kv.Value.rm)) continue;
                    _hitThisKick.Add(kv.Key);
                    HitPlayer(kv.Value.rm, kv.Value.col, kv.Value.point, kv.Value.from);
                }
            }
        }

        /// <summary>
        /// Sends a kick to another player's rig. Damage is PlayerDamage percent of the target's max
        /// health, so 25 of 100 gives 25; if max health cannot be read, the bare fraction, 0.25, is
        /// used. Knockback has the same shape as for enemies, and FusionDropkick.HitPlayer receives
        /// the attack, the velocity and RagdollTime.
        /// </summary>
        private static void HitPlayer(Il2CppSLZ.Marrow.RigManager rm, Collider col, Vector3 center, Vector3 foot)
        {
            Vector3 normal = foot - center;
            // The normal points from the contact back to the test point; if the two coincide it is
            // the reverse of the kick.
            normal = normal.sqrMagnitude > 1e-6f ? normal.normalized : -_kickDir;
            var atk = new Il2CppSLZ.Marrow.Combat.Attack();
            float maxHp = -1f;
            try { if (rm.health != null) maxHp = rm.health.max_Health; } catch { }
            float frac = Mathf.Clamp(PlayerDamage.Value, 0f, 100f) / 100f;
            atk.damage = maxHp > 0f ? maxHp * frac : frac;
            atk.normal = normal;
            atk.origin = center;
            atk.direction = _kickDir;
            atk.backFacing = false;
            atk.attackType = Il2CppSLZ.Marrow.Data.AttackType.Blunt;
            atk.collider = col;

            string fx = "";
            if (PlayPunch(center)) fx += "punch";

            // Knockback 5 gives 5 m/s along the kick plus 1.5 m/s upward.
            Vector3 vel = _kickDir * Knockback.Value + Vector3.up * (Knockback.Value * 0.3f);
            bool ok = FusionDropkick.HitPlayer(rm, col, atk, vel, RagdollTime.Value, out string how);
            string part = "?";
            try { part = col.attachedRigidbody != null ? col.attachedRigidbody.name : col.name; } catch { }
            Log("hit " + how + " ok=" + ok + " col=" + part + " fx=" + fx + " targetMaxHp=" + maxHp.ToString("0.##"));
        }

        /// <summary>
        /// Only stores a hit received from another player; ProcessHitByPlayer applies it on the
        /// next physics tick.
        /// </summary>
        internal static void OnHitByPlayer(Vector3 velocity, float ragdollTime, byte sender)
        {
            _pendingVel = velocity;
            _pendingRagdoll = ragdollTime;
            _pendingSender = sender;
            _pendingHit = true;
        }

        /// <summary>
        /// Applies received kicks in two stages. On the tick a hit is taken, it ends any running
        /// air kick, ragdolls or knocks out the player and schedules the knockback; from 0.03 s
        /// later, the stored velocity is added to every non-kinematic body of the rig. With
        /// AllowHitOnMe off the hit is dropped, and a hit that arrives while there is no rig is
        /// lost.
        /// </summary>
        private static void ProcessHitByPlayer()
        {
            // 넘어진 뒤 조금 늦게 넉백 적용
            if (_knockApplyAt > 0f && Time.time >= _knockApplyAt)
            {
                _knockApplyAt = -1f;
                try
                {
                    var rig = DalvanixMod.GetPhysRig();
                    if (rig != null)
                    {
                        foreach (var rb in rig.GetComponentsInChildren<Rigidbody>())
                        {
                            if (rb != null && !rb.isKinematic) rb.velocity += _knockVel;
                        }
                    }
                }
                catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("dropkick received knockback: " + ex); }
            }

            if (!_pendingHit) return;
            _pendingHit = false;
            if (!AllowHitOnMe.Value)
            {
                Log("hit by player " + _pendingSender + " ignored (Players can dropkick me = off)");
                return;
            }
            var phys = DalvanixMod.GetPhysRig();
            if (phys == null) return;
            // A received hit first cancels a running air kick and its lying pose.
            if (_kicking)
            {
                _kicking = false;
                EndPlayerRagdoll();
            }

            // Received ragdoll time is clamped to 0..6 s: a sender's 10 becomes 6, and 0 or less
            // skips all ragdolling.
            float ragdoll = Mathf.Clamp(_pendingRagdoll, 0f, MaxReceivedRagdoll);
            string how = "none";
            if (ragdoll > 0f)
            {
                // A player already knocked out is left as is; otherwise FusionDropkick.Knockout is
                // tried, and only if it returns false is the rig ragdolled here, with Update
                // standing it up when the timer ends.
                if (FusionDropkick.IsKnockedOut()) how = "already";
                else if (FusionDropkick.Knockout(ragdoll)) how = "fusion knockout";
                else
                {
                    try
                    {
                        phys.RagdollRig();
                        _selfRagdollUntil = Time.time + ragdoll;
                        how = "ragdoll";
                    }
                    catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("dropkick received ragdoll: " + ex); }
                }
            }

            Vector3 vel = _pendingVel;
            // Speed is capped at 40 m/s with the direction kept, so 50 m/s along x becomes 40.
            if (vel.magnitude > 40f) vel = vel.normalized * 40f;
            _knockVel = vel;
            // Scheduled rather than applied now; the check at the top of this method adds it on a
            // tick at least 0.03 s later.
            _knockApplyAt = Time.time + 0.03f;

            // The punch sound plays at the player's own pelvis.
            try { if (phys.m_pelvis != null) PlayPunch(phys.m_pelvis.position); } catch { }

            string hp = "?";
            try
            {
                var health = BoneLib.Player.RigManager.health;
                if (health != null) hp = health.curr_Health.ToString("0.##") + "/" + health.max_Health.ToString("0.##");
            }
            catch { }
            Log("hit by player " + _pendingSender + " vel=" + vel + " ragdoll=" + ragdoll.ToString("0.##")
                + " (" + how + ") hp=" + hp);
        }

        /// <summary>맞고 늘어진 적 중 중력이 꺼진 Rigidbody에 중력을 줌.</summary>
        private static void ApplyGravAssist()
        {
            // Walks backwards so RemoveAt keeps the unvisited indices valid. An entry is dropped
            // when assist is off, its time is up or it has no bodies; the rest push gravity as an
            // acceleration, each physics tick, on bodies that are still non-kinematic with gravity
            // off.
            if (_grav.Count == 0) return;
            Vector3 g = Physics.gravity;
            for (int i = _grav.Count - 1; i >= 0; i--)
            {
                var ga = _grav[i];
                if (!GravityAssist.Value || Time.time >= ga.Until || ga.Rbs == null)
                {
                    _grav.RemoveAt(i);
                    continue;
                }
                foreach (var rb in ga.Rbs)
                {
                    try
                    {
                        if (rb != null && !rb.isKinematic && !rb.useGravity) rb.AddForce(g, ForceMode.Acceleration);
                    }
                    catch { }
                }
            }
        }

        /// <summary>발끝 구와 정강이 캡슐에 닿은 콜라이더를 모음. 발이 없으면 false.</summary>
        private static bool CollectLegHits(Il2CppSLZ.Marrow.PhysLimb leg, List<Collider> outCols, List<Vector3> outFrom)
        {
            // Needs only the end body; the tip sits 0.08 m past the foot's center of mass along
            // the kick. Returns true whenever the end body exists, even if nothing overlaps, which
            // keeps ProcessHits from using its fallback sphere.
            if (leg == null) return false;
            Rigidbody low = leg.rbLower;
            Rigidbody end = leg.rbEnd;
            if (end == null) return false;
            Vector3 footPos = end.worldCenterOfMass;
            Vector3 tip = footPos + _kickDir * 0.08f;
            foreach (var c in Physics.OverlapSphere(tip, FootRadius))
            {
                outCols.Add(c);
                outFrom.Add(tip);
            }
            if (low != null)
            {
                // Capsule hits are measured from the shin midpoint, not from the foot tip.
                Vector3 mid = (low.worldCenterOfMass + footPos) * 0.5f;
                foreach (var c in Physics.OverlapCapsule(low.worldCenterOfMass, footPos, ShinRadius))
                {
                    outCols.Add(c);
                    outFrom.Add(mid);
                }
            }
            return true;
        }

        /// <summary>
        /// Looks for ImpactProperties on the collider, then on its attached Rigidbody, then in its
        /// parents, stopping at the first one found; returns null if there is none.
        /// </summary>
        private static ImpactProperties FindImpact(Collider col)
        {
            ImpactProperties ip = null;
            try { ip = col.GetComponent<ImpactProperties>(); } catch { }
            try { if (ip == null && col.attachedRigidbody != null) ip = col.attachedRigidbody.GetComponent<ImpactProperties>(); } catch { }
            try { if (ip == null) ip = col.GetComponentInParent<ImpactProperties>(); } catch { }
            return ip;
        }

        /// <summary>맞은 콜라이더나 근처(DentSearchRadius 안)의 찌그러짐 수신자를 찾음.</summary>
        private static VisualDamageReceiver FindDentReceiver(AIBrain brain, Collider hitCol, Vector3 point, out Collider vdCol)
        {
            vdCol = null;
            VisualDamageReceiver direct = null;
            try { direct = hitCol.GetComponent<VisualDamageReceiver>(); } catch { }
            // A receiver on the hit collider wins outright. Otherwise the nearest receiver under
            // the brain, inactive ones included, within DentSearchRadius is used, and on equal
            // distance the later one wins. vdCol is that receiver's collider and may be null.
            if (direct != null)
            {
                vdCol = hitCol;
                return direct;
            }
            VisualDamageReceiver best = null;
            float bestDist = DentSearchRadius * DentSearchRadius;
            foreach (var vd in brain.GetComponentsInChildren<VisualDamageReceiver>(true))
            {
                if (vd == null) continue;
                Collider c = null;
                try { c = vd.GetComponent<Collider>(); } catch { }
                Vector3 p = vd.transform.position;
                try { if (c != null) p = c.ClosestPoint(point); } catch { }
                float d = (p - point).sqrMagnitude;
                if (d <= bestDist)
                {
                    bestDist = d;
                    best = vd;
                    vdCol = c;
                }
            }
            return best;
        }

        /// <summary>
        /// Applies one kick to an enemy. ImpactProperties, ImpactSFX, a dent and the punch sound
        /// run now, each guarded on its own so one failure does not stop the rest. Damage,
        /// limpness, knockback and gravity assist are wrapped in applyPhys and handed to
        /// FusionNpc.RunWhenOwned.
        /// </summary>
        private static void HitEnemy(AIBrain brain, Collider col, Vector3 center, Vector3 foot)
        {
            string name = "?";
            try { name = brain.gameObject.name; } catch { }
            float hpBefore = -1f, hpAfterImpact = -1f, hpAfter = -1f;
            string fx = "none";
            SubBehaviourHealth health = null;
            try { health = brain.behaviour != null ? brain.behaviour.health : null; } catch { }
            // Health is read before and after the effects to tell whether the effects already
            // dealt damage.
            try { if (health != null) hpBefore = health.cur_hp; } catch { }

            Vector3 normal = foot - center;
            normal = normal.sqrMagnitude > 1e-6f ? normal.normalized : -_kickDir;
            var atk = new Il2CppSLZ.Marrow.Combat.Attack();
            // Damage here is the Damage entry, used as is.
            atk.damage = Damage.Value;
            atk.normal = normal;
            atk.origin = center;
            atk.direction = _kickDir;
            atk.backFacing = false;
            atk.attackType = Il2CppSLZ.Marrow.Data.AttackType.Blunt;
            atk.collider = col;

            try
            {
                // If these effects lower health, applyPhys skips its own TakeDamage.
                var ip = FindImpact(col);
                if (ip != null)
                {
                    ip.ReceiveAttack(atk);
                    fx = "impact";
                }
            }
            catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("dropkick impact fx: " + ex); }

            try
            {
                ImpactSFX sfx = null;
                try { sfx = col.GetComponentInParent<ImpactSFX>(); } catch { }
                if (sfx != null)
                {
                    sfx.ReceiveAttack(atk);
                    fx += "+sfx";
                }
            }
            catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("dropkick impact sfx: " + ex); }

            try
            {
                var vd = FindDentReceiver(brain, col, center, out Collider vdCol);
                if (vd != null)
                {
                    // The dent gets its own Attack, whose collider is the receiver's own when it
                    // has one.
                    var dentAtk = new Il2CppSLZ.Marrow.Combat.Attack();
                    dentAtk.damage = Damage.Value;
                    dentAtk.normal = normal;
                    dentAtk.origin = center;
                    dentAtk.direction = _kickDir;
                    dentAtk.backFacing = false;
                    dentAtk.attackType = Il2CppSLZ.Marrow.Data.AttackType.Blunt;
                    dentAtk.collider = vdCol != null ? vdCol : col;
                    vd.ReceiveAttack(dentAtk);
                    fx += "+dent";
                }
            }
            catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("dropkick dent: " + ex); }

            try { if (health != null) hpAfterImpact = health.cur_hp; } catch { }

            if (PlayPunch(center)) fx += "+punch";

            // applyPhys captures this variable, so if RunWhenOwned returns false and the action
            // runs later, its log shows that it came after ownership.
            bool deferred = false;
            // 대미지/늘어짐/넉백은 NPC 소유권이 있을 때 적용
            System.Action applyPhys = () =>
            {
                // Health at 10 before and 8 after the effects skips TakeDamage; 10 before and 10
                // after calls it.
                try
                {
                    // 충격 효과가 이미 체력을 깎았으면 대미지를 또 주지 않음
                    if (health != null && !(hpAfterImpact >= 0f && hpAfterImpact < hpBefore - 0.0001f))
                        health.TakeDamage(1, atk);
                    if (health != null) hpAfter = health.cur_hp;
                }
                catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("dropkick damage: " + ex); }

                try
                {
                    var pm = brain.puppetMaster;
                    bool dead = false;
                    try { dead = brain.isDead; } catch { }
                    // Dead enemies and a RagdollTime of zero or less skip limpness.
                    if (pm != null && !dead && RagdollTime.Value > 0f)
                    {
                        var existing = _limp.Find(l => l.Pm != null && l.Pm.Pointer == pm.Pointer);
                        // A second hit resets the time to a full RagdollTime from now, which can
                        // shorten a longer one. The weight saved on the first hit is kept, so the
                        // lowered value is not saved as the original.
                        if (existing != null) existing.Until = Time.time + RagdollTime.Value;
                        else
                        {
                            _limp.Add(new Limp { Pm = pm, Brain = brain, OrigMuscleWeight = pm.muscleWeight, Until = Time.time + RagdollTime.Value });
                            pm.muscleWeight = 0.02f;
                        }
                    }
                }
                catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("dropkick ragdoll: " + ex); }

                string part = "?";
                try { part = col.attachedRigidbody != null ? col.attachedRigidbody.name : col.name; } catch { }

                int total = 0, kin = 0, noGrav = 0;
                // Bodies that have gravity off at the moment of the hit are collected for gravity
                // assist.
                var noGravRbs = new List<Rigidbody>();
                try
                {
                    // VelocityChange adds the same speed to every body regardless of its mass.
                    Vector3 push = _kickDir * Knockback.Value + Vector3.up * (Knockback.Value * 0.3f);
                    foreach (var rb in brain.GetComponentsInChildren<Rigidbody>())
                    {
                        if (rb == null) continue;
                        total++;
                        if (rb.isKinematic) { kin++; continue; }
                        rb.AddForce(push, ForceMode.VelocityChange);
                        bool useGrav = true;
                        try { useGrav = rb.useGravity; } catch { }
                        if (!useGrav)
                        {
                            noGrav++;
                            noGravRbs.Add(rb);
                        }
                    }
                }
                catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("dropkick knockback: " + ex); }

                if (GravityAssist.Value && noGravRbs.Count > 0)
                {
                    // Assist lasts at least 1.5 s: RagdollTime 3 gives 3 s and 0.5 gives 1.5 s. A
                    // new hit replaces the body list and the end time of that enemy's entry.
                    float until = Time.time + Mathf.Max(RagdollTime.Value, MinGravityAssistSeconds);
                    var ga = _grav.Find(x => x.BrainPtr == brain.Pointer);
                    if (ga != null)
                    {
                        ga.Rbs = noGravRbs.ToArray();
                        ga.Until = until;
                    }
                    else _grav.Add(new GravAssist { BrainPtr = brain.Pointer, Rbs = noGravRbs.ToArray(), Until = until });
                }

                Log("hit " + name + (deferred ? " (after ownership)" : "") + " part=" + part + " fx=" + fx
                    + " hp " + hpBefore.ToString("0.##") + " -> " + hpAfterImpact.ToString("0.##") + " -> " + hpAfter.ToString("0.##")
                    + " rbs=" + total + " kin=" + kin + " noGrav=" + noGrav + " gravAssist=" + (GravityAssist.Value && noGrav > 0));
            };

            Il2CppSLZ.Marrow.PuppetMasta.PuppetMaster master = null;
            try { master = brain.puppetMaster; } catch { }
            if (!FusionNpc.RunWhenOwned(master, applyPhys, "dropkick " + name)) deferred = true;
        }

        // =========================== 소리 ===========================

        private static AudioClip[] GetPunchClips()
        {
            // Returns the cached clips, or else takes them from the first HandSFX under the
            // player's rig, inactive ones included, that has non-null punch clips or, failing
            // those, fallbackImpact clips. When none are found it returns null and searches again
            // on the next call.
            if (_punchClips != null && _punchClips.Length != 0) return _punchClips;
            try
            {
                var rm = BoneLib.Player.RigManager;
                if (rm == null) return null;
                foreach (var hs in rm.GetComponentsInChildren<HandSFX>(true))
                {
                    if (hs == null) continue;
                    var clips = hs.punch;
                    if (clips == null || clips.Length == 0) clips = hs.fallbackImpact;
                    if (clips == null || clips.Length == 0) continue;
                    var list = new List<AudioClip>();
                    for (int i = 0; i < clips.Length; i++)
                    {
                        if (clips[i] != null) list.Add(clips[i]);
                    }
                    if (list.Count == 0) continue;
                    _punchClips = list.ToArray();
                    Log("punch clips found: " + _punchClips.Length + " on " + hs.gameObject.name);
                    return _punchClips;
                }
                Log("punch clips not found (no HandSFX)");
            }
            catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("dropkick punch clips: " + ex); }
            return null;
        }

        /// <summary>
        /// Plays a punch clip at a point unless the sound is off, the volume is zero or less, or
        /// 0.05 s have not passed since the last attempt. Because that gap is shared, one tick that
        /// hits three enemies plays one sound. BoneLib.Audio is tried first with pitch 0.95 to
        /// 1.05, then Audio3dManager with one random clip; returns whether either call went
        /// through.
        /// </summary>
        private static bool PlayPunch(Vector3 at)
        {
            if (!PunchSound.Value || PunchVolume.Value <= 0f || Time.time < _nextPunchSound) return false;
            var clips = GetPunchClips();
            if (clips == null) return false;
            // Set before playing, so a failed attempt also holds off the next sound for 0.05 s.
            _nextPunchSound = Time.time + 0.05f;
            try
            {
                BoneLib.Audio.PlayAtPoint(clips, at, BoneLib.Audio.Impact, Mathf.Clamp(PunchVolume.Value, 0f, 2f),
                    Random.Range(0.95f, 1.05f), 1f);
                return true;
            }
            catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("dropkick punch sound (BoneLib): " + ex); }
            try
            {
                // Random.Range with ints excludes the upper bound, so the index stays inside the
                // array.
                Il2CppSLZ.Marrow.Audio.Audio3dManager.PlayAtPoint(clips[Random.Range(0, clips.Length)], at,
                    Il2CppSLZ.Marrow.Audio.Audio3dManager.impact, Mathf.Clamp(PunchVolume.Value, 0f, 2f), 1f,
                    new Il2CppSystem.Nullable<float>(0.05f), new Il2CppSystem.Nullable<float>(1f), new Il2CppSystem.Nullable<float>(1f));
                return true;
            }
            catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("dropkick punch sound (Audio3dManager): " + ex); }
            return false;
        }

        /// <summary>
        /// Lets other code play the same throttled punch sound.
        /// </summary>
        internal static bool PunchSoundAt(Vector3 at)
        {
            return PlayPunch(at);
        }

        // =========================== 늘어짐 ===========================

        internal static void MakeLimp(AIBrain brain, float seconds)
        {
            // Makes an enemy limp for a number of seconds; nothing happens for a null brain, zero
            // or negative time, a missing puppet master or a dead enemy. Unlike a kick, an
            // existing entry is only extended and never shortened: with 2 s left, a 1 s request
            // keeps 2 s.
            if (brain == null || seconds <= 0f) return;
            try
            {
                var pm = brain.puppetMaster;
                bool dead = false;
                try { dead = brain.isDead; } catch { }
                if (pm == null || dead) return;
                float until = Time.time + seconds;
                var existing = _limp.Find(l => l.Pm != null && l.Pm.Pointer == pm.Pointer);
                if (existing != null)
                {
                    if (existing.Until < until) existing.Until = until;
                }
                else
                {
                    _limp.Add(new Limp { Pm = pm, Brain = brain, OrigMuscleWeight = pm.muscleWeight, Until = until });
                    pm.muscleWeight = 0.02f;
                }
            }
            catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("limp: " + ex); }
        }

        /// <summary>
        /// Walks backwards so removals keep the indices valid. Expired entries are removed whether
        /// or not the weight could be put back; the original weight is restored only while the
        /// brain exists and is alive.
        /// </summary>
        private static void UpdateLimp()
        {
            for (int i = _limp.Count - 1; i >= 0; i--)
            {
                var l = _limp[i];
                if (Time.time < l.Until) continue;
                try
                {
                    bool dead = false;
                    try { dead = l.Brain == null || l.Brain.isDead; }
                    catch { dead = true; }
                    if (l.Pm != null && !dead) l.Pm.muscleWeight = l.OrigMuscleWeight;
                }
                catch { }
                _limp.RemoveAt(i);
            }
        }
    }
}
