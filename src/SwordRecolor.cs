/*
 * Turns the hip weapon's blade red. Init registers the saved on/off setting; Adopt calls Recolor on
 * every newly adopted weapon. The blade is every material whose own name or whose renderer's
 * object name contains "blade". The first time a material is touched, its colour is recorded under
 * its native pointer, so a weapon adopted with the setting off gets that colour back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MelonLoader;

namespace Dalvanix;

/// Paint the hip weapon's blade red (the quick menu's "Red blade" row).
internal static class SwordRecolor
{
    internal static MelonPreferences_Category Cat;
    internal static MelonPreferences_Entry<bool> Enabled;

    private static readonly Color Red = new Color(0.85f, 0.05f, 0.04f, 1f);
    private static readonly string[] ColorProps = { "_BaseColor", "_Color", "_MainColor" };

    private static void Log(string s) { try { if (Dropkick.DebugLog != null && Dropkick.DebugLog.Value) Melon<DalvanixMod>.Logger.Msg("[recolor] " + s); } catch { } }

    internal static void Init()
    {
        Cat = MelonPreferences.CreateCategory("dalvanixSwordRecolor", "dalvanix TelleVo - Red blade");
        Enabled = Cat.CreateEntry<bool>("Enabled", false, "Red blade", "Paint the hip weapon's blade red");
        // Written right away so the entry exists in the preferences file from the first run.
        Cat.SaveToFile(false);
    }

    private static bool IsBlade(string name) => name != null && name.IndexOf("blade", StringComparison.OrdinalIgnoreCase) >= 0;

    /// Red while Enabled is on; off writes back the colour each blade material was recorded with,
    /// and a material never recoloured is left as built.
    internal static void Recolor(GameObject go)
    {
        // A null Enabled means Init has not run yet.
        if (!go || Enabled == null) return;
        try
        {
            int hit = 0;
            foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!r) continue;
                var mats = r.sharedMaterials;
                if (mats == null) continue;
                foreach (var m in mats)
                {
                    if (!m || !(IsBlade(m.name) || IsBlade(r.gameObject.name))) continue;
                    foreach (string prop in ColorProps)
                    {
                        if (!m.HasProperty(prop)) continue;
                        nint id = m.Pointer;
                        if (!_saved.ContainsKey(id)) _saved[id] = m.GetColor(prop);
                        Color c = Red;
                        c.a = _saved[id].a;
                        m.SetColor(prop, Enabled.Value ? c : _saved[id]);
                        hit++;
                        break;
                    }
                }
            }
            Log((Enabled.Value ? "red" : "as built") + " x" + hit);
        }
        catch (Exception e) { Melon<DalvanixMod>.Logger.Error("recolor: " + e); }
    }

    /// Each blade material's own colour, by native pointer. Cleared on level change.
    private static readonly Dictionary<nint, Color> _saved = new();

    internal static void OnLevelUnloaded() => _saved.Clear();
}
