using System.Collections.Generic;
using UnityEngine;
using MelonLoader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppInterop.Runtime;

namespace Dalvanix
{
    // Networked charge orb and beam for the railgun.
    //
    //  * Charge orb: one networked crate, driven to our position with
    //    rigidbody velocity and respawned after a while.
    //  * Beam: networked prefabs at a few fixed lengths (10 / 20 / 40 / 80 m);
    //    the hit distance is snapped up to the next one.
    //
    // Our own copy is hidden locally. Pack v1.2.0+ required.
    internal static class RailNetFx
    {
        /// <summary>
        /// Must be ascending: the first length at least the hit distance minus 0.5 m is chosen, and
        /// anything beyond falls back to the last. For example, 19.6 m gives 20 and 95 m gives 80.
        /// </summary>
        static readonly int[] Lengths = { 10, 20, 40, 80 };
        const string Prefix = "dalvanix.ralroLin.Spawnable.";
        const string ChargeBarcode = Prefix + "dalvanixRailgunCharge";
        /// <summary>
        /// Objects are replaced after 2.6 s while still in use.
        /// </summary>
        const float RespawnAfter = 2.6f;

        class Obj
        {
            public ushort Id;
            public GameObject Go;
            public Rigidbody Rb;
            public Vector3 Pos;
            public Quaternion Rot;
            public float SpawnTime;
            public bool Requested;
            public string Barcode;
            public List<Behaviour> Hidden = new List<Behaviour>(); // lights and audio hidden on our own copy
            public List<Renderer> HiddenR = new List<Renderer>();
            public float DespawnAt = -1f;
        }
        static Obj _orb;
        static Obj _beam;
        static readonly List<Obj> _dying = new List<Obj>(); // despawned when the delay runs out
        static bool _loggedFail;
        static float _failUntil = -1f;

        internal static bool Active
        {
            // A failed spawn sets _failUntil and disables net fx for 30 s, so no spawn is
            // attempted every frame.
            get { return Railgun.NetFx != null && Railgun.NetFx.Value && FusionSword.InServer && Time.time >= _failUntil; }
        }

        internal static void ChargeUpdate(Vector3 pos)
        {
            if (!Active) return;
            // A respawn is needed when there is no orb, when it failed without a request in
            // flight, or when it is older than RespawnAfter.
            if (_orb == null || (_orb.Go == null && !_orb.Requested) || Time.time - _orb.SpawnTime > RespawnAfter)
            {
                if (_orb != null) Kill(_orb, 0f);
                _orb = SpawnObj(ChargeBarcode, pos, Quaternion.identity);
            }
            // Only the target pose is stored here; FixedUpdate drives the body toward it.
            _orb.Pos = pos; _orb.Rot = Quaternion.identity;
        }

        internal static void ChargeEnd()
        {
            if (_orb != null) { Kill(_orb, 0f); _orb = null; }
        }

        internal static void BeamUpdate(Vector3 origin, Vector3 dir, float dist, bool first)
        {
            if (!Active) return;
            // LookRotation needs a non-zero direction, so a near-zero dir falls back to forward.
            Quaternion rot = Quaternion.LookRotation(dir.sqrMagnitude > 1e-6f ? dir : Vector3.forward);
            // Each new shot (first) gets a fresh beam, because the length prefab is picked only at
            // spawn.
            if (first || _beam == null || Time.time - _beam.SpawnTime > RespawnAfter)
            {
                if (_beam != null) Kill(_beam, 0f);
                int len = Lengths[Lengths.Length - 1];
                foreach (int l in Lengths) if (l >= dist - 0.5f) { len = l; break; }
                _beam = SpawnObj(Prefix + "dalvanixRailgunBeam" + len + "m", origin, rot);
            }
            _beam.Pos = origin; _beam.Rot = rot;
        }

        internal static void BeamEnd()
        {
            if (_beam != null) { Kill(_beam, 0f); _beam = null; }
        }

        // Scene change: forget every object and despawn what is still tracked.
        internal static void OnLevelUnloaded()
        {
            // The lists are cleared before despawning so nothing re-enters them during the loop.
            var gone = new List<Obj>(_dying);
            if (_orb != null) gone.Add(_orb);
            if (_beam != null) gone.Add(_beam);
            _orb = null; _beam = null; _dying.Clear();
            foreach (Obj o in gone)
            {
                try { o.DespawnAt = Time.time; if (o.Go != null) DoDespawn(o); } catch { }
            }
        }

        internal static void FixedUpdate()
        {
            Drive(_orb); Drive(_beam);
            for (int i = _dying.Count - 1; i >= 0; i--)
            {
                Obj o = _dying[i];
                // An object in its delay is still driven, so it keeps following its pose until
                // despawned.
                if (Time.time < o.DespawnAt) { Drive(o); continue; }
                _dying.RemoveAt(i); DoDespawn(o);
            }
            UpdatePendingRestore();
        }

        // Restores the hidden parts once a despawned object is really gone, or
        // after RestoreTimeout, when our still active copy is disabled first.
        private static void UpdatePendingRestore()
        {
            for (int i = _restore.Count - 1; i >= 0; i--)
            {
                PendingRestore p = _restore[i];
                bool gone = true;
                try { gone = p.Go == null || !p.Go.activeInHierarchy; } catch { gone = true; }
                // Hidden parts stay hidden until our copy is really gone, so the local player
                // never briefly sees it.
                if (!gone && Time.time - p.Since < RestoreTimeout) continue;
                if (!gone)
                {
                    Melon<DalvanixMod>.Logger.Warning("[railgun] net fx object still active " + RestoreTimeout + "s after despawn request, disabling locally");
                    try { Poolee pp = p.Go.GetComponent<Poolee>(); if (pp != null) pp.Despawn(); else p.Go.SetActive(false); } catch { }
                }
                RestoreLocal(p.O);
                _restore.RemoveAt(i);
            }
        }

        // Moves the body toward the target pose by setting its velocity and
        // angular velocity for the next physics step.
        static void Drive(Obj o)
        {
            if (o == null || o.Rb == null) return;
            try
            {
                if (o.Go == null || !o.Go.activeInHierarchy) return;
                // The floor on dt avoids dividing by zero. Velocity is chosen to cover the whole
                // offset in one physics step.
                float dt = Mathf.Max(Time.fixedDeltaTime, 1e-4f);
                o.Rb.velocity = (o.Pos - o.Rb.position) / dt;
                Quaternion dq = o.Rot * Quaternion.Inverse(o.Rb.rotation);
                float deg; Vector3 axis;
                dq.ToAngleAxis(out deg, out axis);
                // ToAngleAxis returns 0..360 degrees, so mapping to -180..180 makes the body turn
                // the short way.
                if (deg > 180f) deg -= 360f;
                // Identity rotations can yield a NaN or zero axis; angular velocity is zeroed then
                // so NaN never reaches the body.
                if (float.IsNaN(axis.x) || axis.sqrMagnitude < 1e-6f) o.Rb.angularVelocity = Vector3.zero;
                else o.Rb.angularVelocity = axis.normalized * (deg * Mathf.Deg2Rad / dt);
            }
            catch { }
        }

        static Obj SpawnObj(string barcode, Vector3 pos, Quaternion rot)
        {
            // Requested stays true until the callback, so ChargeUpdate does not respawn while the
            // spawn is in flight.
            var o = new Obj { Barcode = barcode, Pos = pos, Rot = rot, SpawnTime = Time.time, Requested = true };
            try
            {
                RailNetFxImpl.Spawn(barcode, pos, rot, delegate(GameObject go, ushort id)
                {
                    o.Requested = false;
                    if (go == null)
                    {
                        _failUntil = Time.time + 30f;
                        if (!_loggedFail) { _loggedFail = true; Melon<DalvanixMod>.Logger.Warning("[railgun] net fx spawn failed: " + barcode + " (is the mod.io pack v1.2.0+ installed?)"); }
                        return;
                    }
                    o.Id = id; o.Go = go;
                    try { o.Rb = go.GetComponent<Rigidbody>(); } catch { }
                    HideLocal(o); // our own copy is hidden locally
                    // The object was replaced or killed before its spawn callback arrived. It is
                    // no longer tracked, so it is despawned immediately.
                    if (!_dying.Contains(o) && o != _orb && o != _beam) { o.DespawnAt = Time.time; DoDespawn(o); } // dead before it spawned
                    DalvanixMod.DLog("[railgun] net fx spawned " + barcode + " id=" + id);
                });
            }
            catch (System.Exception e)
            {
                o.Requested = false;
                Melon<DalvanixMod>.Logger.Error("railgun net fx spawn: " + e);
            }
            return o;
        }

        // Despawns now, or after the delay through the dying list.
        static void Kill(Obj o, float delay)
        {
            if (o == null) return;
            o.DespawnAt = Time.time + delay;
            // With no GameObject yet, only DespawnAt is recorded, and the spawn callback performs
            // the despawn.
            if (o.Go == null) return; // request in flight, spawn callback despawns it
            if (delay <= 0f) { DoDespawn(o); return; }
            if (!_dying.Contains(o)) _dying.Add(o);
        }

        // Despawned objects wait here until they are gone, then their hidden
        // parts are restored; after RestoreTimeout our copy is disabled locally.
        class PendingRestore { public GameObject Go; public Obj O; public float Since; }
        static readonly List<PendingRestore> _restore = new List<PendingRestore>();
        const float RestoreTimeout = 8f;

        static void DoDespawn(Obj o)
        {
            if (o == null || o.Go == null) return;
            // Stop our own motion, then request the despawn and queue the restore.
            try { if (o.Rb != null) { o.Rb.velocity = Vector3.zero; o.Rb.angularVelocity = Vector3.zero; } } catch { }
            // Id 0 means no network id was assigned, so no network despawn is sent for it.
            if (o.Id != 0) FusionSword.DespawnId(o.Id);
            _restore.Add(new PendingRestore { Go = o.Go, O = o, Since = Time.time });
            // Clearing the fields makes a repeated DoDespawn or Kill a no-op.
            o.Go = null; o.Rb = null; o.Id = 0;
        }

        static void HideLocal(Obj o)
        {
            try
            {
                foreach (Renderer r in o.Go.GetComponentsInChildren<Renderer>(true))
                    if (r != null && r.enabled) { r.enabled = false; o.HiddenR.Add(r); }
                foreach (Light l in o.Go.GetComponentsInChildren<Light>(true))
                    if (l != null && l.enabled) { l.enabled = false; o.Hidden.Add(l); }
                foreach (AudioSource s in o.Go.GetComponentsInChildren<AudioSource>(true))
                    if (s != null && s.enabled) { s.Stop(); s.enabled = false; o.Hidden.Add(s); }
            }
            catch { }
        }

        static void RestoreLocal(Obj o)
        {
            try
            {
                foreach (Renderer r in o.HiddenR) if (r != null) r.enabled = true;
                foreach (Behaviour b in o.Hidden) if (b != null) b.enabled = true;
            }
            catch { }
            o.HiddenR.Clear(); o.Hidden.Clear();
        }
    }
}
