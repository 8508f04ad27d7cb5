/*
 * Gives any avatar whose name matches stronger stats, and keeps one hip weapon (the railgun
 * spawnable) pinned beside the player's pelvis or chest. The weapon is kinematic and made of
 * triggers while holstered, and a free solid body once it is drawn. OnInitializeMelon creates the
 * preference entries, initializes the feature classes and builds the menu; OnUpdate and
 * OnFixedUpdate then pump those classes, each in its own try so one failure never stops the
 * others. SpawnSword goes through FusionSword inside a server and through a local crate spawn
 * otherwise. Adopt caches the weapon's rigidbodies, colliders and host in static fields that
 * SetHolstered, the fly-back and DespawnSword all share. A return either sets the pose every frame
 * or, for a networked weapon, drives rigidbody velocities in FixedReturn; OnLevelUnloaded clears
 * all that state and passes the unload on to every feature class.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.VRMK;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace Dalvanix
{
    public partial class DalvanixMod : MelonMod
    {
        /// <summary>
        /// Spawnable barcodes handed to the spawners; only the one HipBarcode resolves to is ever
        /// spawned here.
        /// </summary>
        public const string SwordBarcode = "dalvanix.ralroLin.Spawnable.dalvanixSword";
        public const string RailgunBarcode = "dalvanix.ralroLin.Spawnable.dalvanixRailgun";
        /// <summary>
        /// Case-insensitive substring that IsTarget looks for in the avatar GameObject's name.
        /// </summary>
        public const string AvatarMatch = "dalvanix";
        /// <summary>
        /// Name substrings that IsSwordObject matches to find live copies of each weapon in the
        /// scene; HipName picks which one applies.
        /// </summary>
        public const string SwordName = "dalvanix_Sword";
        public const string RailgunName = "dalvanix_Railgun";

        // the hip weapon is the railgun
        internal static string HipBarcode => RailgunBarcode;
        /// <summary>
        /// Because this is constant true, every HipIsRailgun check takes the railgun branch:
        /// HipName is RailgunName, GetHipPose reads the Rg* entries, and RelaxRailgunGrip runs on
        /// every adopted weapon.
        /// </summary>
        internal static bool HipIsRailgun => true;
        internal static string HipName => HipIsRailgun ? RailgunName : SwordName;

        /// <summary>
        /// Cat holds the hip weapon settings and is written by Save; AvatarCat holds the avatar
        /// multipliers and is written by SaveAvatar, so each menu saves only its own file section.
        /// </summary>
        internal static MelonPreferences_Category Cat, AvatarCat;
        /// <summary>
        /// Multipliers that ApplyStats applies to the avatar's own values, each clamped there; with
        /// the default 1.5, a base speed of 2 becomes 3.
        /// </summary>
        internal static MelonPreferences_Entry<float> StrengthUpperMult, StrengthLowerMult, SpeedMult, AgilityMult, HealthMult;
        internal static MelonPreferences_Entry<float> ArmLengthMult, ArmMassMult;
        /// <summary>
        /// These defaults seed the entries on first run; the four damage and mass ones are also
        /// what "Reset to default" writes back.
        /// </summary>
        private const float DefaultSpeedMult = 1.5f;
        private const float DefaultStrengthUpperMult = 5f;
        private const float DefaultStrengthLowerMult = 5f;
        private const float DefaultAgilityMult = 4.0f;
        private const float DefaultHealthMult = 3.5f;
        private const float DefaultArmLengthMult = 1f;
        private const float DefaultArmMassMult = 0.7f;
        internal static MelonPreferences_Entry<bool> SwordEnabled;
        /// <summary>
        /// Offsets and tilt used only by the non-railgun branch of GetHipPose.
        /// </summary>
        internal static MelonPreferences_Entry<float> SwordX, SwordY, SwordZ, SwordTilt;
        internal static MelonPreferences_Entry<float> RgX, RgY, RgZ, RgTilt;
        /// <summary>
        /// Written as Euler angles into gripTarget.localRotation by RelaxRailgunGrip.
        /// </summary>
        internal static MelonPreferences_Entry<float> RgGripPitch, RgGripYaw, RgGripRoll;
        /// <summary>
        /// RelaxRailgunGrip clamps these before use: rotation limit to 5–180 degrees, grab radius
        /// to 0.02–0.15 m, grab height to 0.05–0.50 m.
        /// </summary>
        internal static MelonPreferences_Entry<float> RgGripRotLimit, RgGrabRadius, RgGrabHeight;
        internal static MelonPreferences_Entry<bool> RgGripOut;
        /// <summary>
        /// Applied after the tilt-and-side rotation in GetHipPose, as a final local Euler rotation
        /// of the holstered pose.
        /// </summary>
        internal static MelonPreferences_Entry<float> RgHipPitch, RgHipYaw, RgHipRoll;
        internal static MelonPreferences_Entry<bool> RgOnChest;
        internal static MelonPreferences_Entry<float> RgScale;
        internal static MelonPreferences_Entry<float> SwordReturnDelay;
        internal static MelonPreferences_Entry<bool> SwordReturnAnim;
        /// <summary>
        /// Multiplies the distance-based factor in BeginReturn; its default is HipSnapWindow.
        /// </summary>
        internal static MelonPreferences_Entry<float> SwordReturnAnimTime;
        internal static MelonPreferences_Entry<bool> SwordOwnerOnlyDraw;
        // multiplayer sword: ownership and steal detection
        private const float MyHandNearDistance = 0.35f;   // my own hand within this of the sword = that's my grab
        private const float StealConfirmSeconds = 0.15f;  // a foreign hand inside the sword this long = taken
        private const float StealRespawnInterval = 1.5f;
        /// <summary>
        /// ApplySwordStats writes these into the live weapon, floors the damages at 0 and floors
        /// the mass at 0.1 kg.
        /// </summary>
        internal static MelonPreferences_Entry<float> SwordStabDamage, SwordSlashDamage, SwordMass, SwordBluntMult;
        internal static MelonPreferences_Entry<float> SwordHipSnap;
        private const float DefaultStabDamage = 2.5f;
        private const float DefaultSwordMass = 1.9f;
        private const float DefaultBluntMult = 1f;
        private const float DefaultSlashDamage = 2f;

        /// <summary>
        /// The one adopted hip weapon; null means none. Only Adopt sets it, and despawn, level
        /// unload or SwordAlive seeing it inactive clear it.
        /// </summary>
        private static GameObject _sword;
        /// <summary>
        /// Cached by Adopt, inactive children included; SetKinematic, SetHolstered,
        /// SetReturnPhysics and MainSwordRb all walk this array.
        /// </summary>
        private static Rigidbody[] _swordRbs;
        private static InteractableHost _swordHost;
        /// <summary>
        /// True from the start of SpawnSword until its callback adopts or rejects the result, or
        /// the spawn throws.
        /// </summary>
        private static bool _spawning;
        /// <summary>
        /// Spawn callbacks refuse to adopt when this is false, so turning the weapon off mid-spawn
        /// leaves nothing on the hip.
        /// </summary>
        private static bool _wantSword;
        /// <summary>
        /// Mirrors the last SetHolstered call; Adopt forces it to false first so the setter runs in
        /// full.
        /// </summary>
        private static bool _holstered;
        /// <summary>
        /// SpawnSword pushes _nextSpawnTime 3 s ahead; the menu's respawn button zeroes it.
        /// </summary>
        private static float _nextSpawnTime, _spawnStartTime;
        /// <summary>
        /// The rig whose colliders IgnoreRigCollisions paired with the weapon's colliders; Adopt
        /// and EndReturn reset it to null.
        /// </summary>
        private static PhysicsRig _ignoredRig;
        /// <summary>
        /// -1 means no pending release time.
        /// </summary>
        private static float _releaseTime = -1f;
        private static float _nextAvatarCheck;
        private static float _nextScan;
        private static float _nextExtraScan;
        private static WeaponSlot _swordSlot;
        private static Collider[] _swordCols;
        /// <summary>
        /// Receiver array cached together with the rig it was read from, so a different rig can be
        /// told apart from the cached one.
        /// </summary>
        private static InventorySlotReceiver[] _rigReceivers;
        private static PhysicsRig _receiversRig;
        private static bool _returning;
        /// <summary>
        /// Fly-back timing and start pose, captured once in BeginReturn and read by
        /// ComputeReturnPose on every step.
        /// </summary>
        private static float _returnStart, _returnDur;
        private static Vector3 _returnFromPos;
        private static Quaternion _returnFromRot;
        private static bool _physReturn; // physics-driven fly-back (multiplayer)
        /// <summary>
        /// Per-rigidbody gravity and max angular velocity saved before a physics return,
        /// index-aligned with _swordRbs and restored by SetReturnPhysics(false).
        /// </summary>
        private static bool[] _returnGrav;
        private static float[] _returnMaxAng;
        private static bool _swordNetworked;   // the current sword is a networked Fusion entity
        private static float _nextOwnLog;
        private static float _nextStealRespawn;
        /// <summary>
        /// -1 means no steal is being timed.
        /// </summary>
        private static float _stealSince = -1f;
        /// <summary>
        /// Throttle times: an ownership request at most every 0.5 s, and its log line at most every
        /// 3 s.
        /// </summary>
        private static float _nextOwnReq;
        private static float _nextOwnReqLog;
        /// <summary>
        /// Reset to -1 in Adopt and on level unload, so no earlier holster state is carried over to
        /// a new weapon.
        /// </summary>
        private static int _lastSentHolster = -1;
        private static float _nextStateSend;
        /// <summary>
        /// Lower bound of the return-duration factor in BeginReturn and the default return
        /// animation time.
        /// </summary>
        private const float HipSnapWindow = 0.6f;
        internal const bool QuickMenuShipped = false;

        // ---- integration lifecycle ----
        public override void OnInitializeMelon()
        {
            // Both categories must exist before their entries; each CreateEntry takes the saved
            // value when the file has one and the default given here otherwise.
            Cat = MelonPreferences.CreateCategory("dalvanixSword", "dalvanix TelleVo - Sword");
            AvatarCat = MelonPreferences.CreateCategory("dalvanixAvatar", "dalvanix TelleVo - Avatar stats");
            SpeedMult = AvatarCat.CreateEntry("SpeedMult", DefaultSpeedMult, "Speed x", "Movement speed multiplier", is_hidden: false, dont_save_default: false, null, null);
            StrengthUpperMult = AvatarCat.CreateEntry("StrengthUpperMult", DefaultStrengthUpperMult, "Upper strength x", "Arm strength multiplier. Lower this if holding guns or reloading feels twitchy", is_hidden: false, dont_save_default: false, null, null);
            StrengthLowerMult = AvatarCat.CreateEntry("StrengthLowerMult", DefaultStrengthLowerMult, "Lower strength x", "Leg strength multiplier", is_hidden: false, dont_save_default: false, null, null);
            AgilityMult = AvatarCat.CreateEntry("AgilityMult", DefaultAgilityMult, "Agility x", "Agility multiplier", is_hidden: false, dont_save_default: false, null, null);
            HealthMult = AvatarCat.CreateEntry("HealthMult", DefaultHealthMult, "Health x", "Health (vitality) multiplier", is_hidden: false, dont_save_default: false, null, null);
            ArmLengthMult = AvatarCat.CreateEntry("ArmLengthMult", DefaultArmLengthMult, "Arm length x", "Arm length multiplier (1 = the avatar as built)", is_hidden: false, dont_save_default: false, null, null);
            ArmMassMult = AvatarCat.CreateEntry("ArmMassMult", DefaultArmMassMult, "Arm weight x", "Arm weight multiplier. Lighter arms make reloading and fine handling easier", is_hidden: false, dont_save_default: false, null, null);
            // Saved straight after creation, with dont_save_default off, so the file lists every
            // avatar key even on first run.
            AvatarCat.SaveToFile();
            SwordEnabled = Cat.CreateEntry("Enabled", true, "Sword enabled", "Attach sword to left hip when wearing the dalvanix avatar", is_hidden: false, dont_save_default: false, null, null);
            SwordX = Cat.CreateEntry("OffsetX", -0.27f, "Offset X", "Left/right from pelvis (negative = left, positive = right)", is_hidden: false, dont_save_default: false, null, null);
            SwordY = Cat.CreateEntry("OffsetY", -0.02f, "Offset Y", "Up/down from pelvis", is_hidden: false, dont_save_default: false, null, null);
            SwordZ = Cat.CreateEntry("OffsetZ", 0.10f, "Offset Z", "Forward/back from pelvis (positive = forward)", is_hidden: false, dont_save_default: false, null, null);
            SwordTilt = Cat.CreateEntry("Tilt", 30f, "Tilt", "Handle tilt up, degrees", is_hidden: false, dont_save_default: false, null, null);
            RgX = Cat.CreateEntry("RailgunOffsetX", -0.30f, "Railgun offset X", "Left/right from pelvis (negative = left)", is_hidden: false, dont_save_default: false, null, null);
            RgY = Cat.CreateEntry("RailgunOffsetY", 0.13f, "Railgun offset Y", "Up/down from pelvis", is_hidden: false, dont_save_default: false, null, null);
            RgZ = Cat.CreateEntry("RailgunOffsetZ", 0.10f, "Railgun offset Z", "Forward/back from pelvis", is_hidden: false, dont_save_default: false, null, null);
            RgTilt = Cat.CreateEntry("RailgunTilt", 45f, "Railgun tilt", "Muzzle angle below horizontal, degrees (0 = straight back, 90 = straight down)", is_hidden: false, dont_save_default: false, null, null);
            RgGripPitch = Cat.CreateEntry("GripPitch", -90f, "Grip pitch", "How the railgun sits in your hand: rotation around the sideways axis, degrees", is_hidden: false, dont_save_default: false, null, null);
            RgGripYaw = Cat.CreateEntry("GripYaw", -90f, "Grip yaw", "How the railgun sits in your hand: rotation around the up axis, degrees", is_hidden: false, dont_save_default: false, null, null);
            RgGripRoll = Cat.CreateEntry("GripRoll", 0f, "Grip roll", "How the railgun sits in your hand: rotation around the barrel, degrees", is_hidden: false, dont_save_default: false, null, null);
            RgScale = Cat.CreateEntry("Scale", 0.75f, "Railgun size", "Scales the whole railgun. 1 = as modelled (1 m long)", is_hidden: false, dont_save_default: false, null, null);
            RgOnChest = Cat.CreateEntry("MountOnChest", false, "Mount on chest", "Hang the railgun off the upper body instead of the hips, so it rides the back like a slung rifle", is_hidden: false, dont_save_default: false, null, null);
            RgHipPitch = Cat.CreateEntry("HipPitch", 0f, "Hip pitch", "Extra rotation of the holstered railgun around its sideways axis, degrees", is_hidden: false, dont_save_default: false, null, null);
            RgHipYaw = Cat.CreateEntry("HipYaw", 0f, "Hip yaw", "Extra rotation of the holstered railgun around its up axis, degrees", is_hidden: false, dont_save_default: false, null, null);
            RgHipRoll = Cat.CreateEntry("HipRoll", -90f, "Hip roll", "Extra rotation of the holstered railgun around its barrel, degrees", is_hidden: false, dont_save_default: false, null, null);
            RgGripOut = Cat.CreateEntry("GripFacesOut", false, "Grip faces out", "Hang the railgun with its handle pointing away from your body, so your hand reaches it from outside", is_hidden: false, dont_save_default: false, null, null);
            RgGrabRadius = Cat.CreateEntry("GrabRadius", 0.055f, "Grab radius", "How fat the invisible grab zone around the railgun grip is, metres. Bigger = easier to catch from the hip", is_hidden: false, dont_save_default: false, null, null);
            RgGrabHeight = Cat.CreateEntry("GrabHeight", 0.22f, "Grab height", "How tall the invisible grab zone around the railgun grip is, metres", is_hidden: false, dont_save_default: false, null, null);
            RgGripRotLimit = Cat.CreateEntry("GripRotLimit", 180f, "Grip rotation limit", "How far your wrist may be off the grip and still grab it, degrees. Small = the gun always sits the same way but is harder to grab", is_hidden: false, dont_save_default: false, null, null);
            SwordReturnDelay = Cat.CreateEntry("ReturnDelay", 5f, "Return delay", "Seconds before a dropped sword returns to the hip", is_hidden: false, dont_save_default: false, null, null);
            SwordReturnAnim = Cat.CreateEntry("ReturnAnimation", true, "Return animation", "Sword flies back to the hip instead of teleporting", is_hidden: false, dont_save_default: false, null, null);
            SwordReturnAnimTime = Cat.CreateEntry("ReturnAnimationTime", HipSnapWindow, "Return animation time", "Seconds the fly-back takes", is_hidden: false, dont_save_default: false, null, null);
            SwordOwnerOnlyDraw = Cat.CreateEntry("OwnerOnlyDraw", true, "Only I can draw", "Multiplayer: if another player grabs the sword from your hip, it is taken back to your hip", is_hidden: false, dont_save_default: false, null, null);
            SwordStabDamage = Cat.CreateEntry("StabDamage", DefaultStabDamage, "Stab damage", "Damage of the sword tip (stab)", is_hidden: false, dont_save_default: false, null, null);
            SwordSlashDamage = Cat.CreateEntry("SlashDamage", DefaultSlashDamage, "Slash damage", "Damage of the sword edges (slash)", is_hidden: false, dont_save_default: false, null, null);
            SwordMass = Cat.CreateEntry("Mass", DefaultSwordMass, "Weight (kg)", "Sword weight. Heavier hits harder but swings slower", is_hidden: false, dont_save_default: false, null, null);
            SwordBluntMult = Cat.CreateEntry("BluntMult", DefaultBluntMult, "Blunt damage mult", "Damage multiplier when hitting with the flat/handle", is_hidden: false, dont_save_default: false, null, null);
            SwordHipSnap = Cat.CreateEntry("HipSnapDistance", 0.30f, "Hip snap distance", "Let go of the sword within this distance (m) of its hip spot and it goes straight back to the hip (0 = off)", is_hidden: false, dont_save_default: false, null, null);
            // Written to file before the feature classes initialize and before the menu reads any
            // entry's value.
            Cat.SaveToFile();
            // Feature classes initialize after the entries exist; BuildMenu comes after them
            // because it calls each class's own BuildMenu.
            Dropkick.Init();
            Jump.Init();
            Railgun.Init();
            WeaponWheel.Init();
            FistPower.Init();
            GunReload.Init();
            RailgunNeon.Init();
            SwordRecolor.Init();
            ArmSlim.Init();
            Haptics.Init();
            HealthBar.Init();
            FingerGesture.Init();
            QuickMenu.Init();
            // Registration is tried here and again every frame in OnUpdate, so a failure at load
            // time is retried later.
            FusionRailgun.TryRegister();
            FusionSwordNet.TryRegister();
            FusionFinger.TryRegister();
            BuildMenu();
            // Avatar switches and level unloads arrive through BoneLib hooks from here on.
            Hooking.OnSwitchAvatarPostfix += OnAvatarSwitched;
            Hooking.OnLevelUnloaded += OnLevelUnloaded;
            LoggerInstance.Msg("loaded");
        }
        /// <summary>
        /// Prints only when Dropkick.DebugLog exists and is on; every exception is swallowed, so
        /// debug logging can never throw into a caller.
        /// </summary>
        internal static void DLog(string s) { try { if (Dropkick.DebugLog != null && Dropkick.DebugLog.Value) Melon<DalvanixMod>.Logger.Msg(s); } catch { } }

        /// <summary>
        /// Both getters return the same _sword field.
        /// </summary>
        internal static GameObject MySwordObject { get { return _sword; } }

        internal static GameObject CurrentSword { get { return _sword; } }

        // true when this client is the one grasping the sword (locally held).
        internal static bool SwordHeldByMe
        {
            // Combines two tests: some hand must be attached to the host (HandCount > 0), and
            // HeldByMe must see one of this player's hands holding the weapon or near it; any
            // exception reads as not held.
            get
            {
                try
                {
                    return _sword != null && _swordHost != null && _swordHost.HandCount() > 0 && HeldByMe();
                }
                catch { return false; }
            }
        }


        /// <summary>
        /// Returns null when there is no rig manager yet or the lookup throws, so callers only need
        /// a null check.
        /// </summary>
        internal static PhysicsRig GetPhysRig()
        {
            try
            {
                var rm = Player.RigManager;
                if (rm == null) return null;
                return rm.physicsRig;
            }
            catch { return null; }
        }

        /// <summary>
        /// Matches any avatar whose GameObject name contains AvatarMatch in any letter case; a null
        /// avatar or name never matches.
        /// </summary>
        internal static bool IsTarget(Avatar avatar)
        {
            if (avatar == null) return false;
            string n = avatar.gameObject.name;
            return n != null && n.IndexOf(AvatarMatch, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Multiplies the avatar's current field values in place, so a second call on the same
        /// instance compounds: speed 2 × 1.5 gives 3, and again gives 4.5. Each multiplier is
        /// clamped first, so an arm length setting of 3 acts as 2.0.
        /// </summary>
        internal static void ApplyStats(Avatar a)
        {
            if (!IsTarget(a)) return;
            a._speed = a._speed * Mathf.Clamp(SpeedMult.Value, 0.1f, 20f);
            a._strengthUpper = a._strengthUpper * Mathf.Clamp(StrengthUpperMult.Value, 0.1f, 60f);
            a._strengthLower = a._strengthLower * Mathf.Clamp(StrengthLowerMult.Value, 0.1f, 60f);
            a._agility = a._agility * Mathf.Clamp(AgilityMult.Value, 0.1f, 20f);
            a._vitality = a._vitality * Mathf.Clamp(HealthMult.Value, 0.1f, 20f);
            a._armLength = a._armLength * Mathf.Clamp(ArmLengthMult.Value, 0.5f, 2.0f);
            a._massArm = a._massArm * Mathf.Clamp(ArmMassMult.Value, 0.1f, 3.0f);
        }

        // level unloaded: the game drops all networked entities and resets the networked
        // manager, which can strand our sword entity permanently ("Attempting to access
        // NetworkEntity not present"). Drop our references - and punt the Fusion entity.
        // Without this the next sword spawn adds a second entity and the whole sword flips
        // into the networked mirror path with no way back.
        private static void OnLevelUnloaded()
        {
            // The network cleanup is wrapped on its own, so the local reset below always runs even
            // when FusionSword throws.
            try
            {
                // Read before FusionSword.Clear below wipes it; the entity is despawned only if it
                // still answers as registered.
                bool hadNetSword = FusionSword.InServer && FusionSword.HasMyEntity;
                Melon<DalvanixMod>.Logger.Msg("[sword] level unloaded" + (hadNetSword ? " (networked sword id=" + FusionSword.MyEntityId + ")" : ""));
                string gone;
                if (hadNetSword && !FusionSword.EntityGone(out gone))
                {
                    Melon<DalvanixMod>.Logger.Msg("[fusion] sword still registered after level unload, despawning it");
                    FusionSword.Despawn();
                }
            }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("level unload sword cleanup: " + e); }
            // Must run before _swordSolidCols is nulled two lines down, or the saved colliders
            // could never be made solid again.
            RestoreSolid();
            // Resets every cached weapon reference and flag to its empty state, as after a fresh
            // start, so the next spawn starts clean.
            _sword = null; _swordRbs = null; _swordHost = null; _spawning = false;
            _ignoredRig = null; _releaseTime = -1f; _swordSlot = null; _swordCols = null;
            _rigReceivers = null; _receiversRig = null; _returning = false; _physReturn = false;
            _returnGrav = null; _returnMaxAng = null; _swordNetworked = false;
            _stealSince = -1f; _swordSolidCols = null; _lastSentHolster = -1;
            // Cleared only after the despawn attempt above has used the entity it held.
            FusionSword.Clear();
            FusionSwordNet.OnLevelUnloaded();
            // Each feature class gets the unload after the hip weapon state is reset.
            Dropkick.OnLevelUnloaded();
            Railgun.OnLevelUnloaded();
            FusionNpc.OnLevelUnloaded();
            RailNetFx.OnLevelUnloaded();
            Jump.OnLevelUnloaded();
            WeaponWheel.OnLevelUnloaded();
            FistPower.OnLevelUnloaded();
            GunReload.OnLevelUnloaded();
            SwordRecolor.OnLevelUnloaded();
            RailgunNeon.OnLevelUnloaded();
            ArmSlim.OnLevelUnloaded();
            Haptics.OnLevelUnloaded();
            HealthBar.OnLevelUnloaded();
            FingerGesture.OnLevelUnloaded();
            QuickMenu.OnLevelUnloaded();
        }

        /// <summary>
        /// Each system gets its own try, so one failing update is logged and the rest still run
        /// this frame; LogNetState failures are dropped silently.
        /// </summary>
        public override void OnUpdate()
        {
            try { FusionSword.LogNetState(); } catch { }
            try { Dropkick.Update(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("dropkick update: " + e); }
            try { Railgun.Update(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("railgun update: " + e); }
            try { UpdateSword(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("sword update: " + e); }
            try { QuickMenu.Update(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("quick menu update: " + e); }
            try { WeaponWheel.Update(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("weapon wheel update: " + e); }
            try { FistPower.Update(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fist update: " + e); }
            try { GunReload.Update(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("reload help update: " + e); }
            try { ArmSlim.Update(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("arm slim update: " + e); }
            try { HealthBar.Update(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("health bar update: " + e); }
            try { FingerGesture.Update(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("finger gesture update: " + e); }
            // Feeds each cooldown end time to Haptics; the last argument differs between the
            // railgun and the kick.
            try { Haptics.WatchReady("railgun", Railgun.CooldownEnd, false); Haptics.WatchReady("kick", Dropkick.CooldownEnd, true); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("haptic ready: " + e); }
            try { FusionNpc.Update(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fusion npc update: " + e); }
            // Registration is retried every frame until it succeeds; FusionSwordNet.Update runs
            // only if its TryRegister did not throw.
            try { FusionRailgun.TryRegister(); } catch { }
            try { FusionFinger.TryRegister(); } catch { }
            try { FusionSwordNet.TryRegister(); FusionSwordNet.Update(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("sword net update: " + e); }
        }

        /// <summary>
        /// FixedReturn runs here because it sets rigidbody velocities that must match a single
        /// physics step.
        /// </summary>
        public override void OnFixedUpdate()
        {
            try { Dropkick.FixedUpdate(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("dropkick fixed: " + e); }
            try { Jump.FixedUpdate(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("jump fixed: " + e); }
            try { FixedReturn(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("sword fixed return: " + e); }
            try { RailNetFx.FixedUpdate(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("railgun net fx fixed: " + e); }
            try { FistPower.FixedUpdate(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fist fixed: " + e); }
            try { HealthBar.FixedUpdate(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("health bar fixed: " + e); }
            try { FingerGesture.FixedUpdate(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("finger gesture fixed: " + e); }
        }

        /// <summary>
        /// Runs after every Update, so the fist trails follow the hands where they ended up this
        /// frame.
        /// </summary>
        public override void OnLateUpdate()
        {
            try { FistPower.LateUpdate(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fist late: " + e); }
        }

        // ---- multiplayer sword: ownership negotiation ----
        private static void RequestOwnership(string why)
        {
            // At most one request per 0.5 s: calls at t = 10.0, 10.2 and 10.6 send requests only
            // at 10.0 and 10.6, and the debug line appears at most every 3 s.
            if (Time.time < _nextOwnReq) return;
            _nextOwnReq = Time.time + 0.5f;
            FusionSword.TakeOwnership();
            if (Time.time >= _nextOwnReqLog) { _nextOwnReqLog = Time.time + 3f; DLog("[fusion] requesting sword ownership (" + why + ", owner now=" + FusionSword.OwnerId() + ")"); }
        }

        // true if the game object is (a child of) the sword
        internal static bool IsPartOfSword(GameObject g)
        {
            // Identity is checked by native Pointer, so two managed wrappers of the same object
            // still match; IsChildOf covers every descendant of the weapon root.
            try
            {
                if (g == null || _sword == null) return false;
                return g.Pointer == _sword.Pointer || g.transform.IsChildOf(_sword.transform);
            }
            catch { return false; }
        }

        // ---- steal detection ----
        // true if either hand holds the sword, or either hand is within
        // MyHandNearDistance of it
        private static bool HeldByMe()
        {
            // Each stage has its own try, so a failing hand lookup still lets the distance test
            // run.
            try
            {
                if (IsPartOfSword(Player.GetObjectInHand(Player.LeftHand))) return true;
                if (IsPartOfSword(Player.GetObjectInHand(Player.RightHand))) return true;
            }
            catch { }
            try
            {
                Vector3 sp = _sword.transform.position;
                // Compared as squared distances: 0.35 m becomes 0.1225 m². The test is taken from
                // each hand to the weapon's root position, not to its nearest collider.
                const float r = MyHandNearDistance * MyHandNearDistance;
                Hand lh = Player.LeftHand, rh = Player.RightHand;
                if (lh != null) { if ((lh.transform.position - sp).sqrMagnitude <= r) return true; }
                if (rh != null) { if ((rh.transform.position - sp).sqrMagnitude <= r) return true; }
            }
            catch { }
            return false;
        }

        // ---------------- return animation ----------------

        // fly the sword from its current spot back into the hip

        private static void BeginReturn(PhysicsRig phys)
        {
            // Records the start pose once; ComputeReturnPose blends from it toward the hip target,
            // which it reads again on every call.
            _returning = true;
            _returnStart = Time.time;
            _returnFromPos = _sword.transform.position;
            _returnFromRot = _sword.transform.rotation;
            // fly time scales with distance so short hops are snappy, long flings still read
            Vector3 tp; Quaternion tr;
            GetHipPose(phys, out tp, out tr);
            float dist = Vector3.Distance(_returnFromPos, tp);
            // Example with the default 0.6 s anim time: from 3 m away the factor is 0.6 + 3/6 =
            // 1.1, so the flight takes 0.66 s; from 0 m it takes 0.36 s; from 12 m the factor 2.6
            // is capped at 2.0, giving 1.2 s.
            _returnDur = SwordReturnAnimTime.Value * Mathf.Clamp(HipSnapWindow + dist / 6f, HipSnapWindow, 2.0f);
            // networked: drive it with physics (a local transform move never goes out over
            // the network). Otherwise place it directly.
            _physReturn = _swordNetworked;
            // The physics path keeps the bodies simulated and only removes gravity; the local path
            // freezes them so SetPose can place them.
            if (_physReturn) SetReturnPhysics(true);
            else SetKinematic(true);
            // With colliders off, the weapon cannot strike the player or the world while flying;
            // EndReturn turns them back on.
            SetCollidersEnabled(false);
        }

        /// <summary>
        /// The hip target is read fresh on every call, so the weapon still lands if the body moves
        /// mid-flight. Example at u = 0.5: s = 1 − 0.5³ = 0.875.
        /// </summary>
        private static void ComputeReturnPose(PhysicsRig phys, float time, out Vector3 pos, out Quaternion rot)
        {
            Vector3 tp; Quaternion tr;
            GetHipPose(phys, out tp, out tr);
            float u = Mathf.Clamp01((time - _returnStart) / Mathf.Max(0.01f, _returnDur));
            float s = 1f - Mathf.Pow(1f - u, 3f); // ease-out
            // arc: blend the straight lerp upward and back down so the sword flies over/around
            float arc = Mathf.Clamp(Vector3.Distance(_returnFromPos, tp) * 0.25f, 0.15f, 1.5f) * Mathf.Sin(Mathf.PI * u);
            pos = Vector3.Lerp(_returnFromPos, tp, s) + Vector3.up * arc;
            Quaternion r = Quaternion.Slerp(_returnFromRot, tr, s);
            // a slight extra spin that fades out as it lands
            Quaternion spin = Quaternion.AngleAxis(360f * (1f - s), Vector3.up);
            rot = r * spin;
        }

        private static void UpdateReturn(PhysicsRig phys)
        {
            // Same normalized time as in ComputeReturnPose; the 0.01 s floor keeps a zero duration
            // from dividing by zero.
            float t = Mathf.Clamp01((Time.time - _returnStart) / Mathf.Max(0.01f, _returnDur));
            // Only the local path sets the pose here; on the physics path FixedReturn moves the
            // weapon, and this method only ends the flight when time is up.
            if (!_physReturn)
            {
                Vector3 pos; Quaternion rot;
                ComputeReturnPose(phys, Time.time, out pos, out rot);
                SetPose(pos, rot);
            }
            if (t >= 1f) EndReturn(true);
        }

        // Networked sword: physics-drive it to its return pose (a local transform move
        // never goes out over the network, so the remote player saw it stuck at 'attach').
        private static void FixedReturn()
        {
            // Only a physics-driven return in progress with a live weapon is driven here;
            // everything else leaves.
            if (!_returning || !_physReturn || _sword == null || _swordRbs == null) return;
            PhysicsRig phys = GetPhysRig();
            if (phys == null || phys.m_pelvis == null) return;
            Rigidbody rb = MainSwordRb();
            // A kinematic body ignores the velocity it is given, so nothing is set.
            if (rb == null || rb.isKinematic) return;
            Vector3 pos; Quaternion rot;
            // Aims at the pose one physics step ahead, so the velocity set below reaches it within
            // exactly that step.
            ComputeReturnPose(phys, Time.time + Time.fixedDeltaTime, out pos, out rot);
            float dt = Mathf.Max(Time.fixedDeltaTime, 0.0001f);
            // Covers the whole gap in one step: 0.1 m off with a 0.02 s step gives 5 m/s.
            rb.velocity = (pos - rb.position) / dt;
            Quaternion dq = rot * Quaternion.Inverse(rb.rotation);
            float angle; Vector3 axis;
            dq.ToAngleAxis(out angle, out axis);
            // Takes the short way round: 270° becomes −90°.
            if (angle > 180f) angle -= 360f;
            // A NaN or near-zero axis gives no usable direction, so rotation is stopped instead of
            // spun about a bad axis.
            if (float.IsNaN(axis.x) || axis.sqrMagnitude < 0.000001f) { rb.angularVelocity = Vector3.zero; return; }
            // A 90° gap with a 0.02 s step gives about 78.5 rad/s, which stays below the 100 rad/s
            // cap SetReturnPhysics set.
            rb.angularVelocity = axis.normalized * (angle * Mathf.Deg2Rad / dt);
        }

        // the body that carries the sword: scan root if it has one, else the first rigidbody
        private static Rigidbody MainSwordRb()
        {
            // Returns the rigidbody on the root transform when there is one, otherwise the first
            // non-null entry, and null when the array holds none.
            if (_swordRbs == null || _sword == null) return null;
            Rigidbody first = null;
            foreach (Rigidbody r in _swordRbs)
            {
                if (r == null) continue;
                if (first == null) first = r;
                if (r.transform == _sword.transform) return r;
            }
            return first;
        }

        /// <summary>
        /// On: snapshots each body's settings into index-aligned arrays, then makes the bodies
        /// free, weightless and still, with the angular cap at 100 rad/s so FixedReturn's rates are
        /// not clipped. Off: restores only gravity and the angular cap; isKinematic is left for
        /// EndReturn's SetHolstered to decide.
        /// </summary>
        private static void SetReturnPhysics(bool on)
        {
            if (_swordRbs == null) return;
            if (on)
            {
                _returnGrav = new bool[_swordRbs.Length];
                _returnMaxAng = new float[_swordRbs.Length];
                for (int i = 0; i < _swordRbs.Length; i++)
                {
                    Rigidbody rb = _swordRbs[i];
                    if (rb == null) continue;
                    _returnGrav[i] = rb.useGravity;
                    _returnMaxAng[i] = rb.maxAngularVelocity;
                    rb.isKinematic = false;
                    rb.useGravity = false;            // no gravity during the fly-back
                    rb.maxAngularVelocity = 100f;
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
            }
            else
            {
                for (int i = 0; i < _swordRbs.Length; i++)
                {
                    Rigidbody rb = _swordRbs[i];
                    if (rb == null) continue;
                    // Length checks guard against an array that no longer matches _swordRbs.
                    if (_returnGrav != null && i < _returnGrav.Length) rb.useGravity = _returnGrav[i];
                    if (_returnMaxAng != null && i < _returnMaxAng.Length) rb.maxAngularVelocity = _returnMaxAng[i];
                }
                _returnGrav = null;
                _returnMaxAng = null;
            }
        }

        /// <summary>
        /// Physics settings are restored first and colliders re-enabled before SetHolstered, which
        /// then either freezes the weapon at the hip (arrived) or leaves it a free solid body (not
        /// arrived).
        /// </summary>
        private static void EndReturn(bool arrived)
        {
            _returning = false;
            if (_physReturn) { SetReturnPhysics(false); _physReturn = false; }
            SetCollidersEnabled(true);
            _ignoredRig = null;
            if (arrived)
            {
                SetHolstered(true); // hip stays kinematic = solid holster
                PhysicsRig phys = GetPhysRig();
                if (phys != null) SnapToHip(phys);
            }
            else
            {
                SetHolstered(false);
            }
        }

        /// <summary>
        /// Velocities are zeroed only when freezing; unfreezing keeps whatever velocity the body
        /// had.
        /// </summary>
        private static void SetKinematic(bool k)
        {
            if (_swordRbs == null) return;
            foreach (Rigidbody rb in _swordRbs)
            {
                if (rb == null) continue;
                if (k) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
                rb.isKinematic = k;
            }
        }

        /// <summary>
        /// Toggles every collider cached by Adopt, including those outside SwordSolidLayer.
        /// </summary>
        private static void SetCollidersEnabled(bool on)
        {
            if (_swordCols == null) return;
            foreach (Collider c in _swordCols)
            {
                if (c != null) c.enabled = on;
            }
        }

        /// <summary>
        /// The transform moves first; a rigidbody on the root transform also gets position and
        /// rotation set, so the physics body agrees with the transform in the same step.
        /// </summary>
        private static void SetPose(Vector3 pos, Quaternion rot)
        {
            Transform t = _sword.transform;
            t.SetPositionAndRotation(pos, rot);
            if (_swordRbs != null)
            {
                foreach (Rigidbody rb in _swordRbs)
                {
                    if (rb == null) continue;
                    if (rb.transform != t) continue;
                    rb.position = pos;
                    rb.rotation = rot;
                }
            }
        }

        // true if the tracked sword is still a live, spawned object
        private static bool SwordAlive()
        {
            // An inactive weapon counts as gone: the reference and the return flags are dropped so
            // the weapon can be spawned again; a throwing access is treated the same way.
            if (_sword == null) return false;
            try
            {
                if (!_sword.activeInHierarchy)
                {
                    Melon<DalvanixMod>.Logger.Msg("[sword] sword became inactive (despawned?), respawning");
                    _sword = null;
                    _returning = false;
                    _physReturn = false;
                    return false;
                }
            }
            catch { _sword = null; return false; }
            return true;
        }

        // ---- sword detection / cleanup ----

        // true if a GameObject belongs to a sword (matched by the spawnable's name)
        private static bool IsSwordObject(GameObject go)
        {
            // Inactive objects never match; the name test is a case-insensitive substring, so
            // suffixed copies of HipName still match.
            try
            {
                if (go == null || !go.activeInHierarchy) return false;
                string n = go.name;
                return n != null && n.IndexOf(HipName, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Scans every InteractableHost in the scene, keeps those whose own GameObject matches the
        /// name, and skips duplicates by native pointer.
        /// </summary>
        private static GameObject[] AllSwordObjects()
        {
            List<GameObject> list = new List<GameObject>();
            InteractableHost[] hosts = UnityEngine.Object.FindObjectsOfType<InteractableHost>();
            foreach (InteractableHost ih in hosts)
            {
                if (ih == null) continue;
                GameObject root = ih.gameObject;
                if (!IsSwordObject(root)) continue;
                if (list.Exists(x => x.Pointer == root.Pointer)) continue;
                list.Add(root);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Compares squared distances from the pelvis, or from the world origin when there is no
        /// pelvis; returns null when no copy exists.
        /// </summary>
        private static GameObject FindNearestSword(PhysicsRig phys)
        {
            GameObject best = null;
            float bestD = float.MaxValue;
            Vector3 origin = phys.m_pelvis != null ? phys.m_pelvis.position : Vector3.zero;
            foreach (GameObject go in AllSwordObjects())
            {
                float d = (go.transform.position - origin).sqrMagnitude;
                if (d < bestD) { bestD = d; best = go; }
            }
            return best;
        }

        /// <summary>
        /// Every matching copy except keep is returned to its pool when it has a Poolee and
        /// destroyed otherwise; a null keep removes them all.
        /// </summary>
        private static void DespawnExtras(GameObject keep)
        {
            try
            {
                foreach (GameObject go in AllSwordObjects())
                {
                    if (keep != null && go.Pointer == keep.Pointer) continue;
                    Poolee poolee = go.GetComponent<Poolee>();
                    if (poolee != null) poolee.Despawn();
                    else UnityEngine.Object.Destroy(go);
                }
            }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("despawn extras: " + e); }
        }
        /// <summary>
        /// The caches must be filled before the calls that follow: SetHolstered reads _swordRbs and
        /// _swordSolidCols, and ApplySwordStats finds the mass body through MainSwordRb. Both spawn
        /// callbacks overwrite _swordNetworked right after this returns.
        /// </summary>
        private static void Adopt(GameObject go, PhysicsRig phys)
        {
            _spawning = false;
            _sword = go;
            _swordNetworked = FusionSword.InServer && FusionSword.HasMyEntity;
            _swordRbs = go.GetComponentsInChildren<Rigidbody>(true);
            _swordHost = go.GetComponentInChildren<InteractableHost>(true);
            _swordSlot = go.GetComponentInChildren<WeaponSlot>(true); // for owner-only re-grab detection
            _swordCols = go.GetComponentsInChildren<Collider>(true);
            _swordSolidCols = SolidSwordColliders(go);
            _lastSentHolster = -1;
            _holstered = false; // force the setter to apply
            _returning = false;
            _physReturn = false;
            _returnGrav = null; _returnMaxAng = null;
            _ignoredRig = null; // collisions are allowed now; dont ignore the rig
            _releaseTime = -1f;
            SetCollidersEnabled(true);
            SetHolstered(true);
            SnapToHip(phys);
            // Damage, mass, colors, neon and grip settings are pushed onto each newly adopted
            // weapon, so they hold across respawns.
            ApplySwordStats(true);
            SwordRecolor.Recolor(go);
            RailgunNeon.Apply(go);
            RelaxRailgunGrip(go);
        }

        // the railgun hip gun's grip clamps rock back to neutral on release because its
        // CylinderGrip carries a rotation limit. Widen it to the configured limit.
        private static void RelaxRailgunGrip(GameObject go)
        {
            // Returns at once for a non-railgun weapon or a null object, which also makes
            // ReapplyRailgunGrip harmless with nothing adopted.
            if (!HipIsRailgun || go == null) return;
            try
            {
                int relaxed = 0, total = 0;
                // When no type is found, the grip loop is skipped but scale, grab zone and grip
                // orientation below are still applied.
                Type gripType = GripType();
                if (gripType != null)
                {
                    // Queries native components by the Il2Cpp type; the results are plain
                    // Component wrappers, so each one is wrapped again below as the grip type
                    // through its pointer constructor.
                    var comps = go.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.From(gripType), true);
                    total = comps == null ? 0 : comps.Length;
                    float limit = Mathf.Clamp(RgGripRotLimit.Value, 5f, 180f);
                    for (int i = 0; i < total; i++)
                    {
                        Component raw = comps[i];
                        if (raw == null) continue;
                        // Grips on an object named "foreGrip" are left untouched.
                        try { if (raw.gameObject != null && raw.gameObject.name == "foreGrip") continue; } catch { }
                        object wrapper;
                        try { wrapper = Activator.CreateInstance(gripType, new object[] { raw.Pointer }); }
                        catch (Exception e) { DLog("[railgun] wrap failed: " + e.Message); continue; }
                        // Only a successful rotationLimit write counts toward the logged relaxed
                        // total; the three other fixed values are written to every grip that is
                        // processed.
                        if (Set(wrapper, gripType, "rotationLimit", limit)) relaxed++;
                        Set(wrapper, gripType, "radius", 0.03f);
                        Set(wrapper, gripType, "limit", 0.08f);
                        Set(wrapper, gripType, "hasCapB", false);
                    }
                }
                // ---- size: scale the whole railgun (grip, barrel, hitboxes all scale) ----
                float size = Mathf.Clamp(RgScale.Value, 0.3f, 2.0f);
                // Uniform scale is set only when the x scale differs: RgScale 0.75 gives (0.75,
                // 0.75, 0.75), and a stored 5 is clamped to 2.
                if (Mathf.Abs(go.transform.localScale.x - size) > 0.0001f)
                {
                    go.transform.localScale = new Vector3(size, size, size);
                    DLog("[railgun] scale " + size);
                }
                // ---- the grab zone: the capsule on gripPoint. Set its radius and
                //      height from the settings; the height never drops below the diameter. ----
                Transform gripPoint = FindDeepByName(go.transform, "gripPoint");
                if (gripPoint != null)
                {
                    CapsuleCollider cap = gripPoint.GetComponent<CapsuleCollider>();
                    if (cap != null)
                    {
                        // Example: radius 0.055 and height 0.22 stay as given; height 0.05 with
                        // radius 0.1 becomes 0.2.
                        float r = Mathf.Clamp(RgGrabRadius.Value, 0.02f, 0.15f);
                        cap.radius = r;
                        cap.height = Mathf.Max(Mathf.Clamp(RgGrabHeight.Value, 0.05f, 0.50f), r * 2f);
                        DLog("[railgun] grab zone r=" + cap.radius + " h=" + cap.height);
                    }
                    else DLog("[railgun] gripPoint has no CapsuleCollider");
                }
                else DLog("[railgun] gripPoint not found");
                // built-in grip orientation
                Transform gripTarget = FindDeepByName(go.transform, "gripTarget");
                if (gripTarget != null)
                {
                    // Quaternion.Euler turns about z, then x, then y, so the default (−90, −90, 0)
                    // applies pitch first and yaw after it.
                    gripTarget.localRotation = Quaternion.Euler(RgGripPitch.Value, RgGripYaw.Value, RgGripRoll.Value);
                    DLog("[railgun] gripTarget rot = " + gripTarget.localRotation.eulerAngles);
                }
                else DLog("[railgun] gripTarget not found");
                DLog("[railgun] grip relaxed x" + relaxed + " / " + total + " grips, rotLimit=" + RgGripRotLimit.Value);
            }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("relax grip: " + e); }
        }

        // CylinderGrip type, searched across all loaded assemblies
        private static bool _gripTypeSearched;
        private static Type _gripType;
        /// <summary>
        /// The searched flag is set before the search, so the assemblies are scanned only once even
        /// when nothing is found; the first type named CylinderGrip in any namespace wins.
        /// </summary>
        private static Type GripType()
        {
            if (_gripTypeSearched) return _gripType;
            _gripTypeSearched = true;
            try
            {
                foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    // An assembly whose types cannot be loaded is skipped, not treated as a
                    // failure.
                    try { types = asm.GetTypes(); } catch { continue; }
                    foreach (Type t in types)
                    {
                        if (t == null || t.Name != "CylinderGrip") continue;
                        _gripType = t;
                        Melon<DalvanixMod>.Logger.Msg("[railgun] CylinderGrip = " + t.FullName + " (" + asm.GetName().Name + ")");
                        return _gripType;
                    }
                }
                Melon<DalvanixMod>.Logger.Warning("[railgun] CylinderGrip type not found in loaded assemblies");
            }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("grip type search: " + e); }
            return _gripType;
        }

        // depth-first search by exact object name
        private static Transform FindDeepByName(Transform t, string name)
        {
            // Depth-first, root included, so the first match in child order is returned.
            if (t == null) return null;
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform f = FindDeepByName(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        // if the gun is already out, push the current grip settings onto it now
        internal static void ReapplyRailgunGrip() { try { RelaxRailgunGrip(_sword); } catch { } }

        /// <summary>
        /// Tries a writable public property first, then a public field; a value whose type does not
        /// fit throws, gets logged through DLog, and returns false.
        /// </summary>
        private static bool Set(object obj, Type t, string name, object value)
        {
            try
            {
                System.Reflection.PropertyInfo p = t.GetProperty(name);
                if (p != null && p.CanWrite) { p.SetValue(obj, value); return true; }
                System.Reflection.FieldInfo f = t.GetField(name);
                if (f != null) { f.SetValue(obj, value); return true; }
                DLog("[railgun] grip field not found: " + name);
            }
            catch (Exception e) { DLog("[railgun] grip set " + name + " failed: " + e.Message); }
            return false;
        }

        // ---- sword damage + weight ----

        // apply currently configured damage/weight to the live sword
        internal static void ApplySwordStatsNow() { try { ApplySwordStats(true); } catch { } }

        /// <summary>
        /// Each slider stores its value rounded to 2 decimals and saves AvatarCat; the live avatar
        /// changes only through "Apply now". The slider ranges sit inside ApplyStats' clamps: upper
        /// strength 1–40 against 0.1–60.
        /// </summary>
        private static void BuildAvatarMenu(Page top)
        {
            Page p = top.CreatePage("Avatar", Color.cyan, 0, true);
            p.CreateFloat("Health x", Color.cyan, HealthMult.Value, 0.25f, 0.5f, 15f, v => { HealthMult.Value = (float)Math.Round(v, 2); SaveAvatar(); });
            p.CreateFloat("Arm length x", Color.cyan, ArmLengthMult.Value, 0.05f, 0.5f, 2.0f, v => { ArmLengthMult.Value = (float)Math.Round(v, 2); SaveAvatar(); });
            p.CreateFloat("Arm weight x", Color.cyan, ArmMassMult.Value, 0.05f, 0.1f, 3.0f, v => { ArmMassMult.Value = (float)Math.Round(v, 2); SaveAvatar(); });
            p.CreateFloat("Upper strength x", Color.white, StrengthUpperMult.Value, 1f, 1f, 40, v => { StrengthUpperMult.Value = (float)Math.Round(v, 2); SaveAvatar(); });
            p.CreateFloat("Lower strength x", Color.white, StrengthLowerMult.Value, 1f, 1f, 40, v => { StrengthLowerMult.Value = (float)Math.Round(v, 2); SaveAvatar(); });
            p.CreateFloat("Speed x", Color.white, SpeedMult.Value, 0.1f, 0.5f, 10, v => { SpeedMult.Value = (float)Math.Round(v, 2); SaveAvatar(); });
            p.CreateFloat("Agility x", Color.white, AgilityMult.Value, 0.25f, 0.5f, 15f, v => { AgilityMult.Value = (float)Math.Round(v, 2); SaveAvatar(); });
            p.CreateFunction("Apply now (respawn avatar)", Color.yellow, ReapplyAvatar);
        }

        /// <summary>
        /// Failures to write the file are ignored.
        /// </summary>
        internal static void SaveAvatar() { try { AvatarCat.SaveToFile(); } catch { } }

        // re-run the avatar stat multipliers on the player's current avatar
        internal static void ReapplyAvatar()
        {
            try
            {
                // Returns quietly when there is no rig or no avatar; swapping to the same avatar
                // sends it back through the avatar switch, where the multipliers apply.
                var rm = Player.RigManager;
                if (rm == null) return;
                Avatar a = Player.Avatar;
                if (a == null) return;
                rm.SwapAvatar(a); // re-applies stats to the live avatar
                Melon<DalvanixMod>.Logger.Msg("[avatar] stats reapplied");
            }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("avatar reapply: " + e); }
        }

        // The damage lives on StabSlash: StabSlash.stabPoints[].damage / slashBlades[].damage;
        // blunt uses StabSlash.bladeAudio.bluntDamageMult. Weight is the main rigidbody's mass.
        internal static void ApplySwordStats(bool log)
        {
            // Every stab point and blade gets the same value, and only the first non-null entry's
            // old value is kept for the log (−1 when there is none). Two stab points at 3 and 2
            // with a setting of 2.5 both become 2.5 and log as "stab x2 3->2.5".
            if (_sword == null) return;
            string s = "";
            try
            {
                StabSlash ss = _sword.GetComponentInChildren<StabSlash>(true);
                if (ss != null)
                {
                    int np = 0, nb = 0;
                    float oldStab = -1f, oldSlash = -1f, oldBlunt = -1f;
                    var pts = ss.stabPoints;
                    if (pts != null) foreach (StabSlash.StabPoint p in pts) { if (p == null) continue; if (oldStab < 0) oldStab = p.damage; p.damage = Mathf.Max(0f, SwordStabDamage.Value); np++; }
                    var blades = ss.slashBlades;
                    if (blades != null) foreach (StabSlash.SlashBlade k in blades) { if (k == null) continue; if (oldSlash < 0) oldSlash = k.damage; k.damage = Mathf.Max(0f, SwordSlashDamage.Value); nb++; }
                    StabSlash.BladeAudio ba = ss.bladeAudio;
                    if (ba != null) { oldBlunt = ba.bluntDamageMult; ba.bluntDamageMult = Mathf.Max(0f, SwordBluntMult.Value); }
                    s += "stab x" + np + " " + oldStab.ToString("0.##") + "->" + SwordStabDamage.Value.ToString("0.##") + " " +
                         "slash x" + nb + " " + oldSlash.ToString("0.##") + "->" + SwordSlashDamage.Value.ToString("0.##") + " " +
                         "blunt " + oldBlunt.ToString("0.##") + "->" + SwordBluntMult.Value.ToString("0.##");
                }
                else s += "no StabSlash";
            }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("sword stats (damage): " + e); }
            // Kept in its own try, so the mass still applies when the damage part throws.
            try
            {
                Rigidbody mrb = MainSwordRb();
                if (mrb != null) { float m = mrb.mass; mrb.mass = Mathf.Max(0.1f, SwordMass.Value); s += " mass " + m.ToString("0.##") + "->" + mrb.mass.ToString("0.##"); }
            }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("sword stats (mass): " + e); }
            if (log) DLog("[sword] stats " + s);
        }

        // ---------------- position / spawn / lifecycle ----------------

        // position of the holster marker: pelvis (or chest) + configured local offset
        // rotation follows that bone so it stays on the body
        private static void GetHipPose(PhysicsRig phys, out Vector3 pos, out Quaternion rot)
        {
            // Offsets are in the bone's local space, so TransformPoint also applies the bone's
            // scale, and the pose follows the bone as it moves.
            Transform pelvis = phys.m_pelvis;
            if (HipIsRailgun)
            {
                if (RgOnChest.Value)
                {
                    // Stays on the pelvis when the chest is missing or throws.
                    try { if (phys.m_chest != null) pelvis = phys.m_chest; } catch { }
                }
                float tilt = RgTilt.Value * Mathf.Deg2Rad; // muzzle angle below horizontal (0 = straight back)
                // Tilt 0 points the muzzle straight back along −z; 45° gives (0, −0.707, −0.707),
                // down and back; 90° points straight down.
                Vector3 aimDir = new Vector3(0f, -Mathf.Sin(tilt), -Mathf.Cos(tilt));
                // keep the gun on the chosen left/right side
                Vector3 up = (RgX.Value <= 0f) ? Vector3.right : Vector3.left;
                if (!RgGripOut.Value) up = -up; // flipped unless the grip faces out


                pos = pelvis.TransformPoint(new Vector3(RgX.Value, RgY.Value, RgZ.Value));
                rot = pelvis.rotation * Quaternion.LookRotation(aimDir, up) * Quaternion.Euler(RgHipPitch.Value, RgHipYaw.Value, RgHipRoll.Value);
            }
            else
            {
                // Up vector (0, sin t, cos t) with forward along the pelvis' right axis: 30° gives
                // (0, 0.5, 0.866).
                float tilt = SwordTilt.Value * Mathf.Deg2Rad;
                Quaternion tRot = Quaternion.LookRotation(Vector3.right, new Vector3(0f, Mathf.Sin(tilt), Mathf.Cos(tilt)));
                pos = pelvis.TransformPoint(new Vector3(SwordX.Value, SwordY.Value, SwordZ.Value));
                rot = pelvis.rotation * tRot;
            }
        }

        private static void SpawnSword(PhysicsRig phys)
        {
            // The next-spawn time is pushed 3 s ahead before anything can fail, so a failed or
            // stalled spawn is not repeated every frame.
            _spawning = true;
            _spawnStartTime = Time.time;
            _nextSpawnTime = Time.time + 3.0f;
            try
            {
                if (phys.m_pelvis == null) { _spawning = false; return; }
                Vector3 pos; Quaternion rot;
                GetHipPose(phys, out pos, out rot);
                // Inside a server the spawn is asynchronous, so the callback checks the current
                // state again on arrival instead of trusting the state at request time.
                if (FusionSword.InServer)
                {
                    // the weapon is a Fusion entity: synced physics both ways, so the
                    // holstered weapon stays visible to you and the other players.
                    FusionSword.Spawn(HipBarcode, pos, rot, delegate (GameObject go, ushort id)
                    {
                        // A spawn that produced no object still has its id released.
                        if (go == null) { _spawning = false; FusionSword.DespawnId(id); return; }
                        PhysicsRig p2 = GetPhysRig();
                        // A weapon already adopted, a weapon no longer wanted, or no rig all mean
                        // the arrival is surplus, so it is despawned on the network.
                        if (_sword != null || !_wantSword || p2 == null)
                        {
                            Melon<DalvanixMod>.Logger.Msg("[fusion] extra sword id=" + id + ", despawning it");
                            FusionSword.DespawnId(id);
                            _spawning = false;
                            return;
                        }
                        // The entity is claimed in FusionSword before the local Adopt, and the
                        // networked flag is forced true after it.
                        FusionSword.Adopt(id);
                        Adopt(go, p2);
                        _swordNetworked = true;
                    });
                    return;
                }
                // Outside a server the callback adopts only when no weapon is tracked and one is
                // still wanted.
                HelperMethods.SpawnCrate(HipBarcode, pos, rot, Vector3.one, true, go =>
                {
                    if (go == null || _sword != null) return;
                    PhysicsRig p2 = GetPhysRig();
                    if (!_wantSword || p2 == null) return;
                    Adopt(go, p2);
                    _swordNetworked = false;
                }, null);
            }
            catch (Exception e)
            {
                _spawning = false;
                Melon<DalvanixMod>.Logger.Error("sword spawn failed: " + e);
            }
        }

        private static void DespawnSword()
        {
            // Colliders are made solid again before the weapon is released or despawned.
            RestoreSolid();
            // Either the cached flag or a live FusionSword entity sends this down the network
            // path, which releases the hand, retires the entity and clears the local references.
            if (_swordNetworked || FusionSword.HasMyEntity)
            {
                try
                {
                    // release it from your hand first, then retire the sword entity
                    if (_swordHost != null && _swordHost.HandCount() > 0) _swordHost.ForceDetach(false);
                }
                catch { }
                FusionSword.Despawn();
                _sword = null; _swordRbs = null; _swordHost = null; _swordSlot = null; _swordCols = null;
                _returning = false; _physReturn = false; _returnGrav = null; _returnMaxAng = null;
                _swordNetworked = false;
                return;
            }
            // Offline, every other named copy in the scene is removed too, keeping only the
            // tracked one, which is then pooled or destroyed below.
            if (!FusionSword.InServer) DespawnExtras(_sword);
            if (_sword == null) return;
            try
            {
                if (_swordHost != null && _swordHost.HandCount() > 0) _swordHost.ForceDetach(false);
                Poolee po = _sword.GetComponent<Poolee>();
                if (po != null) po.Despawn();
                else UnityEngine.Object.Destroy(_sword);
            }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("sword despawn: " + e); }
            _sword = null; _swordRbs = null; _swordHost = null; _swordSlot = null; _swordCols = null;
            _returning = false; _physReturn = false; _returnGrav = null; _returnMaxAng = null;
        }

        // the sword's own colliders on their dedicated layer - the physical body
        internal const int SwordSolidLayer = 10;
        /// <summary>
        /// Collects only colliders whose GameObject is on SwordSolidLayer; any failure yields
        /// whatever was collected so far, possibly an empty array.
        /// </summary>
        internal static Collider[] SolidSwordColliders(GameObject go)
        {
            List<Collider> list = new List<Collider>();
            try
            {
                foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                    if (c != null && c.gameObject.layer == SwordSolidLayer) list.Add(c);
            }
            catch { }
            return list.ToArray();
        }

        /// <summary>
        /// Filled by Adopt and cleared on level unload; SetHolstered and RestoreSolid toggle
        /// isTrigger on exactly these colliders.
        /// </summary>
        private static Collider[] _swordSolidCols;

        // make the solid colliders solid again (no longer triggers)
        private static void RestoreSolid()
        {
            if (_swordSolidCols == null) return;
            foreach (Collider c in _swordSolidCols)
            {
                try { if (c != null) c.isTrigger = false; } catch { }
            }
        }
        /// <summary>
        /// Holstered: the solid colliders become triggers, so they no longer push the body, and the
        /// bodies are frozen with zero velocity. Drawn: solid colliders and free bodies. Each
        /// collider has its own try, so one bad entry does not stop the rest.
        /// </summary>
        private static void SetHolstered(bool holstered)
        {
            _holstered = holstered;
            if (_swordSolidCols != null)
            {
                foreach (Collider c in _swordSolidCols)
                {
                    try { if (c != null) c.isTrigger = holstered; } catch { }
                }
            }
            if (_swordRbs == null) return;
            foreach (Rigidbody rb in _swordRbs)
            {
                if (rb == null) continue;
                if (!holstered)
                {
                    rb.isKinematic = false;
                }
                else
                {
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    rb.isKinematic = true;
                }
            }
        }

        /// <summary>
        /// Places the weapon at the current hip pose at once, with no animation.
        /// </summary>
        private static void SnapToHip(PhysicsRig phys)
        {
            Vector3 pos; Quaternion rot;
            GetHipPose(phys, out pos, out rot);
            SetPose(pos, rot);
        }

        // ignore sword <-> rig collisions so they pass through
        private static void IgnoreRigCollisions(PhysicsRig phys)
        {
            // Pairs every weapon collider with every rig collider, so 10 weapon colliders and 60
            // rig colliders mean 600 calls; the pairs stay ignored after this method returns.
            _ignoredRig = phys;
            try
            {
                Collider[] swordCols = _sword.GetComponentsInChildren<Collider>(true);
                Collider[] rigCols = phys.GetComponentsInChildren<Collider>(true);
                foreach (Collider c in swordCols)
                    foreach (Collider r in rigCols)
                        if (c != null && r != null) Physics.IgnoreCollision(c, r, true);
            }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("ignore collisions: " + e); }
        }

        // ---------------- menu ----------------

        private static void BuildMenu()
        {
            // The hip page is created before the other pages are added under the root.
            Page root = Page.Root.CreatePage("dalvanix Avatar", Color.cyan, 0, true);
            Page hip = root.CreatePage("Hip weapon", Color.white, 0, true);
            BuildAvatarMenu(root);
            Dropkick.BuildMenu(root);
            Railgun.BuildMenu(root);
            WeaponWheel.BuildMenu(root);
            FistPower.BuildMenu(root);
            Jump.BuildMenu(root);
            GunReload.BuildMenu(root);
            Haptics.BuildMenu(root);
            HealthBar.BuildMenu(root);
            FingerGesture.BuildMenu(root);
            QuickMenu.BuildMenu(root);

            // The weapon is wanted only when enabled and the current avatar matches; the avatar
            // check timer is zeroed so it is due at once, and switching off despawns right away.
            hip.CreateBool("Hip weapon enabled", Color.white, SwordEnabled.Value, v => { SwordEnabled.Value = v; Save(); _wantSword = v && Player.Avatar != null && IsTarget(Player.Avatar); _nextAvatarCheck = 0f; if (!_wantSword) DespawnSword(); });
            // Rounded to 3 decimals; these offsets only move the non-railgun pose.
            hip.CreateFloat("Left/Right (X)", Color.white, SwordX.Value, 0.01f, -1f, 1f, v => { SwordX.Value = (float)Math.Round(v, 3); Save(); });
            hip.CreateFloat("Up/Down (Y)", Color.white, SwordY.Value, 0.01f, -1f, 1f, v => { SwordY.Value = (float)Math.Round(v, 3); Save(); });
            hip.CreateFloat("Fwd/Back (Z)", Color.white, SwordZ.Value, 0.01f, -1f, 1f, v => { SwordZ.Value = (float)Math.Round(v, 3); Save(); });
            hip.CreateFloat("Tilt (deg)", Color.white, SwordTilt.Value, 5f, -90f, 90f, v => { SwordTilt.Value = (float)Math.Round(v, 1); Save(); });
            // railgun hip position/angle ----
            Page rgHip = hip.CreatePage("Railgun hip", Color.cyan, 0, true);
            // GetHipPose reads these entries each time it runs, so a change shows at the next hip
            // placement without a respawn.
            rgHip.CreateFloat("Left/Right (X)", Color.white, RgX.Value, 0.01f, -1f, 1f, v => { RgX.Value = (float)Math.Round(v, 3); Save(); });
            rgHip.CreateFloat("Up/Down (Y)", Color.white, RgY.Value, 0.01f, -1f, 1f, v => { RgY.Value = (float)Math.Round(v, 3); Save(); });
            rgHip.CreateFloat("Fwd/Back (Z)", Color.white, RgZ.Value, 0.01f, -1f, 1f, v => { RgZ.Value = (float)Math.Round(v, 3); Save(); });
            rgHip.CreateBool("Mount on chest (back)", Color.white, RgOnChest.Value, v => { RgOnChest.Value = v; Save(); });
            // ---- fine rotation of the holstered railgun ----
            rgHip.CreateFloat("Pitch (deg)", Color.cyan, RgHipPitch.Value, 15f, -180, 180, v => { RgHipPitch.Value = (float)Math.Round(v, 1); Save(); });
            rgHip.CreateFloat("Yaw (deg)", Color.cyan, RgHipYaw.Value, 15f, -180, 180, v => { RgHipYaw.Value = (float)Math.Round(v, 1); Save(); });
            rgHip.CreateFloat("Roll (deg)", Color.cyan, RgHipRoll.Value, 15f, -180, 180, v => { RgHipRoll.Value = (float)Math.Round(v, 1); Save(); });
            // Prints the hip placement values in one line for copying into defaults.
            rgHip.CreateFunction("Log current hip values", Color.green, () =>
            {
                Melon<DalvanixMod>.Logger.Msg("[railgun] hip X=" + RgX.Value + " Y=" + RgY.Value + " Z=" + RgZ.Value + " tilt=" + RgTilt.Value + " pitch=" + RgHipPitch.Value + " yaw=" + RgHipYaw.Value + " roll=" + RgHipRoll.Value + " gripOut=" + RgGripOut.Value);
            });
            // Range 0–90 matches GetHipPose: 0 points straight back and 90 straight down.
            rgHip.CreateFloat("Muzzle down (deg)", Color.white, RgTilt.Value, 5f, 0f, 90f, v => { RgTilt.Value = (float)Math.Round(v, 1); Save(); });
            RailgunNeon.BuildMenu(hip);
            Page rgGrip = hip.CreatePage("Railgun grip", Color.cyan, 0, true);
            // Grip sliders call ReapplyRailgunGrip so the live gun changes at once; "Grip faces
            // out" does not, since only GetHipPose reads it.
            rgGrip.CreateFloat("Pitch (deg)", Color.white, RgGripPitch.Value, 15f, -180, 180, v => { RgGripPitch.Value = (float)Math.Round(v, 1); Save(); ReapplyRailgunGrip(); });
            rgGrip.CreateFloat("Yaw (deg)", Color.white, RgGripYaw.Value, 15f, -180, 180, v => { RgGripYaw.Value = (float)Math.Round(v, 1); Save(); ReapplyRailgunGrip(); });
            rgGrip.CreateFloat("Roll (deg)", Color.white, RgGripRoll.Value, 15f, -180, 180, v => { RgGripRoll.Value = (float)Math.Round(v, 1); Save(); ReapplyRailgunGrip(); });
            rgGrip.CreateFloat("Railgun size", Color.cyan, RgScale.Value, 0.05f, 0.3f, 2f, v => { RgScale.Value = (float)Math.Round(v, 2); Save(); ReapplyRailgunGrip(); });
            rgGrip.CreateBool("Grip faces out", Color.white, RgGripOut.Value, v => { RgGripOut.Value = v; Save(); });
            rgGrip.CreateFloat("Grab radius (m)", Color.white, RgGrabRadius.Value, 0.005f, 0.02f, 0.15f, v => { RgGrabRadius.Value = (float)Math.Round(v, 3); Save(); ReapplyRailgunGrip(); });
            rgGrip.CreateFloat("Grab height (m)", Color.white, RgGrabHeight.Value, 0.02f, 0.05f, 0.50f, v => { RgGrabHeight.Value = (float)Math.Round(v, 3); Save(); ReapplyRailgunGrip(); });
            rgGrip.CreateFloat("Rotation limit (deg)", Color.gray, RgGripRotLimit.Value, 5f, 5f, 180f, v => { RgGripRotLimit.Value = (float)Math.Round(v, 1); Save(); ReapplyRailgunGrip(); });
            rgGrip.CreateFunction("Log current grip values", Color.green, () =>
            {
                Melon<DalvanixMod>.Logger.Msg("[railgun] grip pitch=" + RgGripPitch.Value + " yaw=" + RgGripYaw.Value + " roll=" + RgGripRoll.Value + " rotLimit=" + RgGripRotLimit.Value);
            });
            // Return settings are saved values only; nothing is applied to the live weapon here.
            hip.CreateFloat("Return delay (sec)", Color.white, SwordReturnDelay.Value, 0.5f, 0f, 30f, v => { SwordReturnDelay.Value = (float)Math.Round(v, 1); Save(); });
            hip.CreateBool("Return animation", Color.white, SwordReturnAnim.Value, v => { SwordReturnAnim.Value = v; Save(); });
            hip.CreateFloat("Return anim time (sec)", Color.white, SwordReturnAnimTime.Value, 0.1f, 0.1f, 3f, v => { SwordReturnAnimTime.Value = (float)Math.Round(v, 2); Save(); });
            hip.CreateFloat("Hip snap distance (m)", Color.white, SwordHipSnap.Value, 0.05f, 0f, 1f, v => { SwordHipSnap.Value = (float)Math.Round(v, 2); Save(); });
            hip.CreateBool("Only I can draw (multi)", Color.yellow, SwordOwnerOnlyDraw.Value, v => { SwordOwnerOnlyDraw.Value = v; Save(); });
            // Despawns now, then clears the spawn flag and zeroes the spawn timer so a new weapon
            // is not held back by the 3 s delay.
            hip.CreateFunction("Respawn weapon", Color.green, () => { DespawnSword(); _spawning = false; _nextSpawnTime = 0f; });
            ArmSlim.BuildMenu(hip);
            // ---- damage & weight (current stats; the live sword updates immediately) ----
            Page stats = hip.CreatePage("Weapon stats", Color.yellow, 0, true);
            // Element references are kept so "Reset to default" can move the sliders along with
            // the values.
            _stabEl = stats.CreateFloat("Stab damage", Color.white, SwordStabDamage.Value, 0.5f, 0f, 100f, v => { SwordStabDamage.Value = (float)Math.Round(v, 2); Save(); ApplySwordStats(true); });
            _slashEl = stats.CreateFloat("Slash damage", Color.white, SwordSlashDamage.Value, 0.5f, 0f, 100f, v => { SwordSlashDamage.Value = (float)Math.Round(v, 2); Save(); ApplySwordStats(true); });
            _massEl = stats.CreateFloat("Weight (kg)", Color.white, SwordMass.Value, 0.1f, 0.1f, 20f, v => { SwordMass.Value = (float)Math.Round(v, 2); Save(); ApplySwordStats(true); });
            _bluntEl = stats.CreateFloat("Blunt damage mult", Color.white, SwordBluntMult.Value, 0.25f, 0f, 20f, v => { SwordBluntMult.Value = (float)Math.Round(v, 2); Save(); ApplySwordStats(true); });
            // Writes the defaults, saves and applies them to the live weapon before refreshing the
            // sliders, so a failed slider refresh cannot undo the reset.
            stats.CreateFunction("Reset to default", Color.green, () =>
            {
                SwordStabDamage.Value = DefaultStabDamage; SwordSlashDamage.Value = DefaultSlashDamage; SwordMass.Value = DefaultSwordMass; SwordBluntMult.Value = DefaultBluntMult;
                Save(); ApplySwordStats(true);
                try { _stabEl.Value = DefaultStabDamage; _slashEl.Value = DefaultSlashDamage; _massEl.Value = DefaultSwordMass; _bluntEl.Value = DefaultBluntMult; } catch { }
            });
        }
        // BoneLib FloatElement refs so "Reset to default" can refresh the sliders
        private static FloatElement _stabEl, _slashEl, _massEl, _bluntEl;

        /// <summary>
        /// Writes only the weapon category; avatar values go through SaveAvatar.
        /// </summary>
        private static void Save() { Cat.SaveToFile(); }
    }
}
