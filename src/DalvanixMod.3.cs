/*
 * Keeps a sword on the player's left hip while the worn avatar's object name contains the match
 * string, and also runs the mod's startup, per-frame dispatch and settings menu. OnInitializeMelon
 * creates the saved preferences, initialises the other feature classes and builds the BoneMenu
 * pages; OnUpdate and OnFixedUpdate forward each frame to those features, each in its own try
 * block so one failure does not stop the others. SpawnSword creates the sword either locally or
 * through FusionSword when in a server, and Adopt then caches its rigidbodies, colliders and host
 * and holsters it, kinematic, at the hip. Holstering turns the solid-layer colliders into
 * triggers. A fly-back either writes the transform every frame or, for a networked copy, steers
 * the main rigidbody by velocity in FixedReturn. All state is static and is reset together when a
 * level unloads.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.VRMK;
using MelonLoader;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace Dalvanix;

/// <summary>
/// dalvanix TelleVo
///  - the avatar gets boosted speed / strength / agility / vitality
///  - a sword hangs on the left hip; when dropped it returns to the hip after a delay
/// </summary>
public partial class DalvanixMod : MelonMod
{
    /// <summary>
    /// Spawn barcode passed to both the networked spawn and HelperMethods.SpawnCrate in SpawnSword.
    /// </summary>
    public const string SwordBarcode = "dalvanix.ralroLin.Spawnable.dalvanixSword";

    /// <summary>
    /// IsTarget matches this as a case-insensitive substring of the avatar's GameObject name.
    /// </summary>
    public const string AvatarMatch = "dalvanix";
    /// <summary>
    /// IsSwordObject looks for this substring, case-insensitively, in the names of active objects
    /// that carry an InteractableHost, so sword copies are found by name rather than by barcode.
    /// </summary>
    public const string SwordName = "dalvanix_Sword";

    /// <summary>
    /// ApplyStats multiplies the avatar's current values by these factors on every call. For
    /// example, a speed of 1.2 becomes 3.0 and a vitality of 2 becomes 9.
    /// </summary>
    private const float SpeedMult = 2.5f;
    private const float StrengthUpperMult = 20f;
    private const float StrengthLowerMult = 20f;
    private const float AgilityMult = 4f;
    private const float VitalityMult = 4.5f;

    /// <summary>
    /// HeldByMe uses this hand-to-sword distance of 0.35 m as a fallback. It is compared squared
    /// (0.1225) against sqrMagnitude to avoid a square root.
    /// </summary>
    private const float MyHandNearDistance = 0.35f;
    private const float StealConfirmSeconds = 0.15f;
    private const float StealRespawnInterval = 1.5f;

    /// <summary>
    /// OnInitializeMelon creates the preference category and its entries; Save writes them back to
    /// disk after each menu change.
    /// </summary>
    internal static MelonPreferences_Category Cat;
    internal static MelonPreferences_Entry<bool> SwordEnabled;
    internal static MelonPreferences_Entry<float> SwordX;
    internal static MelonPreferences_Entry<float> SwordY;
    internal static MelonPreferences_Entry<float> SwordZ;
    internal static MelonPreferences_Entry<float> SwordTilt;
    internal static MelonPreferences_Entry<float> SwordReturnDelay;
    internal static MelonPreferences_Entry<bool> SwordReturnAnim;
    internal static MelonPreferences_Entry<float> SwordReturnAnimTime;
    internal static MelonPreferences_Entry<bool> SwordOwnerOnlyDraw;
    internal static MelonPreferences_Entry<float> SwordStabDamage;
    internal static MelonPreferences_Entry<float> SwordSlashDamage;
    internal static MelonPreferences_Entry<float> SwordMass;
    internal static MelonPreferences_Entry<float> SwordBluntMult;
    internal static MelonPreferences_Entry<float> SwordHipSnap;

    /// <summary>
    /// Cached sword state. _sword is the adopted root, and the arrays and host below are taken from
    /// it by Adopt and set back to null together by DespawnSword and OnLevelUnloaded.
    /// </summary>
    private static GameObject _sword;
    private static Rigidbody[] _swordRbs;
    private static InteractableHost _swordHost;
    /// <summary>
    /// _spawning stays true while a spawn is in flight and is cleared when a callback adopts or
    /// rejects the result. The spawn callbacks discard a new sword while _wantSword is false, and
    /// the menu toggle sets _wantSword from the enabled flag and the avatar match.
    /// </summary>
    private static bool _spawning;
    private static bool _wantSword;
    /// <summary>
    /// Mirrors the last value passed to SetHolstered.
    /// </summary>
    private static bool _holstered;
    private static float _nextSpawnTime;
    private static float _spawnStartTime;
    /// <summary>
    /// IgnoreRigCollisions records the rig here; Adopt, EndReturn and level unload clear it.
    /// </summary>
    private static PhysicsRig _ignoredRig;
    private static float _nextAvatarCheck;
    private static float _nextScan;
    private static float _nextExtraScan;
    private static WeaponSlot _swordSlot;
    private static Collider[] _swordCols;
    private static InventorySlotReceiver[] _rigReceivers;
    private static PhysicsRig _receiversRig;
    /// <summary>
    /// True when the adopted sword belongs to a network entity. BeginReturn uses it to pick the
    /// rigidbody-driven fly-back, and it sends DespawnSword down the network path.
    /// </summary>
    private static bool _swordNetworked;
    private static float _nextOwnLog;
    private static float _nextStealRespawn;

    /// <summary>
    /// SolidSwordColliders collects colliders whose GameObject is on this layer, and they are
    /// switched between trigger and solid as the sword is holstered and drawn.
    /// </summary>
    internal const int SwordSolidLayer = 10;
    /// <summary>
    /// Read-only access to the adopted sword for the other feature classes; it is null when no
    /// sword is adopted.
    /// </summary>
    internal static GameObject MySwordObject => _sword;

    public override void OnInitializeMelon()
    {
        // Every entry is registered with its default first, and the category is written once after
        // all of them exist.
        Cat = MelonPreferences.CreateCategory("dalvanixSword", "dalvanix TelleVo - Sword");
        SwordEnabled = Cat.CreateEntry("Enabled", true, "Sword enabled", "Attach sword to left hip when wearing the dalvanix avatar");
        SwordX = Cat.CreateEntry("OffsetX", -0.27f, "Offset X", "Left/right from pelvis (negative = left, positive = right)");
        SwordY = Cat.CreateEntry("OffsetY", -0.02f, "Offset Y", "Up/down from pelvis");
        SwordZ = Cat.CreateEntry("OffsetZ", 0.1f, "Offset Z", "Forward/back from pelvis (positive = forward)");
        SwordTilt = Cat.CreateEntry("Tilt", 30f, "Tilt", "Handle tilt up, degrees");
        SwordReturnDelay = Cat.CreateEntry("ReturnDelay", 5f, "Return delay", "Seconds before a dropped sword returns to the hip");
        SwordReturnAnim = Cat.CreateEntry("ReturnAnimation", true, "Return animation", "Sword flies back to the hip instead of teleporting");
        SwordReturnAnimTime = Cat.CreateEntry("ReturnAnimationTime", 0.6f, "Return animation time", "Seconds the fly-back takes");
        SwordOwnerOnlyDraw = Cat.CreateEntry("OwnerOnlyDraw", true, "Only I can draw", "Multiplayer: if another player grabs the sword from your hip, it is taken back to your hip");
        // The stat defaults come from the constants declared further down, which the stats page's
        // reset button also uses, so the two always agree.
        SwordStabDamage = Cat.CreateEntry("StabDamage", DefaultStabDamage, "Stab damage", "Damage of the sword tip (stab)");
        SwordSlashDamage = Cat.CreateEntry("SlashDamage", DefaultSlashDamage, "Slash damage", "Damage of the sword edges (slash)");
        SwordMass = Cat.CreateEntry("Mass", DefaultSwordMass, "Weight (kg)", "Sword weight. Heavier hits harder but swings slower");
        SwordBluntMult = Cat.CreateEntry("BluntMult", DefaultBluntMult, "Blunt damage mult", "Damage multiplier when hitting with the flat/handle");
        // straight back to the hip when you let go right next to the hip
        SwordHipSnap = Cat.CreateEntry("HipSnapDistance", 0.3f, "Hip snap distance", "Let go of the sword within this distance (m) of its hip spot and it goes straight back to the hip (0 = off)");
        Cat.SaveToFile(false);

        // Each feature class is initialised before BuildMenu, which then calls several of their
        // BuildMenu methods to add their pages under the root page.
        Dropkick.Init();
        Jump.Init();
        Railgun.Init();
        WeaponWheel.Init();
        HealthBar.Init();
        FistPower.Init();
        SwordWhip.Init();
        FusionRailgun.TryRegister();
        FusionSwordNet.TryRegister();

        BuildMenu();
        // BoneLib's avatar-switch and level-unload hooks drive the sword's lifecycle through these
        // two handlers.
        Hooking.OnSwitchAvatarPostfix += OnAvatarSwitched;
        Hooking.OnLevelUnloaded += OnLevelUnloaded;
        LoggerInstance.Msg("loaded");
    }

    /// <summary>
    /// Logs only when the dropkick feature's debug preference exists and is switched on. Any
    /// exception while reading it is swallowed, so calling DLog never throws.
    /// </summary>
    internal static void DLog(string s)
    {
        try
        {
            if (Dropkick.DebugLog != null && Dropkick.DebugLog.Value)
                Melon<DalvanixMod>.Logger.Msg(s);
        }
        catch { }
    }

    /// <summary>
    /// -1 is the reset value. Level unload writes it to both fields, and Adopt also writes it to
    /// _releaseTime.
    /// </summary>
    private static float _releaseTime = -1f;
    private static float _stealSince = -1f;
    /// <summary>
    /// Timestamps for RequestOwnership: one throttles the request itself, the other throttles its
    /// log line.
    /// </summary>
    private static float _nextOwnReq, _nextOwnReqLog;
    /// <summary>
    /// Solid-layer colliders of the adopted sword. SetHolstered switches them between trigger and
    /// solid, and RestoreSolid makes them solid again.
    /// </summary>
    private static Collider[] _swordSolidCols;
    private static int _lastSentHolster = -1;   // -1 force gui su kien dau tien
    private static float _nextStateSend;

    /// <summary>
    /// Ask for network ownership of the sword. Throttled to twice a second, logged at most every 3 seconds.
    /// </summary>
    private static void RequestOwnership(string why)
    {
        // Example: calls at t=10.0 and t=10.3 send only one request, and the next can go at 10.5
        // or later. Both timers start at 0, so the very first call always goes through.
        if (Time.time < _nextOwnReq) return;
        _nextOwnReq = Time.time + 0.5f;
        FusionSword.TakeOwnership();
        if (Time.time >= _nextOwnReqLog)
        {
            _nextOwnReqLog = Time.time + 3f;
            DLog($"[fusion] requesting sword ownership ({why}, owner now={FusionSword.OwnerId()})");
        }
    }

    /// <summary>
    /// Base and floor of the fly-back duration factor in BeginReturn, which clamps 0.6 + distance/6
    /// between 0.6 and 2.
    /// </summary>
    private const float HipSnapWindow = 0.6f;

    /// <summary>
    /// Returns the same value as MySwordObject.
    /// </summary>
    internal static GameObject CurrentSword => _sword;

    // true while the sword actually lives in one of our hand grips
    internal static bool SwordHeldByMe
    {
        get
        {
            try
            {
                // HandCount only shows that some hand grips the sword; HeldByMe narrows it to the
                // local player's hands. Any exception reads as not held.
                return _sword != null && _swordHost != null && _swordHost.HandCount() > 0 && HeldByMe();
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Returns null when there is no rig manager yet or when reading it throws, so callers must
    /// check the result.
    /// </summary>
    internal static PhysicsRig GetPhysRig()
    {
        try
        {
            var rig = Player.RigManager;
            if (rig == null) return null;
            return rig.physicsRig;
        }
        catch { return null; }
    }

    /// <summary>
    /// A null avatar never matches. Otherwise the test is a case-insensitive substring match on the
    /// avatar's GameObject name.
    /// </summary>
    internal static bool IsTarget(Avatar avatar)
    {
        if (avatar == null) return false;
        var name = avatar.gameObject.name;
        return name != null && name.IndexOf(AvatarMatch, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Scales a matching avatar's stats in place and leaves every other avatar untouched. Each call
    /// multiplies again, so calling it twice on the same avatar compounds the boost (speed 1
    /// becomes 2.5, then 6.25).
    /// </summary>
    internal static void ApplyStats(Avatar a)
    {
        if (!IsTarget(a)) return;
        a._speed = a._speed * SpeedMult;
        a._strengthUpper = a._strengthUpper * StrengthUpperMult;
        a._strengthLower = a._strengthLower * StrengthLowerMult;
        a._agility = a._agility * AgilityMult;
        a._vitality = a._vitality * VitalityMult;
    }

    private static void OnLevelUnloaded()
    {
        // A networked sword that is still registered when the level unloads is despawned explicitly,
        // so the entity does not linger into the next load.
        try
        {
            // Only a sword with our own entity is handled here, and only while in a server. The
            // despawn is skipped when EntityGone returns true.
            bool networked = FusionSword.InServer && FusionSword.HasMyEntity;
            Melon<DalvanixMod>.Logger.Msg("[sword] level unloaded" + (networked ? $" (networked sword id={FusionSword.MyEntityId})" : ""));
            if (networked && !FusionSword.EntityGone(out _))
            {
                Melon<DalvanixMod>.Logger.Msg("[fusion] sword still registered after level unload, despawning it");
                FusionSword.Despawn();
            }
        }
        catch (Exception e) { Melon<DalvanixMod>.Logger.Error("level unload sword cleanup: " + e); }
        // RestoreSolid must run before _swordSolidCols is nulled below, because it walks that
        // array to turn the triggers back into solid colliders.
        RestoreSolid();
        // Every cached sword reference and flag goes back to its starting value, including
        // _lastSentHolster = -1, so the next sword is adopted from a clean state.
        _sword = null; _swordRbs = null; _swordHost = null;
        _spawning = false; _ignoredRig = null; _releaseTime = -1f;
        _swordSlot = null; _swordCols = null; _rigReceivers = null; _receiversRig = null;
        _returning = false; _physReturn = false; _returnGrav = null; _returnMaxAng = null;
        _swordNetworked = false; _stealSince = -1f;
        _swordSolidCols = null; _lastSentHolster = -1;
        // Network bookkeeping and each feature class are reset after the local sword state.
        FusionSword.Clear();
        FusionSwordNet.OnLevelUnloaded();
        Dropkick.OnLevelUnloaded();
        Railgun.OnLevelUnloaded();
        FusionNpc.OnLevelUnloaded();
        RailNetFx.OnLevelUnloaded();
        Jump.OnLevelUnloaded();
        WeaponWheel.OnLevelUnloaded();
        HealthBar.OnLevelUnloaded();
        FistPower.OnLevelUnloaded();
        SwordWhip.OnLevelUnloaded();
    }

    public override void OnUpdate()
    {
        // Each feature update has its own try block, so an exception in one is logged and the
        // others still run this frame.
        try { FusionSword.LogNetState(); } catch { } // throttled diagnostic
        try { Dropkick.Update(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("dropkick update: " + e); }
        try { Railgun.Update(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("railgun update: " + e); }
        try { WeaponWheel.Update(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("weapon wheel update: " + e); }
        try { HealthBar.Update(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("health bar update: " + e); }
        try { FistPower.Update(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fist update: " + e); }
        try { FusionNpc.Update(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fusion npc update: " + e); }
        // Registration is retried every frame, and any error from it is ignored without logging,
        // unlike the calls around it.
        try { FusionRailgun.TryRegister(); } catch { }
        try { FusionSwordNet.TryRegister(); FusionSwordNet.Update(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("sword net update: " + e); }
    }

    public override void OnFixedUpdate()
    {
        try { Dropkick.FixedUpdate(); }
        catch (Exception e) { Melon<DalvanixMod>.Logger.Error("dropkick fixed: " + e); }
        try { Jump.FixedUpdate(); }
        catch (Exception e) { Melon<DalvanixMod>.Logger.Error("jump fixed: " + e); }
        // FixedReturn does nothing unless a networked fly-back is running. It runs in the physics
        // step because it sets rigidbody velocities each step.
        try { FixedReturn(); }
        catch (Exception e) { Melon<DalvanixMod>.Logger.Error("sword fixed return: " + e); }
        try { RailNetFx.FixedUpdate(); }
        catch (Exception e) { Melon<DalvanixMod>.Logger.Error("railgun net fx fixed: " + e); }
        try { HealthBar.FixedUpdate(); }
        catch (Exception e) { Melon<DalvanixMod>.Logger.Error("health bar fixed: " + e); }
        try { FistPower.FixedUpdate(); }
        catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fist fixed: " + e); }
    }

    /// <summary>
    /// Is this object (or anything parented to it) part of OUR sword?
    /// </summary>
    private static bool IsPartOfSword(GameObject g)
    {
        try
        {
            // Identity is compared by the objects' native Pointer. IsChildOf returns true for the
            // sword root itself and for any descendant of it.
            if (g == null || _sword == null) return false;
            return g.Pointer == _sword.Pointer || g.transform.IsChildOf(_sword.transform);
        }
        catch { return false; }
    }

    /// <summary>
    /// Is the sword in one of our hands? Checks both hands' held object first, then hand distance.
    /// </summary>
    private static bool HeldByMe()
    {
        // 1) the sword sits in one of our hands
        try
        {
            // Because IsPartOfSword accepts descendants, holding any child of the sword counts
            // here too.
            if (IsPartOfSword(Player.GetObjectInHand(Player.LeftHand))) return true;
            if (IsPartOfSword(Player.GetObjectInHand(Player.RightHand))) return true;
        }
        catch { }

        // 2) fallback for the moment BEFORE the hand grip attaches: distance only
        try
        {
            // If _sword is null, the exception lands in the catch below and the method returns
            // false.
            var p = _sword.transform.position;
            const float near2 = MyHandNearDistance * MyHandNearDistance;    // hand-close
            var left = Player.LeftHand;
            var right = Player.RightHand;
            // Worked numbers: a hand 0.3 m away gives 0.09, which is within 0.1225 and counts as
            // holding; a hand at 0.4 m gives 0.16 and does not.
            if (left != null && (left.transform.position - p).sqrMagnitude <= near2) return true;
            if (right != null && (right.transform.position - p).sqrMagnitude <= near2) return true;
        }
        catch { }
        return false;
    }

    // ---- return animation (fly-back to the hip) ----
    private static bool _returning;
    /// <summary>
    /// Start time, duration and starting pose of the fly-back; ComputeReturnPose interpolates from
    /// these values.
    /// </summary>
    private static float _returnStart, _returnDur;
    private static Vector3 _returnFromPos;
    private static Quaternion _returnFromRot;
    private static bool _physReturn;                 // fly the rigidbodies instead of overwriting transforms (networked copy)
    /// <summary>
    /// SetReturnPhysics(true) saves each body's gravity flag and angular-speed limit here, indexed
    /// like _swordRbs, and SetReturnPhysics(false) writes them back.
    /// </summary>
    private static bool[] _returnGrav;
    private static float[] _returnMaxAng;

    /// <summary>
    /// Requires _sword to be set and phys to have a pelvis, since both are read without null
    /// checks.
    /// </summary>
    private static void BeginReturn(PhysicsRig phys)
    {
        _returning = true;
        _returnStart = Time.time;
        _returnFromPos = _sword.transform.position;
        _returnFromRot = _sword.transform.rotation;
        GetHipPose(phys, out var hipPos, out _);
        float dist = Vector3.Distance(_returnFromPos, hipPos);
        // Example: with the default 0.6 s and a sword 3 m away, the factor is 0.6 + 0.5 = 1.1, so
        // the trip takes 0.66 s. Beyond 8.4 m the factor reaches its cap of 2, giving 1.2 s at
        // most.
        _returnDur = SwordReturnAnimTime.Value * Mathf.Clamp(HipSnapWindow + dist / 6f, HipSnapWindow, 2f);
        // A networked copy keeps simulating and is steered by velocity in FixedReturn. A local
        // copy is made kinematic and placed by SetPose on every frame.
        _physReturn = _swordNetworked;
        if (_physReturn) SetReturnPhysics(true); else SetKinematic(true);
        // phantom: no bonks on walls / the ground / NPCs while it flies back
        SetCollidersEnabled(false);
    }

    // Where the sword should be at a given time of the fly-back (used by the transform-driven
    // fly-back and by the networked fly-back, which drives the rigidbodies instead).
    private static void ComputeReturnPose(PhysicsRig phys, float time, out Vector3 pos, out Quaternion rot)
    {
        GetHipPose(phys, out var hipPos, out var hipRot);
        // Progress runs from 0 to 1. The 0.01 floor on the duration prevents division by zero when
        // the duration is zero.
        float t = Mathf.Clamp01((time - _returnStart) / Mathf.Max(0.01f, _returnDur));
        // ease-out the travel (fast then settling), add a small arc up and a flip spin on the way
        float e = 1f - Mathf.Pow(1f - t, 3f);
        // Worked values: halfway through (t = 0.5), e is 0.875 and the sine is 1, so a 4 m trip
        // sits 87.5% of the way along and 1 m up. The arc height is 25% of the distance, held
        // between 0.15 m and 1.5 m.
        float arc = Mathf.Clamp(Vector3.Distance(_returnFromPos, hipPos) * 0.25f, 0.15f, 1.5f) * Mathf.Sin(Mathf.PI * t);
        pos = Vector3.Lerp(_returnFromPos, hipPos, e) + Vector3.up * arc;
        var settle = Quaternion.Slerp(_returnFromRot, hipRot, e);
        // The extra spin about world up shrinks from 360 degrees to 0 as e reaches 1, so the sword
        // turns once and lands exactly on the hip rotation.
        rot = settle * Quaternion.AngleAxis(360f * (1f - e), Vector3.up);
    }

    private static void UpdateReturn(PhysicsRig phys)
    {
        // The arrival test runs on both kinds of return; on the networked kind the pose itself
        // comes from FixedReturn, not from here.
        float t = Mathf.Clamp01((Time.time - _returnStart) / Mathf.Max(0.01f, _returnDur));
        // networked sword: driven by rigidbody velocity in FixedReturn
        if (!_physReturn)
        {
            ComputeReturnPose(phys, Time.time, out var pos, out var rot);
            SetPose(pos, rot);
        }
        // EndReturn(true) holsters the sword and snaps it exactly onto the hip pose, closing any
        // gap left by the last frame.
        if (t >= 1f) EndReturn(true);
    }

    private static void FixedReturn()
    {
        if (!_returning || !_physReturn) return;
        if (_sword == null || _swordRbs == null) return;
        var phys = GetPhysRig();
        if (phys == null || phys.m_pelvis == null) return;
        var main = MainSwordRb();
        // A kinematic body ignores velocity, so steering is skipped while the main body is
        // kinematic.
        if (main == null || main.isKinematic) return;

        // Aims at the pose one physics step ahead, and sets the velocity to close the gap in
        // exactly that step. For example, a 0.05 m gap with a 0.02 s step gives 2.5 m/s.
        ComputeReturnPose(phys, Time.time + Time.fixedDeltaTime, out var pos, out var rot);
        float dt = Mathf.Max(Time.fixedDeltaTime, 0.0001f);
        main.velocity = (pos - main.position) / dt;
        var delta = rot * Quaternion.Inverse(main.rotation);
        delta.ToAngleAxis(out float angle, out var axis);
        // ToAngleAxis reports 0 to 360 degrees; anything above 180 becomes the shorter negative
        // turn, so 350 becomes -10.
        if (angle > 180f) angle -= 360f;
        // A near-identity delta can give a NaN or zero-length axis; in that case the spin is
        // simply stopped.
        if (float.IsNaN(axis.x) || axis.sqrMagnitude < 1e-6f)
        {
            main.angularVelocity = Vector3.zero;
            return;
        }
        // Converts the remaining angle into radians per second over one step: 9 degrees in 0.02 s
        // is about 7.85 rad/s. SetReturnPhysics raises maxAngularVelocity to 100 during the flight
        // so rates like this are not cut back.
        main.angularVelocity = axis.normalized * (angle * Mathf.Deg2Rad / dt);
    }

    /// <summary>
    /// Prefers the rigidbody on the sword's root transform. Otherwise it returns the first non-null
    /// body in child order, or null if there are none.
    /// </summary>
    private static Rigidbody MainSwordRb()
    {
        if (_swordRbs == null || _sword == null) return null;
        Rigidbody first = null;
        foreach (var rb in _swordRbs)
        {
            if (rb == null) continue;
            if (first == null) first = rb;
            if (rb.transform == _sword.transform) return rb;
        }
        return first;
    }

    /// <summary>
    /// With true, each body's gravity flag and angular limit are saved, then the body is made
    /// dynamic and zeroed with gravity off. With false, the saved values are restored by index and
    /// the arrays dropped. isKinematic is not restored here, because EndReturn calls SetHolstered
    /// right after.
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
                var rb = _swordRbs[i];
                if (rb == null) continue;
                _returnGrav[i] = rb.useGravity;
                _returnMaxAng[i] = rb.maxAngularVelocity;
                rb.isKinematic = false;
                rb.useGravity = false;
                rb.maxAngularVelocity = 100f;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
            return;
        }
        for (int i = 0; i < _swordRbs.Length; i++)
        {
            var rb = _swordRbs[i];
            if (rb == null) continue;
            // The length checks guard against the body array and the saved arrays differing in
            // size.
            if (_returnGrav != null && i < _returnGrav.Length) rb.useGravity = _returnGrav[i];
            if (_returnMaxAng != null && i < _returnMaxAng.Length) rb.maxAngularVelocity = _returnMaxAng[i];
        }
        _returnGrav = null;
        _returnMaxAng = null;
    }

    /// <summary>
    /// Called with false when a flight ends early. In both cases the colliders come back on and the
    /// ignored rig is forgotten.
    /// </summary>
    private static void EndReturn(bool arrived)
    {
        _returning = false;
        // Physics settings are restored before SetHolstered, which then sets the kinematic state
        // for the outcome.
        if (_physReturn) { SetReturnPhysics(false); _physReturn = false; }
        SetCollidersEnabled(true);
        _ignoredRig = null;
        if (arrived)
        {
            // kinematic and holstered at the hip
            SetHolstered(true);
            var phys = GetPhysRig();
            if (phys != null) SnapToHip(phys);
        }
        else
        {
            // interrupted mid flight: it belongs where the player put it
            SetHolstered(false);
        }
    }

    // kinematic = true: no gravity, no NPC recoil ; false = it interacts with the world again
    private static void SetKinematic(bool k)
    {
        // Velocities are cleared only when switching to kinematic; freeing a body keeps whatever
        // velocity it had.
        if (_swordRbs == null) return;
        foreach (var rb in _swordRbs)
        {
            if (rb == null) continue;
            if (k)
            {
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
            rb.isKinematic = k;
        }
    }

    /// <summary>
    /// Switches every sword collider, not only the solid-layer ones, so the flying sword passes
    /// through everything.
    /// </summary>
    private static void SetCollidersEnabled(bool on)
    {
        if (_swordCols == null) return;
        foreach (var c in _swordCols)
            if (c != null) c.enabled = on;
    }

    // write both the kinematic body and the transform itself (the body wins on the refresh)
    private static void SetPose(Vector3 pos, Quaternion rot)
    {
        // The transform is written first; the pose is then also written directly to a rigidbody
        // only if it sits on the root transform.
        var t = _sword.transform;
        t.SetPositionAndRotation(pos, rot);
        if (_swordRbs != null)
        {
            foreach (var rb in _swordRbs)
            {
                if (rb == null) continue;
                if (rb.transform != t) continue;
                rb.position = pos;
                rb.rotation = rot;
            }
        }
    }

    // ---------------------------------------------------------------------------
    // Sword management
    // ---------------------------------------------------------------------------
    private static bool SwordAlive()
    {
        // Returns false and clears _sword when the object has been deactivated or the check
        // throws, so the next pass treats the sword as missing. Other caches such as _swordRbs are
        // left as they are until the next Adopt replaces them.
        if (_sword == null) return false;
        try
        {
            if (!_sword.activeInHierarchy)
            {
                Melon<DalvanixMod>.Logger.Msg("[sword] sword became inactive (despawned?), respawning");
                _sword = null; _returning = false; _physReturn = false;
                return false;
            }
        }
        catch { _sword = null; return false; }
        return true;
    }

    private static bool IsSwordObject(GameObject go)
    {
        try
        {
            if (go == null || !go.activeInHierarchy) return false;
            var n = go.name;
            return n != null && n.IndexOf(SwordName, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Searches every InteractableHost in the scene and keeps the active, sword-named host objects.
    /// Duplicates are removed by comparing native pointers.
    /// </summary>
    private static GameObject[] AllSwordObjects()
    {
        var list = new List<GameObject>();
        var hosts = UnityEngine.Object.FindObjectsOfType<InteractableHost>();
        foreach (var h in hosts)
        {
            if (h == null) continue;
            var root = h.gameObject;
            if (!IsSwordObject(root)) continue;
            if (!list.Exists(x => x.Pointer == root.Pointer)) list.Add(root);
        }
        return list.ToArray();
    }

    /// <summary>
    /// Squared distances are enough to pick the closest. With no pelvis, distances are measured
    /// from the world origin. Returns null when no sword exists.
    /// </summary>
    private static GameObject FindNearestSword(PhysicsRig phys)
    {
        GameObject best = null;
        float bestDist = float.MaxValue;
        Vector3 c = phys.m_pelvis != null ? phys.m_pelvis.position : Vector3.zero;
        foreach (var go in AllSwordObjects())
        {
            float d = (go.transform.position - c).sqrMagnitude;
            if (d < bestDist) { bestDist = d; best = go; }
        }
        return best;
    }

    /// <summary>
    /// Pooled copies go back to their pool through Poolee.Despawn, and the rest are destroyed. With
    /// keep null, every sword found is removed.
    /// </summary>
    private static void DespawnExtras(GameObject keep)
    {
        try
        {
            foreach (var o in AllSwordObjects())
            {
                if (keep != null && o.Pointer == keep.Pointer) continue;
                var poolee = o.GetComponent<Poolee>();
                if (poolee != null) poolee.Despawn();
                else UnityEngine.Object.Destroy(o);
            }
        }
        catch (Exception e) { Melon<DalvanixMod>.Logger.Error("despawn extras: " + e); }
    }

    /// <summary>
    /// Takes over a spawned sword. It caches its components, resets the return and release state,
    /// forces the next holster event to be sent, then holsters the sword at the hip and applies the
    /// stat prefs. The caches must be filled first, because SetHolstered, SnapToHip and
    /// ApplySwordStats all read them.
    /// </summary>
    private static void Adopt(GameObject go, PhysicsRig phys)
    {
        _spawning = false;
        _sword = go;
        // Derived here from the network state; both spawn callbacks then overwrite it according to
        // the path they came from.
        _swordNetworked = FusionSword.InServer && FusionSword.HasMyEntity;
        _swordRbs = go.GetComponentsInChildren<Rigidbody>(true);
        _swordHost = go.GetComponentInChildren<InteractableHost>(true);
        _swordSlot = go.GetComponentInChildren<WeaponSlot>(true);
        _swordCols = go.GetComponentsInChildren<Collider>(true);
        _swordSolidCols = SolidSwordColliders(go);
        _lastSentHolster = -1;      // force-send the first holster event
        _holstered = false;
        _returning = false; _physReturn = false; _returnGrav = null; _returnMaxAng = null;
        _ignoredRig = null;
        _releaseTime = -1f;
        // Colliders are turned back on in case this object was left with them disabled.
        SetCollidersEnabled(true);
        SetHolstered(true);
        SnapToHip(phys);
        ApplySwordStats(true);
        SwordWhip.Recolor(go);
    }

    /// <summary>
    /// Apply the sword's damage values + weight from the mod prefs.
    /// Called on spawn/adopt and from the stat sliders.
    /// </summary>
    internal static void ApplySwordStats(bool log)
    {
        // Damage and mass are applied in separate try blocks, so a failure in one does not stop
        // the other. The log line collects the results of both.
        if (_sword == null) return;
        string info = "";
        try
        {
            var ss = _sword.GetComponentInChildren<StabSlash>(true);
            if (ss != null)
            {
                int stabs = 0, slashes = 0;
                // -1 means no old value was seen. Only the first point's old value is logged, but
                // every point receives the same new value.
                float oldStab = -1f, oldSlash = -1f, oldBlunt = -1f;
                if (ss.stabPoints != null)
                    foreach (var sp in ss.stabPoints)
                    {
                        if (sp == null) continue;
                        if (oldStab < 0f) oldStab = sp.damage;
                        // Negative pref values are raised to 0 before they are applied.
                        sp.damage = Mathf.Max(0f, SwordStabDamage.Value);
                        stabs++;
                    }
                if (ss.slashBlades != null)
                    foreach (var sb in ss.slashBlades)
                    {
                        if (sb == null) continue;
                        if (oldSlash < 0f) oldSlash = sb.damage;
                        sb.damage = Mathf.Max(0f, SwordSlashDamage.Value);
                        slashes++;
                    }
                var ab = ss.bladeAudio;
                if (ab != null)
                {
                    oldBlunt = ab.bluntDamageMult;
                    ab.bluntDamageMult = Mathf.Max(0f, SwordBluntMult.Value);
                }
                info += $"stab x{stabs} {oldStab:0.##}->{SwordStabDamage.Value:0.##} slash x{slashes} {oldSlash:0.##}->{SwordSlashDamage.Value:0.##} blunt {oldBlunt:0.##}->{SwordBluntMult.Value:0.##}";
            }
            else info += "no StabSlash";
        }
        catch (Exception e) { Melon<DalvanixMod>.Logger.Error("sword stats (damage): " + e); }
        try
        {
            var r = MainSwordRb();
            if (r != null)
            {
                float oldMass = r.mass;
                // Only the main rigidbody's mass is set, with a 0.1 kg floor, so a pref of 0
                // becomes 0.1.
                r.mass = Mathf.Max(0.1f, SwordMass.Value);
                info += $" mass {oldMass:0.##}->{r.mass:0.##}";
            }
        }
        catch (Exception e) { Melon<DalvanixMod>.Logger.Error("sword stats (mass): " + e); }
        if (log) DLog("[sword] stats " + info);
    }

    /// <summary>
    /// The X, Y and Z prefs are an offset in pelvis space. The rotation points the sword's forward
    /// along pelvis +X, with its up vector tipped from pelvis-forward toward pelvis-up by the tilt.
    /// At the default 30 degrees the up hint is (0, 0.5, 0.866).
    /// </summary>
    private static void GetHipPose(PhysicsRig phys, out Vector3 pos, out Quaternion rot)
    {
        var pelvis = phys.m_pelvis;
        var offsetLocal = new Vector3(SwordX.Value, SwordY.Value, SwordZ.Value);
        float tilt = SwordTilt.Value * Mathf.Deg2Rad;
        var tiltRot = Quaternion.LookRotation(Vector3.right, new Vector3(0f, Mathf.Sin(tilt), Mathf.Cos(tilt)));
        pos = pelvis.TransformPoint(offsetLocal);
        rot = pelvis.rotation * tiltRot;
    }

    /// <summary>
    /// Used both as the preference defaults and by the reset button.
    /// </summary>
    private const float DefaultStabDamage = 2.5f;
    private const float DefaultSlashDamage = 2f;
    private const float DefaultSwordMass = 1.9f;
    private const float DefaultBluntMult = 1.0f;

    /// <summary>
    /// Marks a spawn as in flight and holds off retries for 3 seconds. The callback adopts the new
    /// object only if no sword is adopted yet, a sword is still wanted and a rig exists.
    /// </summary>
    private static void SpawnSword(PhysicsRig phys)
    {
        _spawning = true;
        _spawnStartTime = Time.time;
        _nextSpawnTime = Time.time + 3f; // Kiem tra lai sau toi da 3 giay
        try
        {
            // Without a pelvis there is no hip pose, so the spawn is abandoned and _spawning is
            // cleared at once.
            if (phys.m_pelvis == null) { _spawning = false; return; }
            GetHipPose(phys, out var pos, out var rot);
            if (FusionSword.InServer)
            {
                // Networked spawn: the sword is a shared networked entity.
                FusionSword.Spawn(SwordBarcode, pos, rot,
                    (go, id) =>
                    {
                        // Failed or rejected network copies are despawned by id so they do not
                        // linger as shared entities. _spawning ends up false on every branch,
                        // because Adopt clears it too.
                        if (go == null) { _spawning = false; FusionSword.DespawnId(id); return; }
                        var p = GetPhysRig();
                        if (_sword != null || !_wantSword || p == null)
                        {
                            Melon<DalvanixMod>.Logger.Msg($"[fusion] extra sword id={id}, despawning it");
                            FusionSword.DespawnId(id);
                            _spawning = false;
                            return;
                        }
                        // The network adoption comes before the local Adopt. _swordNetworked is
                        // then set to true, overriding the value Adopt derived from the network
                        // state.
                        FusionSword.Adopt(id);
                        Adopt(go, p);
                        _swordNetworked = true;
                    });
                return;
            }
            // Offline path: spawns the crate locally at the hip pose and adopts it through the
            // same checks as the networked path.
            HelperMethods.SpawnCrate(SwordBarcode, pos, rot, Vector3.one, true,
                go =>
                {
                    if (go == null || _sword != null) return;
                    var p = GetPhysRig();
                    if (!_wantSword || p == null) return;
                    Adopt(go, p);
                    _swordNetworked = false;
                },
                null);
        }
        catch (Exception e)
        {
            // An exception during the spawn call clears _spawning, but the 3-second retry time set
            // above still applies.
            _spawning = false;
            Melon<DalvanixMod>.Logger.Error("sword spawn failed: " + e);
        }
    }

    /// <summary>
    /// Makes the solid colliders solid first. It then takes the network path if the sword is
    /// networked or an entity of ours exists; otherwise it removes stray local copies and the
    /// adopted sword. Any hand gripping the sword is detached before it is despawned.
    /// </summary>
    private static void DespawnSword()
    {
        RestoreSolid();
        if (_swordNetworked || FusionSword.HasMyEntity)
        {
            // Networked sword: despawn it through the network entity.
            try
            {
                if (_swordHost != null && _swordHost.HandCount() > 0) _swordHost.ForceDetach(false);
            }
            catch { }
            FusionSword.Despawn();
            _sword = null; _swordRbs = null; _swordHost = null; _swordSlot = null; _swordCols = null;
            _returning = false; _physReturn = false; _returnGrav = null; _returnMaxAng = null;
            _swordNetworked = false;
            return;
        }
        // Outside a server, every sword-named copy except the adopted one is removed; when _sword
        // is null, that means all of them.
        if (!FusionSword.InServer) DespawnExtras(_sword);
        if (_sword == null) return;
        try
        {
            if (_swordHost != null && _swordHost.HandCount() > 0) _swordHost.ForceDetach(false);
            var poolee = _sword.GetComponent<Poolee>();
            if (poolee != null) poolee.Despawn();
            else UnityEngine.Object.Destroy(_sword);
        }
        catch (Exception e) { Melon<DalvanixMod>.Logger.Error("sword despawn: " + e); }
        // The fields are reset even if the despawn threw, so a fresh sword can be adopted
        // afterwards.
        _sword = null; _swordRbs = null; _swordHost = null; _swordSlot = null; _swordCols = null;
        _returning = false; _physReturn = false; _returnGrav = null; _returnMaxAng = null;
    }

    // ---------------------------------------------------------------------------
    // Sword holster handling: kinematic + solid colliders as triggers at the hip, physics again once it leaves.
    // ---------------------------------------------------------------------------

    // Colliders on the sword's solid layer
    internal static Collider[] SolidSwordColliders(GameObject go)
    {
        // If the scan throws partway, the colliders collected so far are returned.
        var list = new List<Collider>();
        try
        {
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
            {
                if (c == null) continue;
                if (c.gameObject.layer == SwordSolidLayer) list.Add(c);
            }
        }
        catch { }
        return list.ToArray();
    }

    /// <summary>
    /// Undoes the trigger state set by SetHolstered. Each collider has its own try, so one failure
    /// does not stop the rest.
    /// </summary>
    private static void RestoreSolid()
    {
        if (_swordSolidCols == null) return;
        foreach (var c in _swordSolidCols)
        {
            try { if (c != null) c.isTrigger = false; } catch { }
        }
    }

    /// <summary>
    /// Holstered: solid colliders become triggers, and every body is stopped and made kinematic so
    /// it stays on the hip. Drawn: the colliders become solid again and the bodies dynamic. The
    /// colliders are switched even when there are no rigidbodies.
    /// </summary>
    private static void SetHolstered(bool holstered)
    {
        _holstered = holstered;
        if (_swordSolidCols != null)
        {
            foreach (var c in _swordSolidCols)
            {
                try { if (c != null) c.isTrigger = holstered; } catch { }
            }
        }
        if (_swordRbs == null) return;
        foreach (var rb in _swordRbs)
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

    private static void SnapToHip(PhysicsRig phys)
    {
        GetHipPose(phys, out var pos, out var rot);
        SetPose(pos, rot);
    }

    /// <summary>
    /// Pairs every sword collider with every rig collider, so the number of calls is their product;
    /// for example, 10 sword colliders and 60 rig colliders make 600 calls.
    /// </summary>
    private static void IgnoreRigCollisions(PhysicsRig phys)
    {
        _ignoredRig = phys;
        try
        {
            var swordCols = _sword.GetComponentsInChildren<Collider>(true);
            var rigCols = phys.GetComponentsInChildren<Collider>(true);
            foreach (var a in swordCols)
                foreach (var b in rigCols)
                    if (a != null && b != null)
                        Physics.IgnoreCollision(a, b, true);
        }
        catch (Exception e) { Melon<DalvanixMod>.Logger.Error("ignore collisions: " + e); }
    }

    // ---------------------------------------------------------------------------
    // BoneMenu (BoneLib).
    // ---------------------------------------------------------------------------
    private static void BuildMenu()
    {
        // The Sword page holds placement, return and ownership settings. Each slider rounds its
        // value before storing it and saves straight away.
        var root = Page.Root.CreatePage("dalvanix Avatar", Color.cyan);
        var sword = root.CreatePage("Sword", Color.white);

        Dropkick.BuildMenu(root);
        Railgun.BuildMenu(root);
        WeaponWheel.BuildMenu(root);
        HealthBar.BuildMenu(root);
        FistPower.BuildMenu(root);
        Jump.BuildMenu(root);

        sword.CreateBool("Sword enabled", Color.white, SwordEnabled.Value, v =>
        {
            SwordEnabled.Value = v; Save();
            // Turning the sword off despawns it at once. The avatar-check timer is reset to 0 in
            // both cases.
            _wantSword = v && Player.Avatar != null && IsTarget(Player.Avatar);
            _nextAvatarCheck = 0f;
            if (!_wantSword) DespawnSword();
        });
        sword.CreateFloat("Left/Right (X)", Color.white, SwordX.Value, 0.01f, -1f, 1f,
            v => { SwordX.Value = (float)Math.Round(v, 3); Save(); });
        sword.CreateFloat("Up/Down (Y)", Color.white, SwordY.Value, 0.01f, -1f, 1f,
            v => { SwordY.Value = (float)Math.Round(v, 3); Save(); });
        sword.CreateFloat("Fwd/Back (Z)", Color.white, SwordZ.Value, 0.01f, -1f, 1f,
            v => { SwordZ.Value = (float)Math.Round(v, 3); Save(); });
        sword.CreateFloat("Tilt (deg)", Color.white, SwordTilt.Value, 5f, -90f, 90f,
            v => { SwordTilt.Value = (float)Math.Round(v, 1); Save(); });
        sword.CreateFloat("Return delay (sec)", Color.white, SwordReturnDelay.Value, 0.5f, 0f, 30f,
            v => { SwordReturnDelay.Value = (float)Math.Round(v, 1); Save(); });
        sword.CreateBool("Return animation", Color.white, SwordReturnAnim.Value,
            v => { SwordReturnAnim.Value = v; Save(); });
        sword.CreateFloat("Return anim time (sec)", Color.white, SwordReturnAnimTime.Value, 0.1f, 0.1f, 3f,
            v => { SwordReturnAnimTime.Value = (float)Math.Round(v, 2); Save(); });
        sword.CreateFloat("Hip snap distance (m)", Color.white, SwordHipSnap.Value, 0.05f, 0f, 1f,
            v => { SwordHipSnap.Value = (float)Math.Round(v, 2); Save(); });
        sword.CreateBool("Only I can draw (multi)", Color.yellow, SwordOwnerOnlyDraw.Value,
            v => { SwordOwnerOnlyDraw.Value = v; Save(); });
        // Besides despawning, this clears the spawn flag and the retry time, so a new spawn is not
        // held back by the 3-second wait.
        sword.CreateFunction("Respawn sword", Color.green, () =>
        {
            DespawnSword();
            _spawning = false; _nextSpawnTime = 0f;
        });
        SwordWhip.BuildMenu(sword);

        // damage + weight
        var stats = sword.CreatePage("Sword stats", Color.yellow);
        // Each stat slider stores its rounded value, saves, and re-applies the stats to the
        // current sword at once. The elements are kept so the reset button can move them back.
        _stabEl = stats.CreateFloat("Stab damage", Color.white, SwordStabDamage.Value, 0.5f, 0f, 100f,
            v =>
            {
                SwordStabDamage.Value = (float)Math.Round(v, 2);
                Save();
                ApplySwordStats(true);
            });
        _slashEl = stats.CreateFloat("Slash damage", Color.white, SwordSlashDamage.Value, 0.5f, 0f, 100f,
            v =>
            {
                SwordSlashDamage.Value = (float)Math.Round(v, 2);
                Save();
                ApplySwordStats(true);
            });
        _massEl = stats.CreateFloat("Weight (kg)", Color.white, SwordMass.Value, 0.1f, 0.1f, 20f,
            v =>
            {
                SwordMass.Value = (float)Math.Round(v, 2);
                Save();
                ApplySwordStats(true);
            });
        _bluntEl = stats.CreateFloat("Blunt damage mult", Color.white, SwordBluntMult.Value, 0.25f, 0f, 20f,
            v =>
            {
                SwordBluntMult.Value = (float)Math.Round(v, 2);
                Save();
                ApplySwordStats(true);
            });
        stats.CreateFunction("Reset to default", Color.green, () =>
        {
            SwordStabDamage.Value = DefaultStabDamage;
            SwordSlashDamage.Value = DefaultSlashDamage;
            SwordMass.Value = DefaultSwordMass;
            SwordBluntMult.Value = DefaultBluntMult;
            Save();
            ApplySwordStats(true);
            // refresh the editable values so the menu matches
            try { _stabEl.Value = DefaultStabDamage; _slashEl.Value = DefaultSlashDamage; _massEl.Value = DefaultSwordMass; _bluntEl.Value = DefaultBluntMult; }
            catch { }
        });
    }

    /// <summary>
    /// Set in BuildMenu and read by the reset button.
    /// </summary>
    private static FloatElement _stabEl, _slashEl, _massEl, _bluntEl;

    /// <summary>
    /// Writes the whole preference category to disk; called after every menu change.
    /// </summary>
    private static void Save() => Cat.SaveToFile(false);
}
