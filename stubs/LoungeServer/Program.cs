// Plain stand-in for the game's servers: the connection testers' target on port 1234, and the lobby on port 50581.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RakNet;

LoungeServer server = new LoungeServer();
server.Start();
ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) typed.Enqueue(line); }) { IsBackground = true }.Start();
while (true) {
	while (typed.TryDequeue(out string line)) server.Push(line);
	server.Poll();
	Thread.Sleep(5);
}

public class LoungeServer {
	class Room {
		public string name, moderator;
		public List<string> members = new List<string>();
		public HashSet<string> ready = new HashSet<string>();
		public Dictionary<string, string> properties = new Dictionary<string, string>();
	}

	public readonly List<string> log = new List<string>();
	public readonly RakPeerInterface tester = RakPeerInterface.GetInstance(), lobby = RakPeerInterface.GetInstance();
	readonly Dictionary<string, SystemAddress> users = new Dictionary<string, SystemAddress>();
	readonly List<Room> rooms = new List<Room>();

	void Print(string line) {
		log.Add(line);
		Console.WriteLine(line);
	}

	public void Start() {
		foreach ((RakPeerInterface peer, ushort port) in new[] { (tester, (ushort)1234), (lobby, (ushort)50581) }) {
			peer.SetMaximumIncomingConnections(32);
			Print($"port {port}: {peer.Startup(32, new SocketDescriptor { port = port }, 1)}");
		}
	}

	public void Stop() {
		tester.Shutdown(100);
		lobby.Shutdown(100);
	}

	public void Poll() {
		for (Packet p; (p = tester.Receive()) != null; tester.DeallocatePacket(p))
			Print(p.length == 1 ? $"{(DefaultMessageIDTypes)p.data[0]} {p.systemAddress}" : $"{p.length} bytes from {p.systemAddress}");
		for (Packet p; (p = lobby.Receive()) != null; lobby.DeallocatePacket(p)) {
			BitStream bs = new BitStream(p.data, p.length, false);
			bs.Read(out char id);
			switch ((DefaultMessageIDTypes)id) {
			case DefaultMessageIDTypes.ID_KRACER_GAME_CONNECTION:
				string name = Text(bs);
				users[name] = p.systemAddress;
				Print($"user {name} at {p.systemAddress}");
				break;
			case DefaultMessageIDTypes.ID_ROOMS_EXECUTE_FUNC:
				Execute(bs);
				break;
			case DefaultMessageIDTypes.ID_DISCONNECTION_NOTIFICATION:
			case DefaultMessageIDTypes.ID_CONNECTION_LOST:
				string user = users.FirstOrDefault(u => u.Value == p.systemAddress).Key;
				Print($"{(DefaultMessageIDTypes)id} {user} {p.systemAddress}");
				if (user == null) break;
				Leave(user);
				users.Remove(user);
				break;
			default:
				Print($"{(DefaultMessageIDTypes)id} {p.systemAddress}");
				break;
			}
		}
	}

	// A typed "<operation name> [text]" goes to every lobby client as a room event.
	public void Push(string line) {
		string[] words = line.Trim().Split(' ', 2);
		if (!Enum.TryParse(words[0], out RoomsPluginOperations operation)) {
			Print("unknown operation: " + words[0]);
			return;
		}
		lobby.Send(Event(operation, words.Skip(1).ToArray()), PacketPriority.HIGH_PRIORITY, PacketReliability.RELIABLE_ORDERED, (char)0, RakNet.RakNet.UNASSIGNED_SYSTEM_ADDRESS, true);
	}

	static string Text(BitStream bs) {
		RakString s = new RakString();
		bs.Read(s);
		return s.ToString();
	}

	static BitStream Event(RoomsPluginOperations operation, params object[] fields) {
		BitStream bs = new BitStream();
		bs.Write((char)DefaultMessageIDTypes.ID_ROOMS_EXECUTE_FUNC);
		bs.Write((char)operation);
		foreach (object field in fields)
			if (field is bool b) bs.Write(b); else bs.Write((string)field);
		return bs;
	}

	void Send(string user, BitStream bs) {
		if (users.TryGetValue(user, out SystemAddress address)) lobby.Send(bs, PacketPriority.HIGH_PRIORITY, PacketReliability.RELIABLE_ORDERED, (char)0, address, false);
	}

	void SendRoom(Room room, string except, RoomsPluginOperations operation, params object[] fields) {
		foreach (string member in room.members)
			if (member != except) Send(member, Event(operation, fields));
	}

	Room RoomOf(string user) => rooms.Find(r => r.members.Contains(user));

	void Execute(BitStream bs) {
		bs.Read(out char op);
		RoomsPluginOperations operation = (RoomsPluginOperations)op;
		string user = Text(bs);
		Room room = RoomOf(user);
		if (room == null && operation is RoomsPluginOperations.RPO_LEAVE_ROOM or RoomsPluginOperations.RPO_ROOM_CHAT or RoomsPluginOperations.RPO_SET_CUSTOM_ROOM_PROPERTIES or RoomsPluginOperations.RPO_SET_READY_STATUS) {
			Print($"{operation}: {user} is in no room");
			return;
		}
		switch (operation) {
		case RoomsPluginOperations.RPO_CREATE_ROOM:
			Leave(user);
			rooms.Add(new Room { name = user, moderator = user, members = { user } });
			Print($"room {user} created");
			Send(user, Event(operation, user));
			break;
		case RoomsPluginOperations.RPO_JOIN_BY_FILTER:
			string name = Text(bs);
			Room joined = rooms.Find(r => r.name == name);
			if (joined == null) {
				Print($"{user} asks for no room {name}");
				break;
			}
			Leave(user);
			SendRoom(joined, user, RoomsPluginOperations.RPN_ROOM_MEMBER_JOINED_ROOM, user);
			joined.members.Add(user);
			Print($"{user} joined {name}");
			Send(user, Event(operation, name));
			break;
		case RoomsPluginOperations.RPO_LEAVE_ROOM:
			Leave(user);
			break;
		case RoomsPluginOperations.RPO_ROOM_CHAT:
			SendRoom(room, user, RoomsPluginOperations.RPO_ROUTER, Text(bs), true, string.Empty, string.Empty);
			break;
		case RoomsPluginOperations.RPO_TARGET_CHAT:
			string target = Text(bs);
			Send(target, Event(RoomsPluginOperations.RPO_ROUTER, Text(bs), true, target, user));
			break;
		case RoomsPluginOperations.RPO_SET_CUSTOM_ROOM_PROPERTIES:
			string key = Text(bs);
			room.properties[key] = Text(bs);
			Print($"room {room.name}: {key} = {room.properties[key]}");
			break;
		case RoomsPluginOperations.RPO_SET_READY_STATUS:
			room.ready.Add(user);
			Print($"{user} is ready in {room.name}");
			if (!room.members.All(room.ready.Contains)) break;
			BitStream guid = new BitStream();
			guid.Write((char)DefaultMessageIDTypes.ID_KRACER_GAME_SERVER_GUID);
			guid.Write(lobby.GetMyGUID());
			foreach (string member in room.members) Send(member, guid);
			break;
		case RoomsPluginOperations.RPO_OPEN_NAT:
			Print($"OpenNAT from {user} toward {Text(bs)}");
			break;
		}
	}

	void Leave(string user) {
		Room room = RoomOf(user);
		if (room == null) return;
		room.members.Remove(user);
		room.ready.Remove(user);
		Print($"{user} left {room.name}");
		Send(user, Event(RoomsPluginOperations.RPO_LEAVE_ROOM, room.name));
		SendRoom(room, null, RoomsPluginOperations.RPN_ROOM_MEMBER_LEFT_ROOM, user);
		if (room.members.Count == 0) rooms.Remove(room);
		else if (room.moderator == user) {
			room.moderator = room.members[0];
			SendRoom(room, null, RoomsPluginOperations.RPN_MODERATOR_CHANGED, room.moderator);
		}
	}
}
