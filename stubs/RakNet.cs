// Small replacement for the RakNet C# binding, which no registry serves: the members that src/ and the server stand-in call, over LiteNetLib's UDP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using LiteNetLib;

namespace RakNet {
	public enum StartupResult { RAKNET_STARTED, RAKNET_ALREADY_STARTED, INVALID_SOCKET_DESCRIPTORS, INVALID_MAX_CONNECTIONS, SOCKET_FAMILY_NOT_SUPPORTED, SOCKET_PORT_ALREADY_IN_USE, SOCKET_FAILED_TO_BIND, SOCKET_FAILED_TEST_SEND, FAILED_TO_CREATE_NETWORK_THREAD }
	public enum ConnectionAttemptResult { CONNECTION_ATTEMPT_STARTED, INVALID_PARAMETER, CANNOT_RESOLVE_DOMAIN_NAME, ALREADY_CONNECTED_TO_ENDPOINT, CONNECTION_ATTEMPT_ALREADY_IN_PROGRESS, SECURITY_INITIALIZATION_FAILED }
	public enum PacketPriority { HIGH_PRIORITY }
	public enum PacketReliability { RELIABLE, RELIABLE_ORDERED }
	// A packet's first byte; connection events are one-byte packets.
	public enum DefaultMessageIDTypes : byte { ID_CONNECTION_REQUEST_ACCEPTED = 1, ID_NEW_INCOMING_CONNECTION, ID_CONNECTION_ATTEMPT_FAILED, ID_ALREADY_CONNECTED, ID_CONNECTION_BANNED, ID_INVALID_PASSWORD, ID_INCOMPATIBLE_PROTOCOL_VERSION, ID_NO_FREE_INCOMING_CONNECTIONS, ID_DISCONNECTION_NOTIFICATION, ID_CONNECTION_LOST, ID_ROOMS_EXECUTE_FUNC, ID_KRACER_GAME_CONNECTION, ID_KRACER_GAME_SERVER_GUID }
	public enum RoomsPluginOperations : byte { RPO_CREATE_ROOM, RPO_JOIN_BY_FILTER, RPO_LEAVE_ROOM, RPO_SEARCH, RPO_ROUTER, RPO_ROOM_CHAT, RPO_TARGET_CHAT, RPO_SET_CUSTOM_ROOM_PROPERTIES, RPO_SET_READY_STATUS, RPO_OPEN_NAT, RPO_UPDATE_TIRE_STATUS, RPO_CHANGE_SLOT_COUNTS, RPN_CHAT_NOTIFICATION, RPN_ROOM_MEMBER_JOINED_ROOM, RPN_ROOM_MEMBER_LEFT_ROOM, RPN_MODERATOR_CHANGED }

	public class RakNet {
		public static readonly SystemAddress UNASSIGNED_SYSTEM_ADDRESS = new SystemAddress(null);
	}

	public class SystemAddress {
		public readonly IPEndPoint endPoint;
		public SystemAddress(IPEndPoint endPoint) { this.endPoint = endPoint; }
		public static bool operator ==(SystemAddress a, SystemAddress b) => Equals(a?.endPoint, b?.endPoint);
		public static bool operator !=(SystemAddress a, SystemAddress b) => !(a == b);
		/// <summary>
		/// Writes "address:port"; RakNet's ToString separates the port with "|" by default.
		/// </summary>
		public override string ToString() => endPoint?.ToString() ?? "UNASSIGNED_SYSTEM_ADDRESS";
	}

	public class AddressOrGUID {
		public SystemAddress systemAddress = RakNet.UNASSIGNED_SYSTEM_ADDRESS;
		public void SetUndefined() { systemAddress = RakNet.UNASSIGNED_SYSTEM_ADDRESS; }
		public static implicit operator AddressOrGUID(SystemAddress address) => new AddressOrGUID { systemAddress = address };
	}

	public class RakNetGUID {
		public ulong g;
		public override string ToString() => g.ToString();
	}

	public class SocketDescriptor {
		public ushort port;
	}

	// A pointer stands for a GCHandle of the managed object, as SWIG's getCPtr and (IntPtr, bool) constructors pass native objects.
	static class Handles {
		public static HandleRef Of(object o) => new HandleRef(o, GCHandle.ToIntPtr(GCHandle.Alloc(o)));
		public static T Target<T>(IntPtr p) => (T)GCHandle.FromIntPtr(p).Target;
	}

	public class Packet {
		public SystemAddress systemAddress = RakNet.UNASSIGNED_SYSTEM_ADDRESS;
		public byte[] data;
		public uint length;
		public Packet() {}
		public Packet(IntPtr cPtr, bool cMemoryOwn) {
			Packet p = Handles.Target<Packet>(cPtr);
			systemAddress = p.systemAddress;
			data = p.data;
			length = p.length;
		}
		public static HandleRef getCPtr(Packet obj) => Handles.Of(obj);
	}

	public class SWIGTYPE_p_f_void__void {
		readonly IntPtr pointer;
		public SWIGTYPE_p_f_void__void(IntPtr cPtr, bool futureUse) { pointer = cPtr; }
		public static HandleRef getCPtr(SWIGTYPE_p_f_void__void obj) => new HandleRef(obj, obj.pointer);
	}

	public class RakString {
		internal string text = string.Empty;
		public static explicit operator RakString(string s) => new RakString { text = s };
		public string C_String() => text;
		/// <summary>
		/// Counts UTF-16 characters; RakNet's GetLength counts the C string's bytes.
		/// </summary>
		public uint GetLength() => (uint)text.Length;
		public override string ToString() => text;
	}

	// Byte-aligned; a string goes as a 2-byte length, high byte first, then UTF-8, and compressed the same way.
	public class BitStream {
		List<byte> bytes = new List<byte>();
		int readOffset;

		public BitStream() {}
		public BitStream(byte[] data, uint lengthInBytes, bool copyData) { bytes.AddRange(new ArraySegment<byte>(data, 0, (int)lengthInBytes)); }
		public BitStream(IntPtr cPtr, bool cMemoryOwn) {
			BitStream source = Handles.Target<BitStream>(cPtr);
			bytes = source.bytes;
			// The byte list is shared but the read offset is copied, so reads here leave the
			// source's offset alone, unlike SWIG wrappers of one native stream.
			readOffset = source.readOffset;
		}
		public static HandleRef getCPtr(BitStream obj) => Handles.Of(obj);
		internal byte[] GetData() => bytes.ToArray();

		public bool Read(byte[] output, uint numberOfBytes) {
			if (readOffset + numberOfBytes > bytes.Count) return false;
			bytes.CopyTo(readOffset, output, 0, (int)numberOfBytes);
			readOffset += (int)numberOfBytes;
			return true;
		}
		public bool Read(out char outTemplateVar) {
			byte[] b = new byte[1];
			bool read = Read(b, 1);
			outTemplateVar = (char)b[0];
			return read;
		}
		public bool Read(ref bool outTemplateVar) {
			byte[] b = new byte[1];
			if (!Read(b, 1)) return false;
			outTemplateVar = b[0] != 0;
			return true;
		}
		public bool Read(RakString outTemplateVar) {
			byte[] length = new byte[2];
			if (!Read(length, 2)) return false;
			byte[] b = new byte[length[0] << 8 | length[1]];
			if (!Read(b, (uint)b.Length)) return false;
			outTemplateVar.text = Encoding.UTF8.GetString(b);
			return true;
		}
		public bool Read(RakNetGUID outTemplateVar) {
			byte[] b = new byte[8];
			if (!Read(b, 8)) return false;
			outTemplateVar.g = BitConverter.ToUInt64(b);
			return true;
		}
		public bool ReadCompressed(RakString outTemplateVar) => Read(outTemplateVar);

		public void Write(char inTemplateVar) => bytes.Add((byte)inTemplateVar);
		/// <summary>
		/// A bool takes a whole byte; RakNet's BitStream writes it as one bit.
		/// </summary>
		public void Write(bool inTemplateVar) => bytes.Add((byte)(inTemplateVar ? 1 : 0));
		public void Write(string inTemplateVar) {
			byte[] b = Encoding.UTF8.GetBytes(inTemplateVar);
			bytes.Add((byte)(b.Length >> 8));
			bytes.Add((byte)b.Length);
			bytes.AddRange(b);
		}
		public void Write(RakString inTemplateVar) => Write(inTemplateVar.text);
		public void WriteCompressed(RakString inTemplateVar) => Write(inTemplateVar);
		public void Write(RakNetGUID inTemplateVar) => bytes.AddRange(BitConverter.GetBytes(inTemplateVar.g));
	}

	// OnReceive returns true to take the packet off the peer.
	public abstract class PluginInterface2 {
		/// <summary>
		/// A bool here; RakNet's OnReceive returns a PluginReceiveResult.
		/// </summary>
		public abstract bool OnReceive(Packet packet);
	}

	public class RakPeerInterface {
		readonly EventBasedNetListener listener = new EventBasedNetListener();
		readonly NetManager net;
		readonly ConcurrentQueue<Packet> received = new ConcurrentQueue<Packet>();
		readonly List<PluginInterface2> plugins = new List<PluginInterface2>();
		readonly RakNetGUID guid = new RakNetGUID { g = (ulong)System.Random.Shared.NextInt64() };
		int maximumIncomingConnections;
		bool accepting;

		RakPeerInterface() {
			net = new NetManager(listener) { UnsyncedEvents = true };
			listener.ConnectionRequestEvent += request => {
				// Outgoing connections count against this cap too; RakNet counts only incoming
				// ones.
				if (net.ConnectedPeersCount >= maximumIncomingConnections) { request.Reject(); return; }
				// LiteNetLib reports the connection inside Accept.
				accepting = true;
				request.Accept();
				accepting = false;
			};
			listener.PeerConnectedEvent += peer => Add(peer, accepting ? DefaultMessageIDTypes.ID_NEW_INCOMING_CONNECTION : DefaultMessageIDTypes.ID_CONNECTION_REQUEST_ACCEPTED);
			listener.NetworkReceiveEvent += (peer, reader, channel, method) => { Add(peer, reader.GetRemainingBytes()); reader.Recycle(); };
			// The side that closed the connection gets no event.
			listener.PeerDisconnectedEvent += (peer, info) => {
				if (info.Reason != DisconnectReason.DisconnectPeerCalled) Add(peer, info.Reason switch {
					DisconnectReason.ConnectionFailed => DefaultMessageIDTypes.ID_CONNECTION_ATTEMPT_FAILED,
					DisconnectReason.ConnectionRejected => DefaultMessageIDTypes.ID_NO_FREE_INCOMING_CONNECTIONS,
					DisconnectReason.RemoteConnectionClose => DefaultMessageIDTypes.ID_DISCONNECTION_NOTIFICATION,
					_ => DefaultMessageIDTypes.ID_CONNECTION_LOST
				});
			};
		}

		void Add(NetPeer peer, DefaultMessageIDTypes id) => Add(peer, new[] { (byte)id });
		void Add(NetPeer peer, byte[] data) => received.Enqueue(new Packet { systemAddress = AddressOf(peer), data = data, length = (uint)data.Length });
		static SystemAddress AddressOf(NetPeer peer) => new SystemAddress(new IPEndPoint(peer.Address, peer.Port));

		List<NetPeer> Connected() {
			List<NetPeer> peers = new List<NetPeer>();
			net.GetConnectedPeers(peers);
			return peers;
		}

		public static RakPeerInterface GetInstance() => new RakPeerInterface();
		public static void DestroyInstance(RakPeerInterface i) => i.Shutdown(0);

		public StartupResult Startup(uint maxConnections, SocketDescriptor socketDescriptors, uint socketDescriptorCount) {
			if (net.IsRunning) return StartupResult.RAKNET_ALREADY_STARTED;
			// Only zero is rejected; maxConnections does not otherwise limit connections as it
			// does in RakNet.
			if (maxConnections == 0) return StartupResult.INVALID_MAX_CONNECTIONS;
			return net.Start(socketDescriptors.port) ? StartupResult.RAKNET_STARTED : StartupResult.SOCKET_PORT_ALREADY_IN_USE;
		}

		public void SetMaximumIncomingConnections(ushort numberAllowed) { maximumIncomingConnections = numberAllowed; }

		/// <summary>
		/// blockDuration is ignored; RakNet waits up to that long for disconnection notices to go
		/// out.
		/// </summary>
		public void Shutdown(uint blockDuration) {
			net.Stop(true);
			received.Clear();
		}

		public ConnectionAttemptResult Connect(string host, ushort remotePort, string passwordData, int passwordDataLength) {
			if (string.IsNullOrEmpty(host)) return ConnectionAttemptResult.INVALID_PARAMETER;
			IPEndPoint target;
			try {
				target = new IPEndPoint(IPAddress.TryParse(host, out IPAddress ip) ? ip : Dns.GetHostAddresses(host, AddressFamily.InterNetwork)[0], remotePort);
			} catch (Exception) {
				return ConnectionAttemptResult.CANNOT_RESOLVE_DOMAIN_NAME;
			}
			foreach (NetPeer peer in net) {
				if (!peer.Equals(target)) continue;
				if (peer.ConnectionState == ConnectionState.Connected) return ConnectionAttemptResult.ALREADY_CONNECTED_TO_ENDPOINT;
				if (peer.ConnectionState == ConnectionState.Outgoing) return ConnectionAttemptResult.CONNECTION_ATTEMPT_ALREADY_IN_PROGRESS;
			}
			// The password becomes LiteNetLib's connection key, which the accepting side never
			// checks, so ID_INVALID_PASSWORD is never reported.
			net.Connect(target, passwordData);
			return ConnectionAttemptResult.CONNECTION_ATTEMPT_STARTED;
		}

		public void CloseConnection(AddressOrGUID target, bool sendDisconnectionNotification, byte orderingChannel) {
			foreach (NetPeer peer in Connected())
				if (peer.Equals(target.systemAddress.endPoint)) {
					if (sendDisconnectionNotification) net.DisconnectPeer(peer); else net.DisconnectPeerForce(peer);
				}
		}

		public SystemAddress GetSystemAddressFromIndex(uint index) {
			List<NetPeer> peers = Connected();
			return index < peers.Count ? AddressOf(peers[(int)index]) : RakNet.UNASSIGNED_SYSTEM_ADDRESS;
		}

		public RakNetGUID GetMyGUID() => guid;

		public void AttachPlugin(PluginInterface2 plugin) { plugins.Add(plugin); }

		// Broadcast sends to every connected system but the target; otherwise to the target alone.
		public uint Send(byte[] data, int length, PacketPriority priority, PacketReliability reliability, char orderingChannel, AddressOrGUID systemIdentifier, bool broadcast) {
			DeliveryMethod method = reliability == PacketReliability.RELIABLE ? DeliveryMethod.ReliableUnordered : DeliveryMethod.ReliableOrdered;
			foreach (NetPeer peer in Connected())
				if (broadcast != peer.Equals(systemIdentifier.systemAddress.endPoint)) peer.Send(data, 0, length, (byte)orderingChannel, method);
			return (uint)length;
		}

		public uint Send(BitStream bitStream, PacketPriority priority, PacketReliability reliability, char orderingChannel, AddressOrGUID systemIdentifier, bool broadcast) {
			byte[] data = bitStream.GetData();
			return Send(data, data.Length, priority, reliability, orderingChannel, systemIdentifier, broadcast);
		}

		public Packet Receive() {
			while (received.TryDequeue(out Packet packet))
				if (!plugins.Exists(plugin => plugin.OnReceive(packet))) return packet;
			return null;
		}

		/// <summary>
		/// Does nothing; RakNet frees the packet.
		/// </summary>
		public void DeallocatePacket(Packet packet) {}
	}
}
