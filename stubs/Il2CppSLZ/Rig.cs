// Stand-in for the host game's player body: the avatar with its stats (Il2CppSLZ.VRMK.Avatar), the rig
// manager, the physics rig with its limbs and grounder, health, physical hands and the controllers the
// mod polls. A plain model: the rig's bodies keep a rest pose while standing, fly while airborne or
// ragdolled (Level steps them each frame), and controller edges last one frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Headless;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
        // Live stats (what the game uses), recomputed from the base values by ComputeBaseStats.
        public float _speed, _strengthUpper, _strengthLower, _agility, _vitality, _armLength, _massArm;

        // Harness: the avatar's own base values.
        public float baseSpeed = 2f, baseStrengthUpper = 10f, baseStrengthLower = 10f, baseAgility = 1f,
            baseVitality = 2f, baseArmLength = 0.6f, baseMassArm = 3f;

        internal Transform LeftArm, RightArm, LeftHand, RightHand;

        // One overload only: the mod patches it by name.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ComputeBaseStats()
        {
            _speed = baseSpeed; _strengthUpper = baseStrengthUpper; _strengthLower = baseStrengthLower;
            _agility = baseAgility; _vitality = baseVitality; _armLength = baseArmLength; _massArm = baseMassArm;
        }

        // Harness: the live stats as one line.
        public string Stats() => string.Format(CultureInfo.InvariantCulture,
            "speed={0:0.##} strengthUpper={1:0.##} strengthLower={2:0.##} agility={3:0.##} vitality={4:0.##} armLength={5:0.##} massArm={6:0.##}",
            _speed, _strengthUpper, _strengthLower, _agility, _vitality, _armLength, _massArm);
    }
}

namespace Il2CppSLZ.Marrow
{
    using Avatar = Il2CppSLZ.VRMK.Avatar;

    public class Player_Health : Il2CppObjectBase { public float curr_Health = 100f, max_Health = 100f; }

    public class PhysGrounder : Il2CppObjectBase { public bool isGrounded = true; }

    public class PhysLimb : Il2CppObjectBase
    {
        public Rigidbody rbUpper, rbLower, rbEnd;
        public float forceMultiplier = 1f;

        internal IEnumerable<Rigidbody> Bodies() { yield return rbUpper; yield return rbLower; yield return rbEnd; }
    }

    public class PlayerDamageReceiver : MonoBehaviour
    {
        public enum BodyPart { Head, Chest, Pelvis, Hand, LegUpper, LegLower, Foot }
        public BodyPart bodyPart;
    }

    public class HandSFX : MonoBehaviour { public Il2CppReferenceArray<AudioClip> punch, fallbackImpact; }

    public class RigManager : MonoBehaviour
    {
        public Avatar avatar;
        public PhysicsRig physicsRig;
        public Player_Health health = new Player_Health();

        // Harness: the tracked head and controllers (children of the rig, so they move with it).
        public BaseController leftController, rightController;
        public Transform head;

        public void SwapAvatar(Avatar a)
        {
            if (a == null) return;
            if (avatar != null && avatar != a) Destroy(avatar.gameObject);
            if (a.transform.parent != transform)
            {
                a.transform.SetParent(transform, false);
                a.transform.localPosition = Vector3.zero;
                a.transform.localRotation = Quaternion.identity;
            }
            a.gameObject.SetActive(true);
            avatar = a;
            a.ComputeBaseStats();
            Level.Note("avatar " + a.gameObject.name + " on " + gameObject.name + ": " + a.Stats());
            if (this == Level.Player) Level.RaiseAvatarSwapped(a);
        }

        // Harness: the game's own jump; every free body of the rig rises at vy.
        public void Jump(float vy)
        {
            var pr = physicsRig;
            if (pr == null) return;
            pr.physG.isGrounded = false;
            foreach (var rb in pr.GetComponentsInChildren<Rigidbody>())
                if (!rb.isKinematic) rb.velocity = new Vector3(rb.velocity.x, vy, rb.velocity.z);
            Level.Note(gameObject.name + " jumps (vy=" + Level.F(vy) + ")");
        }

        // Harness: puts the whole rig (bodies and controller rig) at pos, standing.
        public void Move(Vector3 pos)
        {
            transform.position = pos;
            var pr = physicsRig;
            if (pr == null) return;
            pr.Repose(true);
            pr.physG.isGrounded = pos.y <= Level.FloorY + 0.001f;
            pr.Sync();
        }
    }

    public class PhysicsRig : MonoBehaviour
    {
        public Transform m_pelvis, m_chest;
        public PhysGrounder physG = new PhysGrounder();
        public PhysLimb legLf = new PhysLimb(), legRt = new PhysLimb();
        public Hand leftHand, rightHand;

        internal RigManager Rig;
        // Rest pose of each body (not the hands) in the rig root's space.
        internal readonly List<(Rigidbody rb, Vector3 pos, Quaternion rot)> Rest = new List<(Rigidbody, Vector3, Quaternion)>();
        private bool _ragdolled;

        // Harness.
        public bool IsRagdolled => _ragdolled;

        public void RagdollRig()
        {
            if (_ragdolled) return;
            _ragdolled = true;
            Level.Note(Rig.gameObject.name + " ragdolled");
        }

        public void UnRagdollRig()
        {
            if (!_ragdolled) return;
            _ragdolled = false;
            FollowPelvis();
            Repose(true);
            physG.isGrounded = Rig.transform.position.y <= Level.FloorY + 0.001f;
            Sync();
            Level.Note(Rig.gameObject.name + " stands up");
        }

        public void PhysicalLegs() => SetLegsKinematic(false);
        public void KinematicLegs() => SetLegsKinematic(true);

        private void SetLegsKinematic(bool k)
        {
            foreach (var leg in new[] { legLf, legRt })
                foreach (var rb in leg.Bodies())
                    if (rb != null) { rb.isKinematic = k; if (k) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; } }
        }

        private Vector3 PelvisRest()
        {
            foreach (var r in Rest) if (r.rb != null && r.rb.transform == m_pelvis) return r.pos;
            return new Vector3(0f, 1f, 0f);
        }

        private bool IsLeg(Rigidbody rb, out PhysLimb limb)
        {
            foreach (var leg in new[] { legLf, legRt })
                foreach (var b in leg.Bodies())
                    if (b == rb) { limb = leg; return true; }
            limb = null;
            return false;
        }

        // Puts a body at its rest pose relative to the rig root.
        private void Pose(Rigidbody rb, Vector3 pos, Quaternion rot, bool still)
        {
            Transform root = Rig.transform;
            rb.transform.SetPositionAndRotation(root.TransformPoint(pos), root.rotation * rot);
            if (still) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        }

        internal void Repose(bool still)
        {
            foreach (var r in Rest) if (r.rb != null) Pose(r.rb, r.pos, r.rot, still);
        }

        // The rig root goes under the pelvis (never below the floor); the bodies keep their world poses.
        internal void FollowPelvis()
        {
            if (m_pelvis == null) return;
            Transform root = Rig.transform;
            Vector3 want = m_pelvis.position - root.rotation * PelvisRest();
            want.y = Mathf.Max(Level.FloorY, want.y);
            var saved = new List<(Transform t, Vector3 p, Quaternion q)>();
            foreach (var rb in GetComponentsInChildren<Rigidbody>(true)) saved.Add((rb.transform, rb.transform.position, rb.transform.rotation));
            root.position = want;
            foreach (var s in saved) s.t.SetPositionAndRotation(s.p, s.q);
        }

        // One physics frame of the plain rig model (after the engine's physics step).
        internal void Step()
        {
            if (Rig == null || m_pelvis == null) return;
            if (!_ragdolled && physG.isGrounded)
            {
                foreach (var r in Rest)
                {
                    if (r.rb == null) continue;
                    // A physical leg with its servo off (forceMultiplier 0) moves freely.
                    if (!r.rb.isKinematic && IsLeg(r.rb, out var limb) && limb.forceMultiplier <= 0f) continue;
                    Pose(r.rb, r.pos, r.rot, true);
                }
                return;
            }
            FollowPelvis();
            foreach (var r in Rest) if (r.rb != null && r.rb.isKinematic) Pose(r.rb, r.pos, r.rot, true);
            // After FollowPelvis the root is on the floor exactly when the pelvis is at or below its rest height.
            bool low = Rig.transform.position.y <= Level.FloorY + 0.001f;
            var pelvisRb = m_pelvis.GetComponent<Rigidbody>();
            float vy = pelvisRb != null ? pelvisRb.velocity.y : 0f;
            if (_ragdolled) { physG.isGrounded = low && vy <= 0.01f; return; }
            if (low && vy <= 0f)
            {
                Repose(true);
                physG.isGrounded = true;
                Level.Note(Rig.gameObject.name + " lands");
            }
        }

        // Hands follow their controllers (unless ragdolled), held objects their hands, avatar hands the physical hands.
        internal void Sync()
        {
            if (Rig == null) return;
            foreach (var h in new[] { leftHand, rightHand })
            {
                if (h == null) continue;
                if (!_ragdolled && h.Controller != null)
                {
                    h.transform.SetPositionAndRotation(h.Controller.transform.position, h.Controller.transform.rotation);
                    var rb = h.GetComponent<Rigidbody>();
                    if (rb != null) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
                }
                h.FollowHeld();
            }
            Avatar av = Rig.avatar;
            if (av == null) return;
            PoseArm(av.LeftArm, av.LeftHand, leftHand);
            PoseArm(av.RightArm, av.RightHand, rightHand);
        }

        private static void PoseArm(Transform arm, Transform handBone, Hand hand)
        {
            if (arm == null || handBone == null || hand == null) return;
            Vector3 dir = hand.transform.position - arm.position;
            if (dir.sqrMagnitude > 1e-6f) arm.rotation = Quaternion.FromToRotation(Vector3.up, dir.normalized);
            handBone.SetPositionAndRotation(hand.transform.position, hand.transform.rotation);
        }
    }

    public class Hand : MonoBehaviour
    {
        public GameObject m_CurrentAttachedGO;

        // Harness.
        public BaseController Controller;
        private Transform _held;
        private Vector3 _offPos;
        private Quaternion _offRot = Quaternion.identity;

        public bool HasAttachedObject() => m_CurrentAttachedGO != null;

        // Harness: grabs go where it is now (it then follows the hand with that offset).
        public void Attach(GameObject go)
        {
            if (go == null) return;
            if (m_CurrentAttachedGO != null) Detach();
            m_CurrentAttachedGO = go;
            _held = HeldRoot(go);
            Quaternion inv = Quaternion.Inverse(transform.rotation);
            _offPos = inv * (_held.position - transform.position);
            _offRot = inv * _held.rotation;
            var host = go.GetComponentInParent<InteractableHost>();
            if (host != null && !host.Hands.Contains(this)) host.Hands.Add(this);
            Level.Note(name + " grabs " + _held.gameObject.name);
        }

        // Harness: lets go.
        public void Detach()
        {
            GameObject go = m_CurrentAttachedGO;
            if (go is null) return;
            InteractableHost host = go ? go.GetComponentInParent<InteractableHost>(true) : null;
            if (host != null) host.Hands.Remove(this);
            string what = _held != null ? _held.gameObject.name : "?";
            m_CurrentAttachedGO = null;
            _held = null;
            Level.Note(name + " releases " + what);
        }

        // Moves the object so that the grip sits in the hand, then holds it.
        internal void AttachSnapped(Component grip)
        {
            Transform root = HeldRoot(grip.gameObject);
            root.rotation = transform.rotation * Quaternion.Inverse(grip.transform.rotation) * root.rotation;
            root.position += transform.position - grip.transform.position;
            foreach (var rb in root.GetComponentsInChildren<Rigidbody>()) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
            Attach(grip.gameObject);
        }

        internal void FollowHeld()
        {
            if (m_CurrentAttachedGO is null) return;
            if (m_CurrentAttachedGO == null || _held == null || !m_CurrentAttachedGO.activeInHierarchy) { Detach(); return; }
            var host = m_CurrentAttachedGO.GetComponentInParent<InteractableHost>();
            if (host != null && host.Hands.Count > 0 && host.Hands[0] != this) return; // the first hand leads
            _held.SetPositionAndRotation(transform.position + transform.rotation * _offPos, transform.rotation * _offRot);
            var rb = _held.GetComponent<Rigidbody>();
            if (rb != null) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        }

        // The whole object that moves with a grab: its InteractableHost, else the topmost body, else itself.
        internal static Transform HeldRoot(GameObject go)
        {
            var host = go.GetComponentInParent<InteractableHost>(true);
            if (host != null) return host.transform;
            Transform top = null;
            for (var t = go.transform; t != null; t = t.parent) if (t.GetComponent<Rigidbody>() != null) top = t;
            return top != null ? top : go.transform;
        }
    }

    public class BaseController : MonoBehaviour
    {
        public const float GripThreshold = 0.25f;

        public bool isBelowGripThreshold = true;

        // Harness.
        public bool IsLeft;
        public List<string> Haptics = new List<string>();
        public static event Action<BaseController, string> HapticPlayed;

        private static readonly List<BaseController> Edged = new List<BaseController>();
        private bool _a, _b, _stick;
        private bool _aDown, _aUp, _bDown, _bUp, _stickDown, _stickUp, _triggerDown;
        private float _trigger, _grip;

        public bool GetAButtonDown() => _aDown;
        public bool GetAButtonUp() => _aUp;
        public bool GetBButtonDown() => _bDown;
        public bool GetBButtonUp() => _bUp;
        public bool GetThumbStickDown() => _stickDown;
        public bool GetThumbStickUp() => _stickUp;
        public bool GetPrimaryInteractionButtonDown() => _triggerDown;
        public float GetPrimaryInteractionButtonAxis() => _trigger;
        public float GetSecondaryInteractionButtonAxis() => _grip;
        public float GetGripForce() => _grip;

        public void HapticAction(float delay, float duration, float frequency, float amplitude)
        {
            var c = CultureInfo.InvariantCulture;
            string line = string.Format(c, "[haptic] {0} delay={1:0.###} dur={2:0.###} freq={3:0.#} amp={4:0.###}",
                IsLeft ? "left" : "right", delay, duration, frequency, amplitude);
            Haptics.Add(line);
            HapticPlayed?.Invoke(this, line);
        }

        // Harness: "a" / "b" / "stick" (on the left controller "x" = a and "y" = b). Edges last one frame.
        public void SetButton(string button, bool down)
        {
            switch ((button ?? "").ToLowerInvariant())
            {
                case "a": case "x": Press(ref _a, ref _aDown, ref _aUp, down); break;
                case "b": case "y": Press(ref _b, ref _bDown, ref _bUp, down); break;
                case "stick": case "thumbstick": Press(ref _stick, ref _stickDown, ref _stickUp, down); break;
                default: throw new ArgumentException("unknown button: " + button);
            }
        }

        // Harness: trigger axis 0..1; crossing 0.5 upward is a press edge.
        public void SetTrigger(float v)
        {
            v = Mathf.Clamp01(v);
            if (_trigger < 0.5f && v >= 0.5f) { _triggerDown = true; Edged.Add(this); }
            _trigger = v;
        }

        // Harness: grip axis / force 0..1.
        public void SetGrip(float v)
        {
            _grip = Mathf.Clamp01(v);
            isBelowGripThreshold = _grip < GripThreshold;
        }

        private void Press(ref bool state, ref bool downEdge, ref bool upEdge, bool down)
        {
            if (state == down) return;
            state = down;
            if (down) downEdge = true; else upEdge = true;
            Edged.Add(this);
        }

        internal static void ClearEdges()
        {
            foreach (var c in Edged)
                c._aDown = c._aUp = c._bDown = c._bUp = c._stickDown = c._stickUp = c._triggerDown = false;
            Edged.Clear();
        }
    }
}
