using System.Collections.Generic;
using UnityEngine;
using MelonLoader;
using Il2CppSLZ.Marrow.PuppetMasta;
using LabFusion.Marrow.Extenders;
using LabFusion.Entities;

namespace Dalvanix
{
    // Ownership plumbing only here: an NPC action runs right away when we may
    // drive that NPC, otherwise it is deferred until we own its entity.
    // In singleplayer both short-circuit.
    internal static class FusionNpc
    {
        // How long a module action waits for ownership before it is dropped,
        // so it never fires minutes later after the handover finally lands.
        const float WaitSeconds = 1.5f;
        /// <summary>
        /// While waiting, ownership is re-requested about every 0.3 s, giving roughly five tries
        /// inside the 1.5 s window.
        /// </summary>
        const float RequestInterval = 0.3f;

        class Pending { public PuppetMaster Pm; public System.Action Act; public string What; public float Start, NextRequest; }
        static readonly List<Pending> _queue = new List<Pending>();

        // True when we (can) own this PuppetMaster's entity and may drive it.
        internal static bool CanActNow(PuppetMaster pm)
        {
            // Outside a server there is no ownership to respect. Errors also fall through to
            // acting, so singleplayer behaviour never depends on Fusion.
            if (pm == null || !FusionSword.InServer) return true;
            try { return FusionNpcImpl.CanAct(pm); }
            catch { return true; }
        }

        // One-shot request that we receive ownership of this entity. Harmless if
        // we already own it.
        internal static void RequestOwnership(PuppetMaster pm)
        {
            if (pm == null || !FusionSword.InServer) return;
            try { FusionNpcImpl.Take(pm); } catch (System.Exception e) { Melon<DalvanixMod>.Logger.Error("fusion npc ownership: " + e); }
        }

        // Run act now if we may drive this NPC, otherwise queue it until we do.
        // Returns true when it ran immediately. Update repeats the request until
        // ownership arrives or the wait runs out.
        internal static bool RunWhenOwned(PuppetMaster pm, System.Action act, string what)
        {
            // A null action is neither run nor queued.
            if (act == null) return false;
            if (CanActNow(pm))
            {
                try { act(); } catch (System.Exception e) { Melon<DalvanixMod>.Logger.Error("npc action (" + what + "): " + e); }
                return true;
            }
            // A newer action for the same NPC replaces the older one, matched by native pointer
            // rather than wrapper identity.
            _queue.RemoveAll(p => p.Pm != null && p.Pm.Pointer == pm.Pointer); // one pending request per NPC
            // Start drives the WaitSeconds timeout. The first re-request comes one interval later
            // because a request is sent just below.
            _queue.Add(new Pending { Pm = pm, Act = act, What = what, Start = Time.time, NextRequest = Time.time + RequestInterval });
            RequestOwnership(pm);
            DalvanixMod.DLog("[fusion] npc " + what + ": not owner, requesting ownership");
            return false;
        }

        internal static void Update()
        {
            if (_queue.Count == 0) return;
            // Iterating backwards keeps indices valid while entries are removed.
            for (int i = _queue.Count - 1; i >= 0; i--)
            {
                Pending p = _queue[i];
                bool alive = false;
                // Accessing a destroyed Il2Cpp object can throw, so any failure counts as dead.
                try { alive = p.Pm != null && p.Pm.gameObject != null; } catch { }
                if (!alive)
                {
                    _queue.RemoveAt(i); // NPC destroyed
                    continue;
                }
                if (CanActNow(p.Pm))
                {
                    _queue.RemoveAt(i);
                    try { p.Act(); } catch (System.Exception e) { Melon<DalvanixMod>.Logger.Error("npc action (" + p.What + "): " + e); }
                    DalvanixMod.DLog("[fusion] npc " + p.What + ": got ownership after " + (Time.time - p.Start).ToString("0.00") + "s, done");
                }
                else if (Time.time - p.Start > WaitSeconds)
                {
                    _queue.RemoveAt(i);
                    DalvanixMod.DLog("[fusion] npc " + p.What + ": ownership not received, skipped");
                }
                else if (Time.time >= p.NextRequest)
                {
                    p.NextRequest = Time.time + RequestInterval;
                    RequestOwnership(p.Pm);
                }
            }
        }

        // Level change: stale requests die.
        internal static void OnLevelUnloaded() { _queue.Clear(); }
    }

    // Type-load guard for this module only: every Fusion type here is
    // only touched from methods that are NOT inlined into the caller. Callers go
    // through FusionNpc, whose own try/catch handles any failure.
    internal static class FusionNpcImpl
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool CanAct(PuppetMaster pm)
        {
            LabFusion.Entities.NetworkEntity ne = null;
            // An NPC with no network entity is not synced, so it is ours to drive.
            if (!PuppetMasterExtender.Cache.TryGet(pm, out ne) || ne == null) return true;
            return ne.IsOwner;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Take(PuppetMaster pm)
        {
            LabFusion.Entities.NetworkEntity ne = null;
            if (!PuppetMasterExtender.Cache.TryGet(pm, out ne) || ne == null) return;
            if (ne.IsOwner) return;
            NetworkEntityManager.TakeOwnership(ne);
        }
    }
}
