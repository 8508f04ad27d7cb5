// Stand-in for the helper library's player access, hooks, crate spawning and audio helper, read from
// and forwarded to the host game stand-in (Il2CppSLZ.Headless.Level).
using System;
using Il2CppSLZ.Headless;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.Audio;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace BoneLib
{
    /// <summary>The local player's rig, as the host game currently has it (null parts when no level is loaded).</summary>
    public static class Player
    {
        public static RigManager RigManager => Level.Player;

        public static Avatar Avatar { get { var rm = Level.Player; return rm == null ? null : rm.avatar; } }
        public static BaseController LeftController { get { var rm = Level.Player; return rm == null ? null : rm.leftController; } }
        public static BaseController RightController { get { var rm = Level.Player; return rm == null ? null : rm.rightController; } }
        public static Transform Head { get { var rm = Level.Player; return rm == null ? null : rm.head; } }
        public static Hand LeftHand { get { PhysicsRig pr = Rig(); return pr == null ? null : pr.leftHand; } }
        public static Hand RightHand { get { PhysicsRig pr = Rig(); return pr == null ? null : pr.rightHand; } }

        public static GameObject GetObjectInHand(Hand hand)
        {
            if (hand == null || !hand.HasAttachedObject()) return null;
            return hand.m_CurrentAttachedGO;
        }

        private static PhysicsRig Rig() { var rm = Level.Player; return rm == null ? null : rm.physicsRig; }
    }

    /// <summary>Events the host game raises: after the player's avatar is swapped, and when a level unloads.</summary>
    public static class Hooking
    {
        static Hooking()
        {
            Level.AvatarSwapped += a => OnSwitchAvatarPostfix?.Invoke(a);
            Level.Unloaded += () => OnLevelUnloaded?.Invoke();
        }

        public static event Action<Avatar> OnSwitchAvatarPostfix;
        public static event Action OnLevelUnloaded;
    }

    public static class HelperMethods
    {
        /// <summary>Spawns a crate by barcode through the host game's crate registry and hands the new object
        /// to spawnAction. An unknown barcode spawns nothing (no callback). despawnAction is not used here.</summary>
        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Vector3 scale,
            bool ignorePolicy, Action<GameObject> spawnAction, Action<GameObject> despawnAction)
        {
            GameObject go = Level.SpawnCrate(barcode, position, rotation);
            if (go == null) return;   // the host game's log notes the unknown barcode
            if (scale != Vector3.one) go.transform.localScale = scale;
            spawnAction?.Invoke(go);
        }
    }

    /// <summary>Sound helper; nothing plays sound here.</summary>
    public static class Audio
    {
        public static AudioMixerGroup Impact { get; } = new AudioMixerGroup { name = "Impact" };

        public static void PlayAtPoint(AudioClip[] clips, Vector3 position, AudioMixerGroup mixer,
            float volume = 1f, float pitch = 1f, float minDistance = 1f) { }
    }
}
