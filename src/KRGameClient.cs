/*
 * Wraps one peer connected to a single server, to which it sends rooms operations and from which
 * it queues rooms packets. Startup must come first, since it attaches this object as the peer's
 * plugin; without that, OnReceive never runs. The server's address is not taken from Connect but
 * from the connection-accepted packet, so requests sent before that packet go to an unassigned
 * address. Each queued packet fires the registered callback, which reads the oldest with GetCBQue
 * and must remove it with DeleteBitStream to reach the next.
 */
using System.Collections.Generic;
using RakNet;

// The lobby client: a peer with this rooms plugin attached. Room events are queued for the registered callback, and every other packet goes on to Receive's caller.
public unsafe class KRGameClient : PluginInterface2 {
	public RakPeerInterface peer = RakPeerInterface.GetInstance();
	public SystemAddress serverAddress = RakNet.RakNet.UNASSIGNED_SYSTEM_ADDRESS;
	readonly List<BitStream> callbackQueue = new List<BitStream>();
	SWIGTYPE_p_f_void__void callback;
	RakNetGUID servGUID = new RakNetGUID();
	string userId = string.Empty;

	public void Startup() {
		peer.Startup(1, new SocketDescriptor(), 1);
		peer.AttachPlugin(this);
	}

	public void Connect(string host, ushort port) {
		peer.Connect(host, port, string.Empty, 0);
	}

	public void Close() {
		peer.Shutdown(100);
	}

	public void Disconnect() {
		peer.CloseConnection(serverAddress, true, 0);
	}

	public void SetUserId(string id) {
		userId = id;
	}

	public void RegisterCallback(SWIGTYPE_p_f_void__void functionPtr) {
		callback = functionPtr;
	}

	public void SetServGUID(RakNetGUID guid) {
		servGUID = guid;
	}

	// A request: the rooms id, the operation, this user's id, then the fields.
	void Request(RoomsPluginOperations operation, params string[] fields) {
		BitStream bs = new BitStream();
		bs.Write((char)DefaultMessageIDTypes.ID_ROOMS_EXECUTE_FUNC);
		bs.Write((char)operation);
		// userId is empty until SetUserId; the fields follow as strings, in the order given.
		bs.Write(userId);
		foreach (string field in fields) bs.Write(field);
		peer.Send(bs, PacketPriority.HIGH_PRIORITY, PacketReliability.RELIABLE_ORDERED, (char)0, serverAddress, false);
	}

	public void CreateRoom() { Request(RoomsPluginOperations.RPO_CREATE_ROOM); }
	public void JoinRoom(string roomName) { Request(RoomsPluginOperations.RPO_JOIN_BY_FILTER, roomName); }
	public void LeaveRoom() { Request(RoomsPluginOperations.RPO_LEAVE_ROOM); }
	public void RoomChat(RakString msg) { Request(RoomsPluginOperations.RPO_ROOM_CHAT, msg.ToString()); }
	public void TargetChat(RakString target, RakString msg) { Request(RoomsPluginOperations.RPO_TARGET_CHAT, target.ToString(), msg.ToString()); }
	public void SetReadyState() { Request(RoomsPluginOperations.RPO_SET_READY_STATUS); }
	public void SetCustomRoomProperties(RakString key, RakString value) { Request(RoomsPluginOperations.RPO_SET_CUSTOM_ROOM_PROPERTIES, key.ToString(), value.ToString()); }
	public void OpenNAT() { Request(RoomsPluginOperations.RPO_OPEN_NAT, servGUID.ToString()); }

	public BitStream GetCBQue() {
		return callbackQueue.Count > 0 ? callbackQueue[0] : null;
	}

	public void DeleteBitStream(BitStream bs) {
		callbackQueue.Remove(bs);
	}

	public override bool OnReceive(Packet packet) {
		// The accepted packet still gets false, so Receive's caller sees it too.
		if (packet.data[0] == (byte)DefaultMessageIDTypes.ID_CONNECTION_REQUEST_ACCEPTED) serverAddress = packet.systemAddress;
		if (packet.data[0] != (byte)DefaultMessageIDTypes.ID_ROOMS_EXECUTE_FUNC) return false;
		// The id byte is dropped, so a 5-byte packet is stored as 4 bytes beginning with the
		// operation; RegisterCallback must come before the first such packet, since its pointer is
		// called right after.
		callbackQueue.Add(new BitStream(packet.data[1..], packet.length - 1, true));
		((delegate* unmanaged<void>)SWIGTYPE_p_f_void__void.getCPtr(callback).Handle)();
		return true;
	}
}
