/*
 * Carries the one-byte finger gesture mask between players over LabFusion module messages.
 * FusionFinger is the entry point FingerGesture uses: TryRegister registers the handler through
 * FusionFingerImpl, and once registered and in a server, Send relays a FingerGestureData reliably
 * to the other clients. On receipt, FingerGestureMessage reads the data, looks up the sender's rig
 * through FusionFingerImpl.FindRig, and passes the mask to FingerGesture.OnRemote.
 */
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using MelonLoader;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Dalvanix
{
    // ---------- fusion plugin messages ----------
    // multiplayer: finger gesture bits (0 = none), relayed reliably to the
    // other clients.
    public class FingerGestureData : INetSerializable
    {
        public byte Bits;

        public int? GetSize()
        {
            // Bits is the only field, one byte on the wire.
            return 1;
        }

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Bits);
        }
    }

    public class FingerGestureMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            FingerGestureData data = received.ReadData<FingerGestureData>();
            if (data == null)
                return;
            // 255 serves as the no-sender marker, so messages with a missing or unreadable sender
            // id stop here.
            byte sender = 255;
            try { if (received.Sender.HasValue) sender = received.Sender.Value; } catch { }
            if (sender == 255)
                return; // only applied to a sender-tagged connection
            RigManager rm = null;
            try { rm = FusionFingerImpl.FindRig(sender); } catch { }
            // rm may be null here, and OnRemote ignores it then.
            FingerGesture.OnRemote(rm, data.Bits);
        }
    }

    // Fusion-touching code below stays in this separate type so it is only
    // JIT-compiled when Fusion is actually in the game.
    // Nothing is spawned here.
    internal static class FusionFingerImpl
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            ModuleMessageManager.RegisterHandler<FingerGestureMessage>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Send(byte bits)
        {
            MessageRelay.RelayModule<FingerGestureMessage, FingerGestureData>(
                new FingerGestureData { Bits = bits }, CommonMessageRoutes.ReliableToOtherClients);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static RigManager FindRig(byte smallId)
        {
            NetworkPlayer np;
            // Null when the id has no player or the player has no rig references.
            if (!NetworkPlayerManager.TryGetPlayer(smallId, out np) || np == null)
                return null;
            try { return np.RigRefs != null ? np.RigRefs.RigManager : null; } catch { return null; }
        }
    }

    internal static class FusionFinger
    {
        private static bool _registered;
        /// <summary>
        /// Registration is tried at most three times, and not at all until FusionSword reports that
        /// Fusion is loaded.
        /// </summary>
        private static int _tries;

        internal static void TryRegister()
        {
            if (_registered || _tries >= 3 || !FusionSword.FusionLoaded)
                return;
            _tries++;
            try
            {
                FusionFingerImpl.Register();
                _registered = true;
                Melon<DalvanixMod>.Logger.Msg("[fusion] finger gesture handler registered");
            }
            catch (Exception e)
            {
                Melon<DalvanixMod>.Logger.Error("fusion finger register: " + e);
            }
        }

        internal static void Send(byte bits)
        {
            // The mask is dropped without notice when not in a server or when the handler is not
            // registered.
            if (!FusionSword.InServer || !_registered)
                return;
            try { FusionFingerImpl.Send(bits); }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("fusion finger send: " + e); }
        }
    }
}
