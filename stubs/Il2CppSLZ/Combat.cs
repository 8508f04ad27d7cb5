// Stand-in for the host game's enemies, combat and content plumbing: AI brain with its health behaviour,
// the puppet (muscles, muscle weight), attacks and impact receivers, attack types, spawnables, crates
// and barcodes, pooled objects, the asset spawner and the 3D audio manager (plain records).
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Headless;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using UnityEngine.Audio;

namespace Il2CppSLZ.Marrow.Data
{
    public enum AttackType { None, Piercing, Blunt, Slicing, Fire, Electric, Explosive }

    public class Spawnable : Il2CppObjectBase { public SpawnableCrateReference crateRef; public object policyData; }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public class Attack : Il2CppObjectBase
    {
        public float damage;
        public Vector3 normal, origin, direction;
        public bool backFacing;
        public AttackType attackType;
        public Collider collider;
    }

    public class ImpactProperties : MonoBehaviour
    {
        public readonly List<Attack> Received = new List<Attack>();

        // Records the hit and, on an enemy, passes it to the enemy's health (as the game's impact does).
        public void ReceiveAttack(Attack a)
        {
            Received.Add(a);
            Level.Note("impact on " + gameObject.name + " (" + Level.Fmt(a) + ")");
            AIBrain brain = GetComponentInParent<AIBrain>();
            SubBehaviourHealth hp = brain != null && brain.behaviour != null ? brain.behaviour.health : null;
            if (hp != null && a != null) hp.TakeDamage(brain.puppetMaster != null ? brain.puppetMaster.MuscleOf(transform) : 0, a);
        }
    }
}

namespace Il2CppSLZ.Combat
{
    public class ImpactSFX : MonoBehaviour
    {
        public readonly List<Attack> Received = new List<Attack>();

        public void ReceiveAttack(Attack a)
        {
            Received.Add(a);
            Level.Note("impact sound on " + gameObject.name);
        }
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour { public PuppetMaster puppetMaster; public BehaviourBaseNav behaviour; public bool isDead; }

    public class BehaviourBaseNav : MonoBehaviour { public SubBehaviourHealth health; }

    public class SubBehaviourHealth : Il2CppObjectBase
    {
        public float cur_hp = 100f, max_hp = 100f;

        internal AIBrain Brain;

        public void TakeDamage(int muscle, Attack a)
        {
            if (a == null || Brain == null || Brain.isDead) return;
            cur_hp -= a.damage;
            Level.Note(Brain.gameObject.name + " takes " + Level.F(a.damage) + " " + a.attackType + " damage (muscle " + muscle + ", hp " + Level.F(Mathf.Max(0f, cur_hp)) + ")");
            if (cur_hp <= 0f) Kill();
        }

        public void Kill()
        {
            if (Brain == null || Brain.isDead) return;
            cur_hp = 0f;
            Brain.isDead = true;
            Level.Note(Brain.gameObject.name + " dies");
        }
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public class Muscle : Il2CppObjectBase
    {
        public Transform transform;
        public Rigidbody rigidbody;
        internal Vector3 RestPos;
        internal Quaternion RestRot;
    }

    public class PuppetMaster : MonoBehaviour
    {
        public float muscleWeight = 1f;
        public Il2CppReferenceArray<Muscle> muscles;

        internal AIBrain Brain;

        // Kills the puppet and the brain with it (the fallback the mod uses without a health behaviour).
        public void Kill()
        {
            // This puppet has no dead state of its own: killing it only marks the brain dead,
            // through the health behaviour when there is one. PuppetMaster's own Kill puts the
            // puppet itself into its dead state.
            if (Brain == null || Brain.isDead) return;
            if (Brain.behaviour != null && Brain.behaviour.health != null) { Brain.behaviour.health.Kill(); return; }
            Brain.isDead = true;
            Level.Note(Brain.gameObject.name + " dies");
        }

        internal int MuscleOf(Transform t)
        {
            if (muscles == null || t == null) return 0;
            for (int i = 0; i < muscles.Length; i++) if (muscles[i] != null && muscles[i].transform == t) return i;
            return 0;
        }

        // Plain puppet: alive with weight >= 0.5 its muscles pull the bodies back to the standing pose;
        // limp or dead, the bodies fly and the root follows the pelvis.
        internal void Step(float dt)
        {
            if (muscles == null || muscles.Length == 0) return;
            Transform root = transform;
            bool standing = Brain != null && !Brain.isDead && muscleWeight >= 0.5f;
            if (!standing)
            {
                Muscle pelvis = muscles[0];
                if (pelvis == null || pelvis.transform == null) return;
                Vector3 want = pelvis.transform.position - root.rotation * pelvis.RestPos;
                want.y = Level.FloorY;
                var saved = new List<(Transform t, Vector3 p, Quaternion q)>();
                foreach (var m in muscles) if (m != null && m.transform != null) saved.Add((m.transform, m.transform.position, m.transform.rotation));
                root.position = want;
                foreach (var s in saved) s.t.SetPositionAndRotation(s.p, s.q);
                return;
            }
            // Standing muscles are moved here by setting each body's velocity straight toward its
            // rest point and slerping its rotation, with no joints or forces, whereas PuppetMaster
            // drives its muscles through joint targets. For example, at weight 1, k is 10, so a
            // body 0.1 away from its rest point is given a speed of 1.
            float k = 10f * Mathf.Clamp01(muscleWeight);
            foreach (var m in muscles)
            {
                if (m == null || m.rigidbody == null || m.rigidbody.isKinematic) continue;
                Vector3 target = root.TransformPoint(m.RestPos);
                m.rigidbody.velocity = (target - m.transform.position) * k;
                m.rigidbody.angularVelocity = Vector3.zero;
                m.transform.rotation = Quaternion.Slerp(m.transform.rotation, root.rotation * m.RestRot, Mathf.Clamp01(k * dt));
            }
        }
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode : Il2CppObjectBase
    {
        public string ID;
        public Barcode() { }
        public Barcode(string id) { ID = id; }
        public override string ToString() => ID;
    }

    public class SpawnableCrateReference : Il2CppObjectBase
    {
        public Barcode Barcode;
        public SpawnableCrateReference(string barcode) { Barcode = new Barcode(barcode); }
    }

    public class SpawnableCrate : Il2CppObjectBase { public Barcode Barcode; public string Title; }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
        public SpawnableCrate SpawnableCrate;

        // Back to the pool: the object goes inactive.
        public void Despawn()
        {
            if (!gameObject.activeSelf) return;
            gameObject.SetActive(false);
            Level.Note("despawned " + gameObject.name);
        }
    }

    public static class AssetSpawner
    {
        // Harness: what was registered.
        public static readonly List<Spawnable> Registered = new List<Spawnable>();

        public static void Register(Spawnable s)
        {
            if (s != null && !Registered.Contains(s)) Registered.Add(s);
        }
    }
}

namespace Il2CppSLZ.Marrow.Audio
{
    public static class Audio3dManager
    {
        public static AudioMixerGroup impact = new AudioMixerGroup { name = "Impact" };

        // Harness: one line per sound played.
        public static readonly List<string> Played = new List<string>();

        /// <summary>
        /// This stub plays nothing, unlike the game's audio manager, which plays the clip at the
        /// point. It only records and notes a line with the clip name, position and volume, and it
        /// ignores the mixer, the pitch and the three nullable arguments.
        /// </summary>
        public static void PlayAtPoint(AudioClip clip, Vector3 pos, AudioMixerGroup mixer, float volume, float pitch,
            Il2CppSystem.Nullable<float> spatialBlend, Il2CppSystem.Nullable<float> a, Il2CppSystem.Nullable<float> b)
        {
            string line = "sound " + (clip != null ? clip.name : "?") + " at " + Level.Fmt(pos) + " volume " + Level.F(volume);
            Played.Add(line);
            Level.Note(line);
        }
    }
}
