/*
 * On the first physics step after the player leaves the ground, this adds the same upward velocity
 * to every non-kinematic rigidbody of the physics rig. The added amount scales takeoff speed by
 * the square root of the multiplier, and since jump height goes with speed squared, height scales
 * by the multiplier. The boost fires once per airborne period. It is skipped when the multiplier
 * is about 1, during a Dropkick kick, or when the pelvis rises slower than MinTakeoffSpeed. The
 * rigidbody list is cached per rig pointer.
 */
using System;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace Dalvanix
{
    // takeoff boost (Height multiplier).
    internal static class Jump
    {
        internal static MelonPreferences_Category Cat;
        internal static MelonPreferences_Entry<float> Height;

        private const float MinTakeoffSpeed = 1.5f;

        private static Rigidbody[] _rbs;
        private static Rigidbody _pelvisRb;
        /// <summary>
        /// Starts true, so the first airborne step counts as a takeoff.
        /// </summary>
        private static bool _wasGrounded = true;
        private static float _groundedAt = -10f;
        private static IntPtr _rbsRig = IntPtr.Zero;

        internal static void Init()
        {
            Cat = MelonPreferences.CreateCategory("dalvanixJump", "dalvanix TelleVo - Jump");
            Height = Cat.CreateEntry("HeightMultiplier", 1.2f, display_name: "Jump height", description: "Jump height multiplier (1 = normal, 1.2 = 20% higher)");
            Cat.SaveToFile(false);
        }

        internal static void BuildMenu(BoneLib.BoneMenu.Page root)
        {
            var page = root.CreatePage("Jump", Color.white, 0);
            page.CreateFloat("Jump height (x)", Color.white, Height.Value, 0.1f, 1f, 4f,
                v => { Height.Value = (float)System.Math.Round(v, 2); Cat.SaveToFile(false); });
        }

        internal static void OnLevelUnloaded()
        {
            _rbsRig = IntPtr.Zero;
            _rbs = null;
            _pelvisRb = null;
            _wasGrounded = true;
        }

        /// <summary>
        /// Rebuilds only when the rig pointer changes, copying the Il2Cpp array into a managed one.
        /// </summary>
        private static void CacheRbs(PhysicsRig phys)
        {
            if (_rbs != null && _rbsRig == phys.Pointer) return;
            _rbsRig = phys.Pointer;
            var arr = phys.GetComponentsInChildren<Rigidbody>();
            _rbs = new Rigidbody[arr.Length];
            for (int i = 0; i < arr.Length; i++) _rbs[i] = arr[i];
            _pelvisRb = null;
            try { if (phys.m_pelvis != null) _pelvisRb = phys.m_pelvis.GetComponent<Rigidbody>(); } catch { }
        }

        internal static void FixedUpdate()
        {
            float mJump = Height.Value;
            Avatar av = null;
            try { av = BoneLib.Player.Avatar; } catch { }
            // Resetting to true means the next airborne step after becoming a target again counts
            // as a takeoff.
            if (!DalvanixMod.IsTarget(av)) { _wasGrounded = true; return; }
            PhysicsRig phys = DalvanixMod.GetPhysRig();
            if (phys == null) return;

            bool grounded = true;
            // Any exception ends the step without changing the takeoff state.
            try { grounded = phys.physG != null && phys.physG.isGrounded; }
            catch { return; }

            if (grounded)
            {
                _wasGrounded = true;
                _groundedAt = Time.time;
                return;
            }

            // Later airborne steps of the same jump do nothing.
            if (!_wasGrounded) return;
            _wasGrounded = false;

            if (mJump <= 1.001f && mJump >= 0.999f) return;
            if (Dropkick.IsKicking) return;

            CacheRbs(phys);
            if (_pelvisRb == null || _rbs == null) return;

            float vy = _pelvisRb.velocity.y;
            if (vy < MinTakeoffSpeed) return;

            // For example, vy 4 m/s and ×1.2 give extra ≈ 0.38, so the new speed 4.38 yields
            // (4.38/4)² ≈ 1.2 times the height. A multiplier below 1 makes extra negative and
            // lowers the jump.
            float extra = vy * (Mathf.Sqrt(Mathf.Max(0.1f, mJump)) - 1f);
            Vector3 add = Vector3.up * extra;
            foreach (var rb in _rbs)
            {
                if (rb == null || rb.isKinematic) continue;
                rb.velocity += add;
            }
            if (Dropkick.DebugLog.Value)
                Melon<DalvanixMod>.Logger.Msg("[jump] takeoff vy=" + vy.ToString("0.##") + " add=" + extra.ToString("0.##") + " x" + mJump.ToString("0.##"));
        }
    }
}
