/*
 * Thins and shifts the player avatar's arm bones, driven by saved preferences and a menu page.
 * Init creates the preference entries, and BuildMenu binds menu controls to them and saves after
 * every change; the on/off controls also call Dirty. Apply goes through both sides. It thins the
 * forearm, upper arm and hand through Thin and moves the upper arm through Shift, and both find
 * bones by trying candidate names with a depth-first search. Shift keeps each upper arm's
 * first-seen local position in a shared dictionary, so OnLevelUnloaded must clear it, along with
 * the applied state, once the scene's bones are gone.
 */
using System;
using System.Collections.Generic;
using BoneLib.BoneMenu;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace Dalvanix;

/// <summary>
/// Thins the avatar's arms by scaling the arm bones across their length, and can
/// push the arms forward from the shoulder.
///
/// Each arm bone is measured down to the child that points furthest from it, and the
/// bone is scaled down across that axis only, so the arm's length stays the same.
///
/// VISUAL ONLY. Arm length, reach and grabbing are untouched.
/// </summary>
internal static class ArmSlim
{
    internal static MelonPreferences_Category Cat;
    internal static MelonPreferences_Entry<bool> Enabled;
    internal static MelonPreferences_Entry<float> Thickness;
    internal static MelonPreferences_Entry<bool> IncludeUpper;
    internal static MelonPreferences_Entry<bool> IncludeHand;
    internal static MelonPreferences_Entry<float> Forward;

    private static bool _appliedUpper;
    private static bool _appliedHand;
    private static bool _appliedOn;
    private static float _next;

    private static nint _avPtr = IntPtr.Zero;
    private static float _appliedT = -1f;     // thickness last applied (-1 = nothing applied yet)
    private static float _appliedF = -999f;   // forward last applied

    // ---- Forward ----
    //
    // The upper arm's local position as first found, so the forward shift is always
    // applied from the arm's original spot rather than stacking up.
    private static readonly Dictionary<string, Vector3> _baseLocal = new();

    // Candidate bone names for each side; the first name that resolves is used.
    private static readonly string[][] UpperNames = new[]
    {
        new[] { "LeftArm", "LeftUpperArm", "Left Arm", "mixamorig:LeftArm" },
        new[] { "RightArm", "RightUpperArm", "Right Arm", "mixamorig:RightArm" },
    };
    private static readonly string[][] LowerNames = new[]
    {
        new[] { "LeftForeArm", "LeftLowerArm", "Left Forearm", "mixamorig:LeftForeArm" },
        new[] { "RightForeArm", "RightLowerArm", "Right Forearm", "mixamorig:RightForeArm" },
    };
    private static readonly string[][] HandNames = new[]
    {
        new[] { "LeftHand", "Left Hand", "mixamorig:LeftHand" },
        new[] { "RightHand", "Right Hand", "mixamorig:RightHand" },
    };

    internal static void Init()
    {
        Cat = MelonPreferences.CreateCategory("dalvanixArmSlim", "dalvanix TelleVo - Arm look");
        Enabled = Cat.CreateEntry("Enabled", true, "Slim arms",
            "Show the avatar arms a bit thinner. Visual only — arm length, reach and grabbing are untouched");
        Thickness = Cat.CreateEntry("Thickness", 0.85f, "Arm thickness",
            "1 = the avatar as built, 0.85 = 15% thinner. Only the thickness changes, never the length");
        IncludeUpper = Cat.CreateEntry("IncludeUpper", true, "Thin upper arm too",
            "Also thin the upper arm (shoulder to elbow), not just the forearm");
        IncludeHand = Cat.CreateEntry("IncludeHand", false, "Thin hands too",
            "Also thin the hands. Off by default — the hand holds things, so a smaller hand is easier to notice as wrong");
        Forward = Cat.CreateEntry("Forward", 0.05f, "Arms forward",
            "Push the arms forward from the shoulder, in metres. Visual only, but the hand mesh moves with it, so large values make held things look offset");
        // Writes the category straight away, so the new entries and their defaults are saved
        // before anything is changed.
        Cat.SaveToFile(false);
        Log("ready");
    }

    /// <summary>
    /// The "Arm look" page: an on/off for the slim arms, the thickness, whether the
    /// upper arm and the hands are thinned too, and the forward offset.
    /// </summary>
    internal static void BuildMenu(Page root)
    {
        Page page = root.CreatePage("Arm look", new Color(0.6f, 0.9f, 1f), 0, true);
        page.CreateBool("Slim arms", Color.white, Enabled.Value, v => { Enabled.Value = v; Save(); Dirty(); });
        // Thickness moves in 0.05 steps between 0.5 and 1.5. Rounding to two decimals stops
        // repeated float steps from drifting to values such as 0.8500001. Unlike the on/off
        // controls, this one doesn't call Dirty.
        page.CreateFloat("Arm thickness", Color.cyan, Thickness.Value, 0.05f, 0.5f, 1.5f,
            v => { Thickness.Value = (float)Math.Round(v, 2); Save(); });
        page.CreateBool("Upper arm too", Color.cyan, IncludeUpper.Value, v => { IncludeUpper.Value = v; Save(); Dirty(); });
        page.CreateBool("Hands too", Color.cyan, IncludeHand.Value, v => { IncludeHand.Value = v; Save(); Dirty(); });
        // Forward moves in 1 cm steps from -0.20 to 0.30 m and is rounded to three decimals. A
        // negative value moves the arms back.
        page.CreateFloat("Arms forward (m)", Color.cyan, Forward.Value, 0.01f, -0.20f, 0.30f,
            v => { Forward.Value = (float)Math.Round(v, 3); Save(); });
    }



    private static void Save()
    {
        // A failed write is ignored, and the in-memory value stays in effect.
        try { Cat.SaveToFile(false); } catch { }
    }

    private static void Log(string s)
    {
        // Messages are written only while the debug preference exists and is on. Any failure
        // during logging is swallowed.
        try { if (Dropkick.DebugLog != null && Dropkick.DebugLog.Value) Melon<DalvanixMod>.Logger.Msg("[armslim] " + s); }
        catch { }
    }

    /// <summary>
    /// Checked twice a second: on a matching avatar, applies the look when the avatar or a setting
    /// differs from what was applied last. Off applies thickness 1 and no forward shift, which
    /// puts the bones back as built.
    /// </summary>
    internal static void Update()
    {
        if (Enabled == null || Time.time < _next) return;
        _next = Time.time + 0.5f;
        Il2CppSLZ.VRMK.Avatar av = null;
        try { av = BoneLib.Player.Avatar; } catch { }
        if (!DalvanixMod.IsTarget(av)) return;
        bool on = Enabled.Value, upper = IncludeUpper.Value, hand = IncludeHand.Value;
        float t = on ? Thickness.Value : 1f, fwd = on ? Forward.Value : 0f;
        if (av.Pointer == _avPtr && t == _appliedT && fwd == _appliedF && on == _appliedOn && upper == _appliedUpper && hand == _appliedHand) return;
        Apply(av, t, on, upper, hand, fwd);
        _avPtr = av.Pointer; _appliedT = t; _appliedF = fwd; _appliedOn = on; _appliedUpper = upper; _appliedHand = hand;
    }

    /// <summary>Force the next apply to write the change.</summary>
    private static void Dirty() { _appliedT = -999f; }

    /// <summary>Scenes rebuild the avatar and its bones, so the applied state above is stale.</summary>
    internal static void OnLevelUnloaded()
    {
        _avPtr = IntPtr.Zero;
        _appliedT = -1f;
        _appliedF = -999f;
        // Reset so that the next Apply logs its summary again.
        _reported = false;
        // Cleared so that Shift records fresh base positions from the new avatar instead of
        // reusing the old bones' positions.
        _baseLocal.Clear();
    }

    private static bool _reported; // says what it did, once - not on every scene load again

    /// <summary>
    /// Index 0 of each name table is the left side and index 1 is the right. The forearm always
    /// gets t, while the upper arm and hand get t only when on and their own option are both set.
    /// Otherwise they get 1, which writes a scale of one and undoes earlier thinning. Example: t =
    /// 0.85, on, upper true and hand false give a thinned forearm and upper arm and a hand at scale
    /// one. done counts the bones found and scaled, at most six; Shift's result isn't counted.
    /// </summary>
    private static void Apply(Il2CppSLZ.VRMK.Avatar av, float t, bool on, bool upper, bool hand, float fwd)
    {
        Transform root = null;
        try { root = av.transform; } catch { }
        // A missing or unreadable avatar transform ends the call with nothing changed.
        if (root == null) return;

        int done = 0;
        for (int s = 0; s < 2; s++)
        {
            if (Thin(root, LowerNames[s], t)) done++;
            if (Thin(root, UpperNames[s], on && upper ? t : 1f)) done++;
            if (Thin(root, HandNames[s], on && hand ? t : 1f)) done++;
            // Move the whole arm forward from the shoulder, so everything below stays attached.
            Shift(root, UpperNames[s], fwd);
        }
        // The summary is logged once after each reset, and again on every call while the slim look
        // is off.
        if (!_reported || !on)
        {
            _reported = true;
            Log((on ? "적용" : "해제") + " 두께=" + t.ToString("0.##") + " 앞으로=" + fwd.ToString("0.###") + "m"
                + " 위팔=" + upper + " 손=" + hand + " 뼈 " + done + "개");
        }
    }

    // ---- Forward ----
    //
    // The avatar's forward direction is taken into the parent's own space, and the
    // bone is moved from its original local position along it.
    private static bool Shift(Transform root, string[] names, float meters)
    {
        var t = Find(root, names);
        if (t == null) return false;
        var parent = t.parent;
        if (parent == null) return false;

        // The key is the first candidate name, which differs per side. Every shift therefore
        // starts from the stored base: with base (0, 0.1, 0), direction (0, 0, 1) and 0.05, each
        // call gives (0, 0.1, 0.05), never 0.1 after two calls.
        if (!_baseLocal.TryGetValue(names[0], out var b))
        {
            b = t.localPosition;
            _baseLocal[names[0]] = b;
        }

        try
        {
            // A near-zero offset puts the bone back at its base position.
            if (Mathf.Abs(meters) < 0.00001f) { t.localPosition = b; return true; }
            // root.forward is a world direction. It is converted into the parent's space so that
            // it can be added to localPosition.
            var fwd = parent.InverseTransformDirection(root.forward);
            // A direction this short can't be normalized, so the bone is left where it is.
            if (fwd.sqrMagnitude < 1e-08f) return false;
            // Normalizing makes the move exactly meters long in the parent's local units.
            t.localPosition = b + fwd.normalized * meters;
        }
        catch { return false; }
        return true;
    }

    // ---- Thickness ----
    //
    // Scale the bone on every axis except the one it runs along, so the mesh it skins
    // gets narrower without the arm getting shorter.

    private static bool Thin(Transform root, string[] names, float t)
    {
        var b = Find(root, names);
        if (b == null) return false;
        int ax = LongAxis(b);
        // Example: t = 0.85 with long axis 1 gives (0.85, 1, 0.85). The scale is written outright
        // rather than multiplied, so repeated calls don't compound.
        var s = Vector3.one * t;
        s[ax] = 1f;
        try { b.localScale = s; } catch { return false; }
        return true;
    }

    /// <summary>
    /// Which axis the bone runs along - measured down its own children, not read off
    /// its name.
    /// </summary>
    private static int LongAxis(Transform b)
    {
        Vector3 far = Vector3.zero;
        try
        {
            if (b.childCount > 0)
            {
                float best = -1f;
                for (int i = 0; i < b.childCount; i++)
                {
                    var p = b.GetChild(i).localPosition;
                    // The child furthest from the bone's origin decides the axis.
                    if (p.sqrMagnitude > best) { best = p.sqrMagnitude; far = p; }
                }
            }
        }
        catch { }
        // This also covers a failed read, since far is then still zero, and y is used as the
        // fallback.
        if (far.sqrMagnitude < 1e-8f) return 1; // no child to measure against
        float ax = Mathf.Abs(far.x), ay = Mathf.Abs(far.y), az = Mathf.Abs(far.z);
        // Ties go to x, then y. Example: a child at (0.02, 0.28, -0.01) gives axis 1.
        if (ax >= ay && ax >= az) return 0;
        if (ay >= az) return 1;
        return 2;
    }

    // ---- plumbing ----

    private static Transform Find(Transform root, string[] names)
    {
        // Names are tried in order, each with a full search of the tree. An earlier name wins even
        // if a later one sits higher in the hierarchy.
        for (int i = 0; i < names.Length; i++)
        {
            var t = FindDeep(root, names[i]);
            if (t != null) return t;
        }
        return null;
    }

    private static Transform FindDeep(Transform t, string name)
    {
        if (t == null) return null;
        // The search checks a node before its children, so it returns the first match in that
        // order, including root itself.
        if (t.name == name) return t;
        for (int i = 0; i < t.childCount; i++)
        {
            var c = FindDeep(t.GetChild(i), name);
            if (c != null) return c;
        }
        return null;
    }
}
