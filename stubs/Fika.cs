// Stand-in for the Fika co-op mod (Fika.Core): the raid's role, its players, its event dispatcher, and a host and a client
// that send packets to each other for real with LiteNetLib.
using EFT;
using Fika.Core.Coop.Players;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Fika.Core.Coop.Utils
{
    public static class FikaBackendUtils
    {
        public static bool IsServer { get; set; }
        public static bool IsClient => !IsServer;
    }
}

namespace Fika.Core.Coop.Players
{
    public class CoopPlayer : Player
    {
        public int NetId { get; set; }
    }
}

namespace Fika.Core.Modding
{
    public static class FikaEventDispatcher
    {
        private static class Handlers<T>
        {
            public static Action<T> Handle;
        }

        public static void SubscribeEvent<T>(Action<T> handler) => Handlers<T>.Handle += handler;

        public static void DispatchEvent<T>(T fikaEvent) => Handlers<T>.Handle?.Invoke(fikaEvent);
    }
}

namespace Fika.Core.Modding.Events
{
    public class FikaNetworkManagerCreatedEvent(Networking.FikaNetworkManager manager)
    {
        public Networking.FikaNetworkManager Manager { get; } = manager;
    }
}

namespace Fika.Core.Networking
{
    public class CoopHandler
    {
        public Dictionary<int, CoopPlayer> Players { get; } = [];
    }

    public abstract class FikaNetworkManager
    {
        protected readonly NetManager netManager;
        private readonly NetPacketProcessor packetProcessor = new NetPacketProcessor();
        private readonly NetDataWriter writer = new NetDataWriter();

        public CoopHandler CoopHandler { get; } = new CoopHandler();
        public int ConnectedPeersCount => netManager.ConnectedPeersCount;

        protected FikaNetworkManager()
        {
            EventBasedNetListener listener = new EventBasedNetListener();
            listener.ConnectionRequestEvent += request => request.AcceptIfKey("fika");
            listener.NetworkReceiveEvent += (peer, reader, channel, deliveryMethod) => packetProcessor.ReadAllPackets(reader);
            netManager = new NetManager(listener);
        }

        public void RegisterPacket<T>(Action<T> handle) where T : INetSerializable, new() => packetProcessor.SubscribeNetSerializable(handle);

        // Called by the host's frame loop: hands the packets that arrived to their handlers.
        public void PollEvents() => netManager.PollEvents();

        public void Stop() => netManager.Stop();

        protected NetDataWriter Write<T>(ref T packet) where T : INetSerializable
        {
            writer.Reset();
            packetProcessor.WriteNetSerializable(writer, ref packet);
            return writer;
        }
    }

    public class FikaServer : FikaNetworkManager
    {
        public FikaServer(int port)
        {
            netManager.Start(port);
        }

        public void SendDataToAll<T>(ref T packet, DeliveryMethod deliveryMethod) where T : INetSerializable
            => netManager.SendToAll(Write(ref packet), deliveryMethod);
    }

    public class FikaClient : FikaNetworkManager
    {
        public FikaClient(int port)
        {
            netManager.Start();
            netManager.Connect("localhost", port, "fika");
        }

        public void SendData<T>(ref T packet, DeliveryMethod deliveryMethod) where T : INetSerializable
            => netManager.FirstPeer.Send(Write(ref packet), deliveryMethod);
    }

    public static class FikaSerializationExtensions
    {
        public static void Put(this NetDataWriter writer, Vector3 vector)
        {
            writer.Put(vector.x);
            writer.Put(vector.y);
            writer.Put(vector.z);
        }

        public static Vector3 GetVector3(this NetDataReader reader) => new Vector3(reader.GetFloat(), reader.GetFloat(), reader.GetFloat());
    }
}
