/*
 * Carries a dropkick from the local player to another player in a Fusion server, as damage plus a
 * knock that only the struck client applies. HitPlayer resolves the rig to a network player, sends
 * damage through Fusion's player damage sender when combat allows it, and relays a reliable module
 * message carrying knock velocity and ragdoll time. On each receiving client, DropkickHitMessage
 * drops the message unless it targets that client's own small ID, then calls
 * Dropkick.OnHitByPlayer. FusionDropkick checks the FusionSword flags and catches exceptions.
 * FusionDropkickImpl is the only place that touches Fusion types, and it does so from non-inlined
 * methods. The handler is registered lazily before each hit.
 */
using UnityEngine;
using MelonLoader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using LabFusion.SDK.Modules;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Entities;
using LabFusion.Marrow;
using LabFusion.Marrow.Extenders;    // PuppetMasterExtender.Cache
using LabFusion.Senders;             // PlayerSender.SendPlayerDamage
namespace Dalvanix
{
    internal static class FusionDropkick
    {
        /// <summary>
        /// _registered is set only after Register returns without throwing. _tries also counts
        /// attempts that failed, so once three attempts have thrown, later calls return at once.
        /// </summary>
        static bool _registered;
        static int _tries;
        internal static void TryRegister()
        {
            if (_registered || _tries >= 3 || !FusionSword.FusionLoaded) return;
            _tries++;
            try { FusionDropkickImpl.Register(); _registered = true; Melon<DalvanixMod>.Logger.Msg("[fusion] dropkick message handler registered"); }
            catch (System.Exception e) { Melon<DalvanixMod>.Logger.Error("fusion dropkick register: " + e); }
        }

        /// <summary>
        /// Returns false outside a server or on any exception, so a failure is treated as "not a
        /// remote player".
        /// </summary>
        internal static bool IsOtherPlayer(RigManager rm)
        {
            if (rm == null || !FusionSword.InServer) return false;
            try { return FusionDropkickImpl.IsOtherPlayer(rm); }
            catch { return false; }
        }

        /// <summary>
        /// info is assigned on every path, including failures, and gives the caller a readable
        /// summary to log.
        /// </summary>
        internal static bool HitPlayer(RigManager rm, Collider col, Attack atk, Vector3 velocity, float ragdollTime, out string info)
        {
            info = "";
            if (!FusionSword.InServer)
            {
                info = "not in server";
                return false;
            }
            // Registration is tried on every hit, so a handler that failed to register earlier
            // gets another chance, up to the attempt limit.
            TryRegister();
            try { return FusionDropkickImpl.HitPlayer(rm, col, atk, velocity, ragdollTime, out info); }
            catch (System.Exception e)
            {
                info = "error " + e.Message;
                Melon<DalvanixMod>.Logger.Error("fusion dropkick hit: " + e);
                return false;
            }
        }

        /// <summary>
        /// A true result only means the Fusion call returned without throwing; it does not confirm
        /// that a knockout took effect.
        /// </summary>
        internal static bool Knockout(float seconds)
        {
            if (!FusionSword.FusionLoaded) return false;
            try { FusionDropkickImpl.Knockout(seconds); return true; }
            catch (System.Exception e) { Melon<DalvanixMod>.Logger.Error("fusion knockout: " + e); return false; }
        }

        internal static bool IsKnockedOut()
        {
            if (!FusionSword.FusionLoaded) return false;
            try { return FusionDropkickImpl.KnockedOut(); }
            catch { return false; }
        }
    }

    /// <summary>
    /// Wire payload for one knock: the target's small ID, the velocity components and the ragdoll
    /// seconds.
    /// </summary>
    public class DropkickHitData : INetSerializable
    {
        public byte Target;
        public float VX, VY, VZ, Ragdoll;
        /// <summary>
        /// 1 + 16 is one byte for Target plus four 4-byte floats. The Serialize order below is the
        /// wire order, so both ends must keep it.
        /// </summary>
        public int? GetSize() { return 1 + 16; }
        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Target);
            serializer.SerializeValue(ref VX);
            serializer.SerializeValue(ref VY);
            serializer.SerializeValue(ref VZ);
            serializer.SerializeValue(ref Ragdoll);
        }
    }

    public class DropkickHitMessage : ModuleMessageHandler
    {
        /// <summary>
        /// Every other client receives each knock, and each one ignores it unless Target matches
        /// its own small ID. The sender stays 255 when it is unknown.
        /// </summary>
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var d = received.ReadData<DropkickHitData>();
            if (d == null) return;
            byte lid;
            try { lid = LabFusion.Player.PlayerIDManager.LocalSmallID; } catch { return; }
            if (d.Target != lid) return;
            byte src = 255;
            try { if (received.Sender.HasValue) src = received.Sender.Value; } catch { }
            Dropkick.OnHitByPlayer(new Vector3(d.VX, d.VY, d.VZ), d.Ragdoll, src);
        }
    }

    // Type-load guard for this module only: every Fusion type here is
    // only touched from methods that are NOT inlined into the caller, so the JIT
    // builds the caller without them. FusionSword.FusionLoaded already gates us,
    // and the try/catch in every caller turns any remaining failure into a fallback.
    internal static class FusionDropkickImpl
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Register() { ModuleMessageManager.RegisterHandler<DropkickHitMessage>(); }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool IsOtherPlayer(RigManager rm)
        { return NetworkPlayerManager.HasExternalPlayer(rm); }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool KnockedOut()
        { return LabFusion.Player.LocalRagdoll.KnockedOut; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Knockout(float seconds)
        { LabFusion.Player.LocalRagdoll.Knockout(seconds, false); }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool HitPlayer(RigManager rm, Collider col, Attack atk, Vector3 velocity, float ragdollTime, out string info)
        {
            // Returns false only when the rig has no network player. Once the player is found it
            // returns true, whether or not damage or a knock was sent.
            info = "";
            NetworkPlayer np = null;
            if (!NetworkPlayerManager.TryGetPlayer(rm, out np) || np == null || np.PlayerID == null)
            {
                info = "no network player";
                return false;
            }
            byte smallId = np.PlayerID.SmallID;
            string who = "?";
            try { who = np.Username; } catch { }
            info = "player " + who + " (id " + smallId + ")";

            bool canAttack = false;
            // If CanAttack throws, canAttack stays false and damage is skipped, but the knock can
            // still go out.
            try { canAttack = LabFusion.Player.NetworkCombatManager.CanAttack(np); } catch { }
            if (canAttack && atk.damage > 0f)
            {
                PlayerDamageReceiver recv = null;
                // Looks for a damage receiver on the collider or one of its parents, so the damage
                // carries the hit body part. Without one, the damage is sent with no part.
                try { recv = col.GetComponentInParent<PlayerDamageReceiver>(); } catch { }
                if (recv != null) PlayerSender.SendPlayerDamage(smallId, atk, recv.bodyPart);
                else PlayerSender.SendPlayerDamage(smallId, atk);
                info += " damage=" + atk.damage.ToString("0.##") + (recv != null ? " part=" + recv.bodyPart.ToString() : "");
            }
            else info += " damage=off(canAttack=" + canAttack + ")";

            // The knock is sent whether or not damage was dealt.
            if (velocity.sqrMagnitude < 0.01f && ragdollTime <= 0f)
            {
                info += " knock skipped"; // nothing to apply
                return true;
            }
            var data = new DropkickHitData
            {
                Target = smallId,
                VX = velocity.x, VY = velocity.y, VZ = velocity.z,
                Ragdoll = ragdollTime,
            };
            MessageRelay.RelayModule<DropkickHitMessage, DropkickHitData>(data, CommonMessageRoutes.ReliableToOtherClients);
            info += " knock sent";
            return true;
        }
    }
}
