/*
 * Adds lift at takeoff. FixedUpdate tracks the grounded state across physics ticks, and on the
 * first airborne tick after being grounded it adds one upward velocity to every non-kinematic
 * rigidbody of the physics rig. CacheRbs gathers those bodies once per rig pointer,
 * OnLevelUnloaded drops the cache, and Init must run first so Height exists.
 */
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using Il2CppAvatar = Il2CppSLZ.VRMK.Avatar;

namespace Dalvanix;

// Scales jump height by topping the rig up with extra upward velocity: v = sqrt(2*a*h), so a height
// multiplier m needs Δv = v1*(sqrt(m)-1). We do that on the takeoff FRAME (first airborne FixedUpdate
// after leaving the ground). A tap on both controllers plays as the extra lift lands.
internal static class Jump
{
    internal static MelonPreferences_Category Cat;
    internal static MelonPreferences_Entry<float> Height;

    private const float MinTakeoffSpeed = 1.5f;   // upward velocity below this = not a real jump

    private static Rigidbody[] _rbs;
    private static Rigidbody _pelvisRb;
    private static bool _wasGrounded = true;
    private static float _groundedAt = -10f;
    /// <summary>
    /// Holds the pointer of the rig that _rbs was gathered from; CacheRbs compares it to spot a
    /// different rig and rebuild the list.
    /// </summary>
    private static nint _rbsRig = System.IntPtr.Zero;

    internal static void Init()
    {
        Cat = MelonPreferences.CreateCategory("dalvanixJump", "dalvanix TelleVo - Jump");
        Height = Cat.CreateEntry("HeightMultiplier", 1.2f, "Jump height", "Jump height multiplier (1 = normal, 1.2 = 20% higher)");
        Cat.SaveToFile(false);
    }

    internal static void BuildMenu(Page root)
    {
        Page sub = root.CreatePage("Jump", Color.white);
        sub.CreateFloat("Jump height (x)", Color.white, Height.Value, 0.1f, 1f, 4f, v =>
        {
            Height.Value = (float)System.Math.Round(v, 2);
            Cat.SaveToFile(false);
        });
    }

    // New level = new Avatar and new PhysicsRig; the cached rb list belongs to the old rig, so drop it
    // and start the new scene as grounded.
    internal static void OnLevelUnloaded()
    {
        _rbsRig = System.IntPtr.Zero;
        _rbs = null;
        _pelvisRb = null;
        _wasGrounded = true;
    }

    private static void CacheRbs(PhysicsRig phys)
    {
        if (_rbs != null && _rbsRig == phys.Pointer) return;
        _rbsRig = phys.Pointer;
        var all = phys.GetComponentsInChildren<Rigidbody>();
        _rbs = new Rigidbody[all.Length];
        for (int i = 0; i < all.Length; i++) _rbs[i] = all[i];
        _pelvisRb = null;
        try { if (phys.m_pelvis != null) _pelvisRb = phys.m_pelvis.GetComponent<Rigidbody>(); } catch { }
    }

    internal static void FixedUpdate()
    {
        float mul = Height.Value;
        Il2CppAvatar a = null;
        try { a = Player.Avatar; } catch { }
        if (!DalvanixMod.IsTarget(a)) { _wasGrounded = true; return; }

        PhysicsRig phys = DalvanixMod.GetPhysRig();
        if (phys == null) return;

        bool grounded = true;
        // A missing physG counts as airborne, while an exception skips the tick without touching
        // _wasGrounded.
        try { grounded = phys.physG != null && phys.physG.isGrounded; }
        catch { return; }

        if (grounded) { _wasGrounded = true; _groundedAt = Time.time; return; }
        // Only the first airborne tick after a grounded one gets past this point.
        if (!_wasGrounded) return;

        // The flag is cleared before the later early returns, so a takeoff skipped for any reason
        // is not retried in mid-air.
        _wasGrounded = false;
        if (mul is <= 1.001f and >= 0.999f) return;
        if (Dropkick.IsKicking) return; // a kick's own velocity isn't a jump we scaled
        CacheRbs(phys);
        if (_pelvisRb == null || _rbs == null) return;

        float vy = _pelvisRb.velocity.y;
        // Example: a standing hop rising at 0.8 m/s is below the 1.5 threshold and gets no lift.
        if (vy < MinTakeoffSpeed) return;

        // Example: vy=4 with multiplier 1.2 gives 4*(1.0954-1), about 0.38 m/s added. The Max
        // guards Sqrt against a file value at or below zero, and a multiplier under 1 gives a
        // negative extra.
        float extra = vy * (Mathf.Sqrt(Mathf.Max(0.1f, mul)) - 1f);
        var add = Vector3.up * extra;
        // Every body gets the same delta, so the parts of the rig keep their relative velocities.
        foreach (var rb in _rbs)
        {
            if (rb == null || rb.isKinematic) continue;
            rb.velocity += add;
        }

        // Takeoff cue: the extra lift has no other feedback.
        Haptics.TapBoth();
        if (Dropkick.DebugLog.Value) Melon<DalvanixMod>.Logger.Msg("[jump] takeoff vy=" + vy.ToString("0.##") + " add=" + extra.ToString("0.##") + " x" + mul.ToString("0.##"));
    }
}
