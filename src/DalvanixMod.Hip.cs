/*
 * The hip weapon's driver. OnAvatarSwitched decides whether the weapon is wanted, as the "Hip
 * weapon enabled" switch does; UpdateSword runs every frame from OnUpdate and keeps exactly one
 * weapon: it adopts a live copy or spawns one, removes extra copies offline, holds it holstered at
 * the hip while no hand has it, frees it when drawn and brings it back once it is let go. In a
 * server it also keeps the weapon owned, takes it back from another player's hand, and tells the
 * other players whether it is holstered.
 */
using System;
using MelonLoader;
using UnityEngine;
using BoneLib;
using Il2CppSLZ.Marrow;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace Dalvanix
{
    public partial class DalvanixMod
    {
        /// <summary>
        /// A kick in progress ends with the old body. The driver then checks at once, so a
        /// matching avatar gets its weapon on the next frame and any other avatar loses it now.
        /// </summary>
        private static void OnAvatarSwitched(Avatar avatar)
        {
            try { if (Dropkick.IsKicking) Dropkick.ForceStandUp(); } catch (Exception e) { Melon<DalvanixMod>.Logger.Error("avatar switch stand up: " + e); }
            _wantSword = SwordEnabled.Value && IsTarget(avatar);
            _nextAvatarCheck = 0f;
            if (!_wantSword) DespawnSword();
            else _nextSpawnTime = 0f;
        }

        private static void UpdateSword()
        {
            // The avatar is checked once a second too, so the first level load and a rig without
            // a switch event still decide the weapon.
            if (Time.time >= _nextAvatarCheck)
            {
                _nextAvatarCheck = Time.time + 1f;
                Avatar av = null;
                try { av = Player.Avatar; } catch { }
                bool want = SwordEnabled.Value && IsTarget(av);
                if (!want && _sword != null) DespawnSword();
                _wantSword = want;
            }
            if (!_wantSword) return;
            PhysicsRig phys = GetPhysRig();
            if (phys == null || phys.m_pelvis == null) return;

            if (!SwordAlive())
            {
                // Offline a live copy near the body is adopted before a new one is spawned; in a
                // server a copy could be another player's weapon, so a new one is always spawned.
                if (!FusionSword.InServer && Time.time >= _nextScan)
                {
                    _nextScan = Time.time + 1f;
                    GameObject found = FindNearestSword(phys);
                    if (found != null) { Adopt(found, phys); _swordNetworked = false; Melon<DalvanixMod>.Logger.Msg("[sword] adopted " + found.name); }
                }
                if (_sword == null && Time.time >= _nextSpawnTime) SpawnSword(phys);
                if (_sword == null) return;
            }
            if (!FusionSword.InServer && Time.time >= _nextExtraScan)
            {
                _nextExtraScan = Time.time + 2f;
                DespawnExtras(_sword);
            }

            int hands = 0;
            try { hands = _swordHost != null ? _swordHost.HandCount() : 0; } catch { }
            if (_swordNetworked && UpdateOwnership(hands)) return;

            if (hands > 0)
            {
                // Drawn: a free, solid body in the hand; a flight in progress ends where it was
                // caught.
                if (_returning) EndReturn(false);
                else if (_holstered) SetHolstered(false);
                _releaseTime = -1f;
            }
            else if (_returning) UpdateReturn(phys);
            else if (_holstered) SnapToHip(phys);
            else if (_releaseTime < 0f)
            {
                // Just let go: within the snap distance of the hip it goes straight back.
                _releaseTime = Time.time;
                Vector3 tp; Quaternion tr;
                GetHipPose(phys, out tp, out tr);
                if (SwordHipSnap.Value > 0f && Vector3.Distance(_sword.transform.position, tp) <= SwordHipSnap.Value)
                {
                    _releaseTime = -1f;
                    SetHolstered(true);
                    SnapToHip(phys);
                }
            }
            else if (Time.time - _releaseTime >= SwordReturnDelay.Value)
            {
                _releaseTime = -1f;
                if (SwordReturnAnim.Value) BeginReturn(phys);
                else { SetHolstered(true); SnapToHip(phys); }
            }
            // The rig's colliders stay paired with the weapon's, except during a flight, whose
            // colliders are off; EndReturn and Adopt ask for a new pairing.
            if (!_returning && _ignoredRig != phys) IgnoreRigCollisions(phys);

            if (_swordNetworked && FusionSword.InServer)
            {
                // Sent on each change and again every second, so other players' validators keep
                // seeing a fresh holstered state.
                int state = _holstered ? 1 : 0;
                if (state != _lastSentHolster || Time.time >= _nextStateSend)
                {
                    _lastSentHolster = state;
                    _nextStateSend = Time.time + 1f;
                    FusionSwordNet.SendState(FusionSword.MyEntityId, _holstered);
                }
            }
        }

        /// <summary>
        /// Networked weapon only. A hand holding it that is not one of ours for StealConfirmSeconds
        /// means another player took it; with "Only I can draw" it is then despawned and a new
        /// one spawned at the hip, at most every StealRespawnInterval. Otherwise ownership is asked
        /// back whenever this player is not the owner. Returns true when the weapon was taken back.
        /// </summary>
        private static bool UpdateOwnership(int hands)
        {
            if (!FusionSword.InServer) return false;
            if (hands > 0 && !HeldByMe())
            {
                if (_stealSince < 0f) _stealSince = Time.time;
                if (SwordOwnerOnlyDraw.Value && Time.time - _stealSince >= StealConfirmSeconds && Time.time >= _nextStealRespawn)
                {
                    _nextStealRespawn = Time.time + StealRespawnInterval;
                    _stealSince = -1f;
                    Melon<DalvanixMod>.Logger.Msg("[sword] taken by another player, respawning it at the hip");
                    DespawnSword();
                    _nextSpawnTime = 0f;
                    return true;
                }
                return false;
            }
            _stealSince = -1f;
            if (!FusionSword.IsOwner())
            {
                if (Time.time >= _nextOwnLog) { _nextOwnLog = Time.time + 3f; DLog("[fusion] sword owned by player " + FusionSword.OwnerId() + ", not by me"); }
                RequestOwnership(hands > 0 ? "held" : "holstered");
            }
            return false;
        }
    }
}
