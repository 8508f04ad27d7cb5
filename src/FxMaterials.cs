/*
 * Finds, once per session, a shader fit for see-through additive glow effects, and builds
 * materials from it. The first call to New() runs the search: exact names through Shader.Find
 * first, then a keyword scan over every loaded shader that skips any with "Hidden" in its name.
 * The result is cached in static fields and never searched again, even when nothing was found.
 * New() then pushes the material toward a transparent additive surface, and SetColor writes one
 * colour into whichever tint and emission properties the shader has. Callers must handle a null
 * material from New().
 */
using System.Collections.Generic;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;

namespace Dalvanix;

/// Transparent additive material for fx particles.
/// Find a transparent/additive shader the game already has at runtime; if none is found, New() returns null
/// so the caller can fall back to a default material + emission. With debug logging on, what's available
/// is logged.
internal static class FxMaterials
{
    private static Shader _shader;
    private static bool _searched;
    /// <summary>
    /// Records which shader was picked and how it was found; only the debug log reads it.
    /// </summary>
    private static string _used = "";

    // URP's particle shaders are tried first - Find() is the fast exact path,
    // the keyword scan is the fallback for renamed shaders.
    private static readonly string[] Prefer =
    {
        "Universal Render Pipeline/Particles/Unlit", "Universal Render Pipeline/Unlit",
        "Unlit/Color", "Sprites/Default",
    };
    /// <summary>
    /// The outer loop of the scan runs over these keywords, so their order decides the winner: a
    /// shader matching "additive" beats one matching only "unlit", wherever each sits in the loaded
    /// list.
    /// </summary>
    private static readonly string[] Keywords =
    {
        "additive", "particles/unlit", "particle", "unlit", "emissive", "hologram", "glow",
    };

    private static void Search()
    {
        // Set before searching, so a search that finds nothing is never retried and New() keeps
        // returning null for the rest of the session.
        _searched = true;
        foreach (var n in Prefer)
        {
            Shader s = null;
            // A throwing Find is ignored so the remaining names still get tried.
            try { s = Shader.Find(n); } catch { }
            if (s != null) { _shader = s; _used = n + " (Find)"; break; }
        }
        if (!_shader)
        {
            // fallback for renamed shaders: scan loaded shaders by keyword, in order of preference,
            // and never a Hidden helper
            try
            {
                // Returns every loaded shader, including ones no object is currently using.
                var all = Resources.FindObjectsOfTypeAll<Shader>();
                var names = new List<string>();
                foreach (var kw in Keywords)
                {
                    foreach (var s in all)
                    {
                        if (!s) continue;
                        var n = s.name ?? "";
                        // Example: a shader named "Hidden/Internal-Particle" contains "particle"
                        // but is skipped here.
                        if (n.IndexOf("Hidden", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        if (n.IndexOf(kw, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                        _shader = s; _used = n + " (loaded, '" + kw + "')";
                        break;
                    }
                    if (_shader) break;
                }
                if (Dropkick.DebugLog != null && Dropkick.DebugLog.Value)
                {
                    foreach (var s in all)
                    {
                        // The logged list stops at 60 names, while the count in the message covers
                        // every shader.
                        if (s != null && names.Count < 60) names.Add(s.name);
                    }
                    Melon<DalvanixMod>.Logger.Msg("[railgun] loaded shaders(" + all.Length + "): " + string.Join(" | ", names));
                }
            }
            catch (System.Exception e) { Melon<DalvanixMod>.Logger.Error("railgun shader search: " + e); }
        }
        try
        {
            if (Dropkick.DebugLog != null && Dropkick.DebugLog.Value)
            {
                Melon<DalvanixMod>.Logger.Msg("[railgun] fx shader: " + (_shader ? _used : "none (default material + emission)"));
            }
        }
        catch { }
    }

    internal static Material New()
    {
        if (!_searched) Search();
        // Null tells the caller to fall back to a default material with emission.
        if (!_shader) return null;
        Material m = null;
        try { m = new Material(_shader); }
        catch { return null; }
        // make it a proper transparent additive surface
        try
        {
            // Each property is checked first because the chosen shader may be any preferred or
            // keyword-matched one and expose only some of these.
            if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);                                        // transparent
            if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 2f);                                            // additive
            if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
            if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            m.SetOverrideTag("RenderType", "Transparent");
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.EnableKeyword("_EMISSION");
            m.renderQueue = 3100;
        }
        catch { }
        // If any setup step throws, the partly configured material is still returned.
        return m;
    }

    internal static void SetColor(Material m, Color c, float a = 1f)
    {
        if (!m) return;
        try
        {
            // Alpha is clamped to 0..1, so a=1.5 becomes 1 and a=-0.2 becomes 0.
            c.a = Mathf.Clamp01(a);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
            // Emission gets double the colour: (0, 0.5, 1, 1) becomes (0, 1, 2, 2), alpha
            // included.
            if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * 2f); }
        }
        catch { }
    }
}
