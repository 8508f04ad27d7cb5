// Stand-in for the multiplayer library's network state and module messages: the server flag,
// message routes, the relay that serializes a mod's message data and sends it to the other
// players (here: records it), the received-message wrapper and the mod message handler registry.
using System;
using System.Collections.Generic;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        // Set by the harness (LabFusion.Headless.Server.Join/Leave).
        public static bool HasServer { get; internal set; }
    }

    public sealed class MessageRoute
    {
        internal readonly string Name;
        internal readonly bool Reliable;

        internal MessageRoute(string name, bool reliable) { Name = name; Reliable = reliable; }

        public override string ToString() { return Name; }
    }

    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToOtherClients = new MessageRoute("reliable", true);
        public static readonly MessageRoute UnreliableToOtherClients = new MessageRoute("unreliable", false);
    }

    // A message as it arrives: who sent it, and its payload (bytes, or typed values from the harness).
    public sealed class ReceivedMessage
    {
        private readonly byte[] _bytes;
        private readonly string[] _values;

        internal ReceivedMessage(byte? sender, byte[] bytes, string[] values)
        {
            Sender = sender;
            _bytes = bytes;
            _values = values;
        }

        public byte? Sender { get; }

        // Input left over after the last ReadData (bytes or values), for the harness log.
        internal int Unread { get; private set; }

        public T ReadData<T>() where T : INetSerializable, new()
        {
            NetReaderBase reader = _bytes != null ? new NetReader(_bytes) : new TextValueReader(_values);
            T data = new T();
            data.Serialize(reader);
            Unread = reader.Remaining;
            return data;
        }
    }

    public static class MessageRelay
    {
        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route)
            where TMessage : ModuleMessageHandler
            where TData : INetSerializable
        {
            string type = typeof(TMessage).Name;
            string routeName = route != null ? route.Name : "no-route";
            if (!NetworkInfo.HasServer)
            {
                LabFusion.Headless.Server.Record("[fusion] -> " + type + " " + routeName + " dropped (no server)");
                return;
            }
            var writer = new NetWriter();
            if (data != null) data.Serialize(writer);
            byte[] bytes = writer.ToArray();

            string line = "[fusion] -> " + type + " " + routeName + " " + bytes.Length + " bytes";
            int? size = data != null ? data.GetSize() : null;
            if (size.HasValue && size.Value != bytes.Length) line += " (GetSize says " + size.Value + ")";
            if (!ModuleMessageManager.IsRegistered(typeof(TMessage))) line += " (handler not registered)";
            LabFusion.Headless.Server.RecordMessage(type, routeName, bytes, line);
        }
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(LabFusion.Network.ReceivedMessage received);

        // The library's own dispatcher; the mod only overrides the protected method.
        internal void Dispatch(LabFusion.Network.ReceivedMessage received) { OnHandleMessage(received); }
    }

    public static class ModuleMessageManager
    {
        // One handler instance per message type, in registration order.
        internal static readonly Dictionary<Type, ModuleMessageHandler> Handlers = new Dictionary<Type, ModuleMessageHandler>();
        internal static readonly Dictionary<string, int> RegisterCounts = new Dictionary<string, int>();

        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new()
        {
            string name = typeof(T).Name;
            RegisterCounts.TryGetValue(name, out int n);
            RegisterCounts[name] = n + 1;
            if (Handlers.ContainsKey(typeof(T)))
            {
                LabFusion.Headless.Server.Record("[fusion] handler " + name + " registered again (" + (n + 1) + " times)");
                return;
            }
            Handlers[typeof(T)] = new T();
            LabFusion.Headless.Server.Record("[fusion] handler " + name + " registered");
        }

        internal static bool IsRegistered(Type t) { return Handlers.ContainsKey(t); }

        internal static ModuleMessageHandler Find(string typeName)
        {
            foreach (var kv in Handlers)
                if (kv.Key.Name == typeName || kv.Key.FullName == typeName) return kv.Value;
            foreach (var kv in Handlers)
                if (string.Equals(kv.Key.Name, typeName, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }
    }
}
