// Stand-in for the host game's interaction parts: interactable hosts and grips (grabbing makes the
// object held by that hand), the cylinder grip with pointer-shared settings, weapon slots, stab/slash
// damage holders, guns and magazines, the dent receiver, and the entity marker on spawned objects.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Headless;
using Il2CppSLZ.Marrow.Combat;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowEntity : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow
{
    public class InteractableHost : MonoBehaviour
    {
        internal readonly List<Hand> Hands = new List<Hand>();

        public int HandCount()
        {
            Hands.RemoveAll(h => h == null || h.m_CurrentAttachedGO == null);
            return Hands.Count;
        }

        public void ForceDetach(bool x)
        {
            foreach (var h in Hands.ToArray()) if (h != null) h.Detach();
            Hands.Clear();
        }
    }

    public class Grip : MonoBehaviour
    {
        public void Snatch(Hand h, bool b)
        {
            if (h != null) h.AttachSnapped(this);
        }
    }

    public class ForcePullGrip : MonoBehaviour
    {
        // Flies the object into the hand: it ends up held at its grip.
        public void Pull(Hand h)
        {
            if (h == null) return;
            Component grip = GetComponent<Grip>();
            h.AttachSnapped(grip != null ? grip : this);
        }
    }

    // Its settings live in a table keyed by Pointer, so a wrapper made from the pointer (as the mod makes
    // by reflection) writes what the component itself reads.
    public class CylinderGrip : MonoBehaviour
    {
        private sealed class State { public float rotationLimit = 30f, radius = 0.05f, limit = 0.1f; public bool hasCapB = true; }
        private static readonly Dictionary<IntPtr, State> States = new Dictionary<IntPtr, State>();

        public CylinderGrip() { }
        public CylinderGrip(IntPtr pointer) : base(pointer) { }

        private State S
        {
            get
            {
                if (!States.TryGetValue(Pointer, out var s)) States[Pointer] = s = new State();
                return s;
            }
        }

        public float rotationLimit { get => S.rotationLimit; set => S.rotationLimit = value; }
        public float radius { get => S.radius; set => S.radius = value; }
        public float limit { get => S.limit; set => S.limit = value; }
        public bool hasCapB { get => S.hasCapB; set => S.hasCapB = value; }

        internal static void Forget() => States.Clear();
    }

    public class WeaponSlot : MonoBehaviour { }

    public class InventorySlotReceiver : MonoBehaviour { }

    public class StabSlash : MonoBehaviour
    {
        public class StabPoint { public float damage; }
        public class SlashBlade { public float damage; }
        public class BladeAudio { public float bluntDamageMult = 1f; }

        public Il2CppReferenceArray<StabPoint> stabPoints;
        public Il2CppReferenceArray<SlashBlade> slashBlades;
        public BladeAudio bladeAudio;
    }

    public class Gun : MonoBehaviour { }

    public class Magazine : MonoBehaviour { }

    public class VisualDamageReceiver : MonoBehaviour
    {
        public readonly List<Attack> Received = new List<Attack>();

        public void ReceiveAttack(Attack a)
        {
            Received.Add(a);
            Level.Note("dent on " + gameObject.name + " (" + Level.Fmt(a) + ")");
        }
    }
}
