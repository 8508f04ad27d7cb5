/*
 * Mirrors the local railgun's charge and fired beam on other clients through two Fusion module
 * messages. On receipt, each handler rebuilds the vectors and passes them, with the sender's small
 * ID (255 when unknown), to Railgun.OnRemoteCharge or Railgun.OnRemoteBeam. FusionRailgun does
 * nothing outside a server and registers both handlers lazily before sending, stopping after three
 * failed attempts. All Fusion calls go through the non-inlined methods of FusionRailgunImpl.
 * Charge frames with no flags travel unreliably, while flagged charge frames and every beam travel
 * reliably.
 */
using UnityEngine;
using MelonLoader;
using LabFusion.SDK.Modules;
using LabFusion.Network;
using LabFusion.Network.Serialization;

namespace Dalvanix
{
    internal static class FusionRailgun
    {
        /// <summary>
        /// Same lazy registration pattern as FusionDropkick. Both handlers register in one call, so
        /// this single flag covers the pair.
        /// </summary>
        static bool _registered;
        static int _tries;
        internal static void TryRegister()
        {
            if (_registered || _tries >= 3 || !FusionSword.FusionLoaded) return;
            _tries++;
            try { FusionRailgunImpl.Register(); _registered = true; Melon<DalvanixMod>.Logger.Msg("[fusion] railgun beam handler registered"); }
            catch (System.Exception e) { Melon<DalvanixMod>.Logger.Error("fusion railgun register: " + e); }
        }
        /// <summary>
        /// Fire-and-forget: an exception is logged and that frame is simply not sent, with nothing
        /// returned to the caller.
        /// </summary>
        internal static void SendCharge(Vector3 pos, float progress, byte flags)
        {
            if (!FusionSword.InServer) return;
            TryRegister();
            try { FusionRailgunImpl.SendCharge(pos, progress, flags); }
            catch (System.Exception e) { Melon<DalvanixMod>.Logger.Error("fusion railgun charge send: " + e); }
        }
        /// <summary>
        /// origin and end are the beam's two endpoints, sent as they are. The flags byte is passed
        /// through for the receiver to interpret.
        /// </summary>
        internal static void SendBeam(Vector3 origin, Vector3 end, byte flags)
        {
            if (!FusionSword.InServer) return;
            TryRegister();
            try { FusionRailgunImpl.Send(origin, end, flags); } catch (System.Exception e) { Melon<DalvanixMod>.Logger.Error("fusion railgun send: " + e); }
        }
    }

    // Type-load guard for this module only (see FusionDropkick).
    internal static class FusionRailgunImpl
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            ModuleMessageManager.RegisterHandler<RailgunBeamMessage>();
            ModuleMessageManager.RegisterHandler<RailgunChargeMessage>();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void SendCharge(Vector3 p, float progress, byte flags)
        {
            var d = new RailgunChargeData();
            d.PX = p.x; d.PY = p.y; d.PZ = p.z; d.Progress = progress; d.Flags = flags;
            // Unreliable for normal frames, reliable when flags are set.
            MessageRoute r = flags == 0 ? CommonMessageRoutes.UnreliableToOtherClients : CommonMessageRoutes.ReliableToOtherClients;
            MessageRelay.RelayModule<RailgunChargeMessage, RailgunChargeData>(d, r);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Send(Vector3 o, Vector3 e, byte flags)
        {
            var d = new RailgunBeamData();
            d.OX = o.x; d.OY = o.y; d.OZ = o.z; d.EX = e.x; d.EY = e.y; d.EZ = e.z; d.Flags = flags;
            // Beams always use the reliable route, whatever the flags are.
            MessageRelay.RelayModule<RailgunBeamMessage, RailgunBeamData>(d, CommonMessageRoutes.ReliableToOtherClients);
        }
    }

    public class RailgunChargeData : INetSerializable
    {
        public float PX, PY, PZ, Progress;
        public byte Flags;
        /// <summary>
        /// 4 * 4 + 1 = 17 bytes: four floats followed by the flag byte, in the same order as
        /// Serialize.
        /// </summary>
        public int? GetSize() { return 4 * 4 + 1; }
        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref PX); serializer.SerializeValue(ref PY); serializer.SerializeValue(ref PZ);
            serializer.SerializeValue(ref Progress); serializer.SerializeValue(ref Flags);
        }
    }

    public class RailgunChargeMessage : ModuleMessageHandler
    {
        /// <summary>
        /// Unlike the dropkick, there is no target check here. Every receiving client shows the
        /// remote charge, keyed by the sender ID.
        /// </summary>
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var d = received.ReadData<RailgunChargeData>();
            if (d == null) return;
            byte src = 255;
            try { if (received.Sender.HasValue) src = received.Sender.Value; } catch { }
            Railgun.OnRemoteCharge(src, new Vector3(d.PX, d.PY, d.PZ), d.Progress, d.Flags);
        }
    }

    public class RailgunBeamData : INetSerializable
    {
        public float OX, OY, OZ, EX, EY, EZ;
        public byte Flags;
        /// <summary>
        /// 6 * 4 + 1 = 25 bytes: origin and end as six floats, then the flag byte.
        /// </summary>
        public int? GetSize() { return 6 * 4 + 1; }
        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref OX); serializer.SerializeValue(ref OY); serializer.SerializeValue(ref OZ);
            serializer.SerializeValue(ref EX); serializer.SerializeValue(ref EY); serializer.SerializeValue(ref EZ);
            serializer.SerializeValue(ref Flags);
        }
    }

    public class RailgunBeamMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var d = received.ReadData<RailgunBeamData>();
            if (d == null) return;
            byte src = 255;
            try { if (received.Sender.HasValue) src = received.Sender.Value; } catch { }
            Railgun.OnRemoteBeam(src, new Vector3(d.OX, d.OY, d.OZ), new Vector3(d.EX, d.EY, d.EZ), d.Flags);
        }
    }
}
