/*
 * Stand-in for Mirror, the game's networking library, written from this plugin's calls. Messages
 * travel in-process: Send writes the message id and the bytes of the registered Writer<T> into the
 * connection's Sent list, and the host hands such bytes to the other side with NetworkServer.Deliver
 * or NetworkClient.Deliver, which look the id up in the handler tables as Mirror does. The host
 * starts a server with its local connection, adds remote connections, or connects a client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Mirror
{
    public interface NetworkMessage { }

    public delegate void NetworkMessageDelegate(NetworkConnection conn, NetworkReader reader, int channelId);

    public static class Writer<T> { public static Action<NetworkWriter, T> write; }
    public static class Reader<T> { public static Func<NetworkReader, T> read; }

    public static class NetworkMessages
    {
        /// <summary>
        /// A 16-bit FNV-1a hash of the message type's full name, the same in every process.
        /// </summary>
        public static ushort GetId<T>() where T : struct, NetworkMessage
        {
            uint hash = 2166136261;
            foreach (char c in typeof(T).FullName) hash = (hash ^ c) * 16777619;
            return (ushort)(hash ^ hash >> 16);
        }

        internal static byte[] Pack<T>(T message) where T : struct, NetworkMessage
        {
            if (Writer<T>.write == null) throw new InvalidOperationException("No writer registered for " + typeof(T).Name);
            var writer = new NetworkWriter();
            writer.WriteUShort(GetId<T>());
            Writer<T>.write(writer, message);
            return writer.ToArray();
        }

        internal static NetworkMessageDelegate Wrap<C, T>(Action<C, T> handler, bool requireAuthentication)
            where C : NetworkConnection where T : struct, NetworkMessage
        {
            return (conn, reader, channelId) =>
            {
                if (requireAuthentication && !conn.isAuthenticated) return;
                handler((C)conn, Reader<T>.read(reader));
            };
        }

        internal static void Unpack(Dictionary<ushort, NetworkMessageDelegate> handlers, NetworkConnection conn, byte[] bytes)
        {
            var reader = new NetworkReader(bytes);
            NetworkMessageDelegate handler;
            if (handlers.TryGetValue(reader.ReadUShort(), out handler)) handler(conn, reader, 0);
        }
    }

    public sealed class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        public void WriteByte(byte value) { stream.WriteByte(value); }
        public void WriteBool(bool value) { stream.WriteByte(value ? (byte)1 : (byte)0); }
        public void WriteUShort(ushort value) { WriteBytes(BitConverter.GetBytes(value), 0, 2); }
        public void WriteInt(int value) { WriteBytes(BitConverter.GetBytes(value), 0, 4); }
        public void WriteLong(long value) { WriteBytes(BitConverter.GetBytes(value), 0, 8); }
        public void WriteBytes(byte[] buffer, int offset, int count) { stream.Write(buffer, offset, count); }
        public byte[] ToArray() { return stream.ToArray(); }
    }

    public sealed class NetworkReader
    {
        private readonly byte[] buffer;
        private int position;
        public NetworkReader(byte[] bytes) { buffer = bytes; }
        public int Remaining { get { return buffer.Length - position; } }
        public byte[] ReadBytes(int count)
        {
            if (count < 0 || count > Remaining) throw new EndOfStreamException("ReadBytes out of range: " + count);
            var bytes = new byte[count];
            Array.Copy(buffer, position, bytes, 0, count);
            position += count;
            return bytes;
        }
        public byte ReadByte() { return ReadBytes(1)[0]; }
        public bool ReadBool() { return ReadByte() != 0; }
        public ushort ReadUShort() { return BitConverter.ToUInt16(ReadBytes(2), 0); }
        public int ReadInt() { return BitConverter.ToInt32(ReadBytes(4), 0); }
        public long ReadLong() { return BitConverter.ToInt64(ReadBytes(8), 0); }
    }

    public abstract class NetworkConnection
    {
        public bool isAuthenticated { get; set; }
        public bool isReady { get; set; }
        /// <summary>
        /// The packed messages sent on this connection, in order, for the host to hand on.
        /// </summary>
        public readonly List<byte[]> Sent = new List<byte[]>();
        public void Send<T>(T message, int channelId = 0) where T : struct, NetworkMessage { Sent.Add(NetworkMessages.Pack(message)); }
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        public NetworkConnectionToClient(int networkConnectionId) { connectionId = networkConnectionId; }
        public int connectionId { get; }
        public NetworkIdentity identity { get; set; }
    }

    public class NetworkConnectionToServer : NetworkConnection { }

    public sealed class NetworkIdentity : MonoBehaviour { }

    public class NetworkBehaviour : MonoBehaviour { }

    public static class NetworkServer
    {
        internal static Dictionary<ushort, NetworkMessageDelegate> handlers = new Dictionary<ushort, NetworkMessageDelegate>();
        public static bool active { get; private set; }
        public static bool isLoadingScene { get; set; }
        public static NetworkConnectionToClient localConnection { get; private set; }
        public static Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();

        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage
        { handlers[NetworkMessages.GetId<T>()] = NetworkMessages.Wrap(handler, requireAuthentication); }

        /// <summary>
        /// Starts a server with the host's own connection (id 0), ready and authenticated, whose
        /// player object is localPlayer.
        /// </summary>
        public static NetworkConnectionToClient StartHost(NetworkIdentity localPlayer)
        {
            active = true;
            localConnection = AddConnection(0, true, true, localPlayer);
            return localConnection;
        }
        public static NetworkConnectionToClient AddConnection(int connectionId, bool authenticated, bool ready, NetworkIdentity player)
        {
            var connection = new NetworkConnectionToClient(connectionId) { isAuthenticated = authenticated, isReady = ready, identity = player };
            connections[connectionId] = connection;
            return connection;
        }
        public static void RemoveConnection(int connectionId) { connections.Remove(connectionId); }
        /// <summary>
        /// Hands bytes that a client sent on its connection to the server's handlers, as from conn.
        /// </summary>
        public static void Deliver(NetworkConnectionToClient conn, byte[] bytes) { NetworkMessages.Unpack(handlers, conn, bytes); }
        public static void Shutdown()
        {
            active = false; isLoadingScene = false; localConnection = null;
            connections.Clear(); handlers.Clear();
        }
    }

    public static class NetworkClient
    {
        internal static Dictionary<ushort, NetworkMessageDelegate> handlers = new Dictionary<ushort, NetworkMessageDelegate>();
        public static bool active { get; private set; }
        public static bool isConnected { get; private set; }
        public static bool ready { get; set; }
        public static NetworkConnectionToServer connection { get; private set; }

        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        { handlers[NetworkMessages.GetId<T>()] = NetworkMessages.Wrap<NetworkConnection, T>((conn, message) => handler(message), requireAuthentication); }
        public static void Send<T>(T message, int channelId = 0) where T : struct, NetworkMessage
        {
            if (connection == null) throw new InvalidOperationException("NetworkClient.Send with no connection");
            connection.Send(message, channelId);
        }

        /// <summary>
        /// Connects a guest to a host, authenticated and ready, and returns its connection.
        /// </summary>
        public static NetworkConnectionToServer Connect()
        {
            active = isConnected = ready = true;
            connection = new NetworkConnectionToServer { isAuthenticated = true, isReady = true };
            return connection;
        }
        /// <summary>
        /// Hands bytes that the server sent to this client's handlers.
        /// </summary>
        public static void Deliver(byte[] bytes) { NetworkMessages.Unpack(handlers, connection, bytes); }
        public static void Shutdown()
        {
            active = isConnected = ready = false;
            connection = null; handlers.Clear();
        }
    }
}
