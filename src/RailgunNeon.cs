/*
 * Makes the weapon glow by raising emission on its materials, chosen by material name, and
 * restores the earlier emission when switched off. Init registers three saved settings and must
 * run before Apply or BuildMenu, which read them. Apply walks every mesh renderer under the gun,
 * gives strips full factor and panels the PanelShare factor, and writes base colour times Strength
 * times factor into each emission property present. The first time a material is touched, its
 * emission colour is recorded under its native pointer so switching off can write it back. Menu
 * changes save and re-run Apply on DalvanixMod.CurrentSword.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using MelonLoader;

namespace Dalvanix;

/// Make the railgun's blue panels and glow strips actually glow.
///
/// Raising each material's emission gives the glow strips their full glow and the panels a share of it,
/// in the material's own colour.
internal static class RailgunNeon
{
    internal static MelonPreferences_Category Cat;
    internal static MelonPreferences_Entry<bool> Enabled;
    internal static MelonPreferences_Entry<float> Strength;
    internal static MelonPreferences_Entry<float> PanelShare;

    private static void Log(string s) => Melon<DalvanixMod>.Logger.Msg("[neon] " + s);

    internal static void Init()
    {
        Cat = MelonPreferences.CreateCategory("dalvanixRailgunNeon");
        Enabled = Cat.CreateEntry<bool>("Enabled", true, "Neon", "Make the railgun's blue panels and glow strips light up");
        Strength = Cat.CreateEntry<float>("Strength", 3f, "Neon strength", "How hard the glow strips burn. 0 = off, 1 = plain, higher = neon");
        PanelShare = Cat.CreateEntry<float>("PanelShare", 0.45f, "Panel share", "How much of that glow the big blue panels get (0 = panels stay matte)");
        // Written right away so the entries and their defaults exist in the preferences file from
        // the first run.
        Cat.SaveToFile(false);
    }

    private static void Save() { try { Cat.SaveToFile(false); } catch { } }

    /// Which materials glow. Everything named *glow* is a strip; the panels (*navy* / *panel*) get a reduced share.
    private static float FactorFor(string name)
    {
        if (string.IsNullOrEmpty(name)) return 0f;
        string n = name.ToLowerInvariant();
        // "glow" is tested first, so a name like "navy_glow" gets the full strip factor, not the
        // panel share.
        if (n.Contains("glow")) return 1f;
        // Clamped, so a value of 1.4 in the file gives the panels 1.
        if (n.Contains("navy") || n.Contains("panel")) return Mathf.Clamp01(PanelShare.Value);
        return 0f;
    }

    /// The material's own tint, so the glow stays the colour the texture says it is.
    private static Color BaseColorOf(Material m)
    {
        try
        {
            if (m.HasProperty("_BaseColor")) return m.GetColor("_BaseColor");
            if (m.HasProperty("_Color")) return m.GetColor("_Color");
            if (m.HasProperty("_MainColor")) return m.GetColor("_MainColor");
        }
        catch { }
        // With no tint property the glow is white, scaled by strength and factor.
        return Color.white;
    }

    /// Set the glow under every emission property name the material has (_Emission, _EmissionColor,
    /// _EmissiveColor, _EmissiveColorLDR). Returns true if at least one took.
    private static bool SetEmission(Material m, Color c, bool on)
    {
        int wrote = 0;
        try
        {
            if (m.HasProperty("_Emission")) { m.SetFloat("_Emission", on ? 1f : 0f); wrote++; }
            // Falloff is not counted in wrote because it carries no glow colour.
            if (m.HasProperty("_EmissionFalloff")) m.SetFloat("_EmissionFalloff", 1f);
            if (m.HasProperty("_EmissionColor")) { m.SetColor("_EmissionColor", c); wrote++; }
            if (m.HasProperty("_EmissiveColor")) { m.SetColor("_EmissiveColor", c); wrote++; }
            if (m.HasProperty("_EmissiveColorLDR")) { m.SetColor("_EmissiveColorLDR", c); wrote++; }
            // The keyword and realtime-emissive flag are set only when something was written.
            if (wrote > 0) { m.EnableKeyword("_EMISSION"); m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive; }
        }
        catch (Exception e) { Log("set emission failed on " + m.name + ": " + e.Message); }
        return wrote > 0;
    }

    /// Walk the gun and light it up (or switch it off again when the toggle is off).
    internal static void Apply(GameObject gun)
    {
        // A null Enabled means Init has not run yet.
        if (!gun || Enabled == null) return;
        try
        {
            int hit = 0, seen = 0;
            var names = new List<string>();
            foreach (var r in gun.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!r) continue;
                // These are shared materials, so a change reaches every renderer that uses them,
                // not only this gun.
                var mats = r.sharedMaterials;
                if (mats == null) continue;
                foreach (var m in mats)
                {
                    if (!m) continue;
                    seen++;
                    float f = FactorFor(m.name);
                    // Materials with factor 0 are neither recorded nor touched.
                    if (f <= 0f) continue;                                           // others keep their own look

                    // Remember what each material shipped with, once, so turning Neon off puts it back.
                    nint id = m.Pointer;
                    if (!_saved.ContainsKey(id))
                    {
                        bool had = false; Color emission = Color.black;
                        // Without _EmissionColor the recorded emission is black, so switching off
                        // writes black.
                        try { if (m.HasProperty("_EmissionColor")) { emission = m.GetColor("_EmissionColor"); had = true; } } catch { }
                        _saved[id] = new Saved { M = m, Emission = emission, Had = had };
                    }

                    // Example: a panel with base (0, 0.4, 1, 1), Strength 3 and share 0.45 gives 3
                    // × 0.45 = 1.35, so (0, 0.54, 1.35, 1.35). When switched off, the recorded
                    // emission is written back with _Emission 0.
                    Color c = Enabled.Value ? BaseColorOf(m) * Mathf.Max(0f, Strength.Value) * f : _saved[id].Emission;
                    if (SetEmission(m, c, Enabled.Value))
                    {
                        hit++; names.Add(m.name);
                    }
                }
            }
            // seen counts every material slot that is present, including repeats and non-glowing
            // ones; hit counts only those that took emission.
            Log((Enabled.Value ? "on" : "off") + " x" + hit + "/" + seen + " strength=" + Strength.Value
                + " [" + string.Join(", ", names.ToArray()) + "]");
        }
        catch (Exception e) { Melon<DalvanixMod>.Logger.Error("neon: " + e); }
    }

    /// Re-light the gun after a settings change.
    private static void Reapply()
    {
        // Apply itself returns at once when no gun is current.
        try { Apply(DalvanixMod.CurrentSword); } catch { }
    }

    internal static void BuildMenu(BoneLib.BoneMenu.Page root)
    {
        var p = root.CreatePage("Railgun neon", Color.cyan);
        // Each callback stores, saves and reapplies, so the gun changes live.
        p.CreateBool("Neon", Color.white, Enabled.Value, (v) => { Enabled.Value = v; Save(); Reapply(); });
        // Range 0..10 in steps of 0.25; the value is rounded to two places before storing.
        p.CreateFloat("Strength", Color.cyan, Strength.Value, 0.25f, 0f, 10f,
            (v) => { Strength.Value = (float)System.Math.Round(v, 2); Save(); Reapply(); });
        p.CreateFloat("Panel share", Color.white, PanelShare.Value, 0.05f, 0f, 1f,
            (v) => { PanelShare.Value = (float)System.Math.Round(v, 2); Save(); Reapply(); });
    }

    /// What each glow material shipped with, so turning Neon off can put it back.
    /// Cleared on level change.
    private struct Saved { public Material M; public Color Emission; public bool Had; }

    private static readonly System.Collections.Generic.Dictionary<nint, Saved> _saved = new();

    internal static void OnLevelUnloaded()
    {
        // Cleared so records from the unloaded level are not matched against materials loaded
        // later.
        _saved.Clear();
    }
}
