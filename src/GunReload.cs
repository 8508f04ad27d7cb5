/*
 * Reload help: while one hand holds a magazine and the other a gun, the magazine hand passes
 * through the gun, and the collisions come back once either is let go.
 */
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dalvanix
{
    /// <summary>
    /// Lets a magazine hand pass the gun it is seating.
    ///
    /// When one hand holds a magazine and the other holds a gun, the magazine hand is told to pass
    /// through that gun. When nothing is being reloaded, no player collision is changed at all.
    ///
    /// It is aimed at the hand, never the body. We touch nothing that would stop you holding a gun.
    /// </summary>
    internal static class GunReload
    {
        internal static MelonPreferences_Category Cat;
        internal static MelonPreferences_Entry<bool> Enabled;
        internal static MelonPreferences_Entry<bool> HandThroughGun;
        internal static MelonPreferences_Entry<bool> MagThroughGun;

        /// <summary>
        /// Parallel lists where _a[i] and _b[i] are one collider pair whose collision Pair disabled
        /// and Clear re-enables. They always grow and clear together.
        /// </summary>
        private static readonly List<Collider> _a = new List<Collider>();
        private static readonly List<Collider> _b = new List<Collider>();
        /// <summary>
        /// Native pointers of the gun and magazine currently paired, so Update can tell the same
        /// reload from a new one.
        /// </summary>
        private static IntPtr _gunPtr = IntPtr.Zero, _magPtr = IntPtr.Zero;
        /// <summary>
        /// Throttles the hand scan to once every 0.1 seconds.
        /// </summary>
        private static float _nextCheck;

        internal static void Init()
        {
            Cat = MelonPreferences.CreateCategory("dalvanixReload", "dalvanix TelleVo - Reload help");
            Enabled = Cat.CreateEntry("Enabled", true, "Reload help",
                description: "While one hand holds a magazine and the other holds a gun, let that hand reach the magwell instead of being blocked by the gun");
            HandThroughGun = Cat.CreateEntry("HandThroughGun", true, "Hand through gun",
                description: "The magazine hand passes through the gun while reloading");
            MagThroughGun = Cat.CreateEntry("MagThroughGun", false, "Magazine through gun",
                description: "The magazine itself passes through the gun body too (try this if the hand reaches but the magazine still will not seat)");
            // Saves right after creating the entries, so their defaults are written to the
            // preferences file.
            Cat.SaveToFile(false);
            Log("ready");
        }

        internal static void BuildMenu(Page top)
        {
            var p = top.CreatePage("Reload", new Color(1f, 0.85f, 0.4f), 0, true);
            // Turning reload help off restores every ignored pair at once. Changing either
            // sub-option also clears, so the next check rebuilds the pairs with the new options.
            p.CreateBool("Reload help", Color.white, Enabled.Value, v => { Enabled.Value = v; Save(); if (!v) Clear("off"); });
            p.CreateBool("Hand through gun", Color.yellow, HandThroughGun.Value, v => { HandThroughGun.Value = v; Save(); Clear("changed"); });
            p.CreateBool("Magazine through gun", Color.yellow, MagThroughGun.Value, v => { MagThroughGun.Value = v; Save(); Clear("changed"); });
        }

        private static void Save() { try { Cat.SaveToFile(false); } catch { } }
        /// <summary>
        /// Logs only when the Dropkick debug setting is on, and any error is swallowed.
        /// </summary>
        private static void Log(string s) { try { if (Dropkick.DebugLog != null && Dropkick.DebugLog.Value) Melon<DalvanixMod>.Logger.Msg("[reload] " + s); } catch { } }

        internal static void OnLevelUnloaded() => Clear("level unloaded");

        /// <summary>
        /// Every disqualifying check clears existing pairs, and those checks run before the
        /// 0.1-second throttle. Collisions therefore return on the first frame the setting, avatar
        /// or rig stops qualifying.
        /// </summary>
        internal static void Update()
        {
            if (Enabled == null || !Enabled.Value) { Clear("disabled"); return; }
            Il2CppSLZ.VRMK.Avatar av = null;
            try { av = BoneLib.Player.Avatar; } catch { }
            if (!DalvanixMod.IsTarget(av)) { Clear("other avatar"); return; }
            var rig = DalvanixMod.GetPhysRig();
            if (rig == null) { Clear("no rig"); return; }
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 0.1f;

            // Which hand holds a magazine, and which hand holds a gun
            Hand magHand = null;
            GameObject magGo = null, gunGo = null;
            // A hand whose held object has a Magazine on it or above it counts as the magazine
            // hand and isn't checked for a gun. When both hands match the same kind, the right
            // hand, scanned second, wins.
            for (int side = 0; side < 2; side++)
            {
                Hand h = null;
                try { h = side == 0 ? rig.leftHand : rig.rightHand; } catch { }
                if (h == null) continue;
                var held = Held(h);
                if (held == null) continue;
                var mag = FindMagazine(held);
                if (mag != null) { magHand = h; magGo = mag; continue; }
                var gun = FindGun(held);
                if (gun != null) gunGo = gun;
            }
            // We have a magazine in one hand and a gun in the other, so that hand is reloading.
            if (magHand == null || magGo == null || gunGo == null) { Clear("not reloading"); return; }

            // Pointer identifies the native object. Example: the same magazine and gun as the last
            // check returns without touching physics, while switching to another magazine clears
            // the old pairs and applies new ones.
            nint gp = gunGo.Pointer, mp = magGo.Pointer;
            // _a.Count > 0 is required too, so a pair that produced no ignored collisions is
            // attempted again on every check.
            if (_a.Count > 0 && gp == _gunPtr && mp == _magPtr) return;
            Clear("new pair");
            Apply(magHand, magGo, gunGo);
        }

        /// <summary>
        /// If HasAttachedObject throws, the hand still tries m_CurrentAttachedGO. Only a definite
        /// false means the hand holds nothing.
        /// </summary>
        private static GameObject Held(Hand h)
        {
            try { if (!h.HasAttachedObject()) return null; } catch { }
            try { return h.m_CurrentAttachedGO; }
            catch { return null; }
        }

        /// <summary>
        /// Searches the held object and its ancestors, and returns the GameObject that carries the
        /// Magazine rather than the grabbed part.
        /// </summary>
        private static GameObject FindMagazine(GameObject go)
        {
            try { var m = go.GetComponentInParent<Magazine>(); if (m != null) return m.gameObject; } catch { }
            return null;
        }

        private static GameObject FindGun(GameObject go)
        {
            try { var gn = go.GetComponentInParent<Gun>(); if (gn != null) return gn.gameObject; } catch { }
            return null;
        }

        /// <summary>
        /// The gun object itself is often not where the push-back comes from, so this walks up to the
        /// topmost Rigidbody above it. We collect the colliders of that WHOLE tree, so wherever the real
        /// body is, we catch it.
        /// </summary>
        private static GameObject Whole(GameObject go)
        {
            if (go == null) return null;
            try
            {
                Rigidbody root = null;
                // Example: the gun sits on child C, under B with a Rigidbody, under A with a
                // Rigidbody, and the loop ends with root = A. With no Rigidbody anywhere up the
                // chain, the gun object itself is returned.
                for (var t = go.transform; t != null; t = t.parent)
                {
                    Rigidbody rb = null;
                    try { rb = t.GetComponent<Rigidbody>(); } catch { }
                    if (rb != null) root = rb; // keep going, the ROOT is the topmost one
                }
                if (root != null) return root.gameObject;
            }
            catch { }
            return go;
        }

        private static void Apply(Hand magHand, GameObject magGo, GameObject gunGo)
        {
            // Gathers the gun's colliders once and pairs them with the hand's and, optionally, the
            // magazine's colliders. The pointers are recorded only when at least one pair was
            // made.
            var gunRoot = Whole(gunGo);

            // The gun's colliders, minus anything that belongs to the magazine
            var gunCols = new List<Collider>();
            try
            {
                foreach (var c in gunRoot.GetComponentsInChildren<Collider>(true))
                {
                    // Colliders on inactive objects are included here, and only disabled collider
                    // components are skipped.
                    if (c == null || !c.enabled) continue;
                    bool inMag = false;
                    // Magazine colliders are excluded; otherwise, with MagThroughGun on, the
                    // magazine's colliders would be paired with themselves.
                    try { inMag = magGo != null && c.transform.IsChildOf(magGo.transform); } catch { }
                    if (inMag) continue;
                    gunCols.Add(c);
                }
            }
            catch { }
            // With no gun colliders nothing is paired, _a stays empty, and Update tries again on
            // its next check.
            if (gunCols.Count == 0) return;

            int handPairs = 0, magPairs = 0;

            // 1) The hand that is seating the magazine passes through the gun
            if (HandThroughGun.Value)
            {
                var handCols = new List<Collider>();
                try
                {
                    // Every collider on the hand, minus anything that belongs to the magazine
                    foreach (var c in magHand.gameObject.GetComponentsInChildren<Collider>(true))
                    {
                        if (c == null || !c.enabled) continue;
                        bool inMag = false;
                        try { inMag = magGo != null && c.transform.IsChildOf(magGo.transform); } catch { }
                        if (inMag) continue;
                        handCols.Add(c);
                    }
                }
                catch { }
                handPairs = Pair(handCols, gunCols);
            }

            // 2) The magazine itself passes through the gun body (optional, off by default)
            if (MagThroughGun.Value)
            {
                var magCols = new List<Collider>();
                try
                {
                    foreach (var c in magGo.GetComponentsInChildren<Collider>(true))
                        if (c != null && c.enabled) magCols.Add(c);
                }
                catch { }
                // Pair appends to the same _a and _b lists as the hand pass, so one Clear restores
                // both kinds of pair.
                magPairs = Pair(magCols, gunCols);
            }

            // With nothing paired the pointers stay zero, so the next check treats this as a new
            // pair and retries.
            if (_a.Count == 0) return;
            _gunPtr = gunGo.Pointer; _magPtr = magGo.Pointer;
            var gunName = "?"; var rootName = "?"; var magName = "?";
            try { gunName = gunGo.name; } catch { }
            try { rootName = gunRoot.name; } catch { }
            try { magName = magGo.name; } catch { }
            Log("reloading " + gunName + (rootName != gunName ? " (whole " + rootName + ")" : "")
                + " with " + magName + " — hand pairs=" + handPairs + " mag pairs=" + magPairs + " gunCols=" + gunCols.Count);
        }

        /// <summary>
        /// Disables collision for every pair across the two lists and records each one for Clear. A
        /// pair whose IgnoreCollision throws is neither counted nor recorded. Example: 10 hand
        /// colliders and 12 gun colliders give 120 recorded pairs.
        /// </summary>
        private static int Pair(List<Collider> mine, List<Collider> theirs)
        {
            int n = 0;
            for (int i = 0; i < mine.Count; i++)
                for (int j = 0; j < theirs.Count; j++)
                {
                    try
                    {
                        Physics.IgnoreCollision(mine[i], theirs[j], true);
                        _a.Add(mine[i]); _b.Add(theirs[j]); n++;
                    }
                    catch { }
                }
            return n;
        }

        /// <summary>
        /// Re-enables collision for every recorded pair, then empties the lists and pointers. With
        /// nothing recorded, it only resets the pointers and logs nothing.
        /// </summary>
        private static void Clear(string why)
        {
            if (_a.Count == 0) { _gunPtr = _magPtr = IntPtr.Zero; return; }
            int n = 0;
            for (int i = 0; i < _a.Count; i++)
            {
                try
                {
                    // Skip pairs whose colliders have been destroyed.
                    if (_a[i] == null || _b[i] == null) continue;
                    Physics.IgnoreCollision(_a[i], _b[i], false);
                    n++;
                }
                catch { }
            }
            _a.Clear(); _b.Clear(); _gunPtr = _magPtr = IntPtr.Zero;
            Log("restored " + n + " pairs (" + why + ")");
        }
    }
}
