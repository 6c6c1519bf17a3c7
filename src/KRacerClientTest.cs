/*
 * Connects to a rooms server through native RakNet bindings and handles its connection packets and
 * room events. Awake creates and starts a KRGameClient and launches a coroutine that drains the
 * peer's packets every 0.1 s. StartClient then sets the user id, registers a native callback and
 * connects. When the connection is accepted, the coroutine answers with the user id. When the game
 * server GUID arrives, it hands the GUID to the client and opens NAT. Room events come in through
 * the native callback to RoomEventCallback, which reads an operation id and its payload, may
 * update the stageInfo room property, and relays chat whose hop count is below ten.
 */
using UnityEngine;
using System.Collections;
using RakNet;
using System.Runtime.InteropServices;
using System;

public class KRacerClientTest : MonoBehaviour {

	/// <summary>
	/// Signatures the native side invokes; the static methods marked with MonoPInvokeCallback match
	/// them.
	/// </summary>
	public delegate void roomsCallbackDelegate();
	public delegate void rpcFunctionDelegate(IntPtr bitStreamPtr, IntPtr packetPtr);

	/// <summary>
	/// Set to this peer's own RakNet GUID once the server accepts the connection.
	/// </summary>
	public string GUID;

	KRGameClient client;
	// Kept in a field: the client calls it through its native pointer for as long as it lives.
	roomsCallbackDelegate roomsCallback;

	// debug
	public string remoteIP = SMServer.Instance().getServerIP("lounge");

	public uint remotePort = 50581;
	private string userID = "RoomTest1";
	
	private string roomName = "MyRoom";
	
	/// <summary>
	/// Static callbacks have no instance, so staticCallback reaches the component through this
	/// field; each Awake overwrites it, so the most recent component wins, and it stays null until
	/// the first Awake.
	/// </summary>
	private static KRacerClientTest instance = null;

	void Awake () {
		client = new KRGameClient();

		// Startup comes before the coroutine starts, because the coroutine's first pass already
		// reads client.peer.
		client.Startup();

		instance = this;

		StartCoroutine(updateGameServerPacket());
	}
	
	/// <summary>
	/// Closes the client only if Awake created it, so the native connection ends together with the
	/// component.
	/// </summary>
	void OnDestroy () {
		if (client != null) {
			CloseClient ();
		}
	}

	[MonoPInvokeCallback(typeof(roomsCallbackDelegate))]
	public static void staticCallback () {
		if (instance != null) {
			instance.RoomEventCallback ();
		}
	}
	
	[MonoPInvokeCallback(typeof(rpcFunctionDelegate))]
	public static void staticRPCFunction (IntPtr bitStreamPtr, IntPtr packetPtr) {
		// Both wrappers are built over native pointers with false as the SWIG memory-ownership
		// argument; a packet with no assigned system address is logged as a local call.
		Packet p = new Packet (packetPtr, false);
		if (p.systemAddress == RakNet.RakNet.UNASSIGNED_SYSTEM_ADDRESS) {
			SMDebug.Log ("LocalHost call : ");
		} else {
			SMDebug.Log ("Remote call : ");
		}
		
		BitStream bs = new BitStream (bitStreamPtr, false);
		RakString str = new RakString ();
		// The payload is one compressed RakString, which is read and logged as is.
		bs.ReadCompressed (str);
		
		SMDebug.Log (str.C_String ());
	}
	
	public int RoomEventCallback () {
		char id;
		// GetCBQue yields the next queued event stream or null; the first char read is the
		// operation id that picks the case, and every case, handled or not, leaves the switch and
		// reaches DeleteBitStream below.
		BitStream bs = client.GetCBQue ();
		
		if (bs != null) {
			bs.Read (out id);
			switch ((RoomsPluginOperations)id) {
			case RoomsPluginOperations.RPO_SEARCH:
				RakString gid = new RakString();
				bool isSuccess = bs.Read (gid);
				if (!isSuccess) {
					SMDebug.LogWarning ("SearchRoom: Read Failed!");
				}
				break;
			case RoomsPluginOperations.RPO_CREATE_ROOM:
				SMDebug.Log ("Create Room!");
				// The payload is a length-prefixed UTF-8 string; a fixed suffix is appended and
				// the result is stored as the stageInfo room property.
				string roomInfoStr = ConvertCToCSharpString (bs);
				roomInfoStr += ":68:list_smart_circus_on:0:1";
				SMDebug.Log ("roomInfo : " + roomInfoStr);
				client.SetCustomRoomProperties ((RakString)"stageInfo", (RakString)roomInfoStr);
				
				break;
			case RoomsPluginOperations.RPO_ROUTER:
				RakString cStr = new RakString();
				bs.Read (cStr);
				string rtrStr = cStr.ToString();
				// Chat text has the form message`hops; text without a backtick yields a single
				// part and is only logged.
				string[] broadcastStr = rtrStr.Split("`"[0]);
				string msg = broadcastStr[0];
				
				bool exists = true;
				// A bool flag tells whether a target name follows; exists starts true but the read
				// overwrites it.
				bs.Read (ref exists);
				if (exists) {
					RakString target = new RakString();
					bs.Read (target);
					// filter chat msg in Client
					int hopCount;
					// Relay rule: a hop count that parses and is below 10 is passed on, to the
					// sender id when one follows and otherwise to the whole room. SendMsg and
					// BroadcastMsg add one hop, so hi`9 goes out once more as hi`10, and that
					// message then stops here.
					if (broadcastStr.Length > 1 && int.TryParse(broadcastStr[1], out hopCount) && hopCount < 10) {
						RakString senderId = new RakString();
						bs.Read (senderId);
						// broadcast
						if (senderId.GetLength() > 0) {
							SendMsg (senderId.ToString(), rtrStr);
						} else {
							BroadcastMsg (rtrStr);
						}
					} else {
						SMDebug.Log ("RPO_CHAT: " + msg);
					}
				} else {
					SMDebug.Log ("RPO_CHAT: " + msg);
				}
				
				break;
			case RoomsPluginOperations.RPN_CHAT_NOTIFICATION:
				
				RakString notify = new RakString();
				bs.Read (notify);
				SMDebug.Log ("RPN_CHAT_NOTIFICATION: " + notify.ToString());
				
				break;
			case RoomsPluginOperations.RPO_UPDATE_TIRE_STATUS:
				RakString params4Update = new RakString();
				bs.Read(params4Update);
				// Only the part before the first '|' counts, split on ':'. With at least four
				// fields, the first is replaced by this user's id, so a:b:c:d|x becomes
				// RoomTest1:b:c:d with the default id; fewer fields log a warning, and the stream
				// is still deleted below.
				string[] updateParams = params4Update.ToString().Split('|')[0].Split(':');
				if (updateParams.Length < 4) {
					SMDebug.LogWarning ("UpdateTireStatus: Invalid params!");
					break;
				}
				string newStageInfo = string.Format("{0}:{1}:{2}:{3}", userID, updateParams[1], updateParams[2], updateParams[3]);
				SMDebug.Log ("newStageInfo : " + newStageInfo);
				client.SetCustomRoomProperties ((RakString)"stageInfo", (RakString)newStageInfo);
				
				break;
			case RoomsPluginOperations.RPN_ROOM_MEMBER_JOINED_ROOM:
				SMDebug.Log ("RPN_ROOM_MEMBER_JOINED_ROOM!");
				break;
			case RoomsPluginOperations.RPO_LEAVE_ROOM:
				SMDebug.Log ("RPO_LEAVE_ROOM");
				break;
			case RoomsPluginOperations.RPN_ROOM_MEMBER_LEFT_ROOM:
				SMDebug.Log ("RPN_ROOM_MEMBER_LEFT_ROOM");
				break;
			case RoomsPluginOperations.RPO_CHANGE_SLOT_COUNTS:
				SMDebug.Log ("RPO_CHANGE_SLOT_COUNTS!");
				break;
			case RoomsPluginOperations.RPO_JOIN_BY_FILTER:
				SMDebug.Log ("RPO_JOIN_BY_FILTER");
				break;
			case RoomsPluginOperations.RPN_MODERATOR_CHANGED:
				SMDebug.Log ("RPN_MODERATOR_CHANGED");
				break;
			}
			
			client.DeleteBitStream (bs);
		}
		
		return 0;
	}
	
	private string ConvertCToCSharpString (BitStream bs) {
		string outStr;
		byte[] shortByte = new byte[2];
		byte swapByte;
		// The first two bytes hold the string length. BitConverter reads in host order, so on a
		// little-endian machine the swap makes the prefix big-endian: bytes 00 05 give 5.
		bs.Read (shortByte, 2);
		
		swapByte = shortByte[0];
		shortByte[0] = shortByte[1];
		shortByte[1] = swapByte;
		
		ushort length = BitConverter.ToUInt16 (shortByte, 0);
		// Exactly that many bytes are read and then decoded as UTF-8.
		byte[] bytes = new byte[length];
		bs.Read (bytes, length);
		outStr = System.Text.Encoding.UTF8.GetString (bytes);
		SMDebug.Log ("ConvertCToCSharpString : " + outStr);
		
		return outStr;
	}

	//////// control methods ////////
	public void setUserId (string id) {
		userID = id;
	}
	
	public string getUserId () {
		return userID;
	}
	
	/// <summary>
	/// The id and the callback are set before Connect, so both are in place when connection and
	/// room events start arriving.
	/// </summary>
	public void StartClient () {
		client.SetUserId (userID);

		roomsCallback = new roomsCallbackDelegate(staticCallback);
		IntPtr roomsCallbackPtr = Marshal.GetFunctionPointerForDelegate (roomsCallback);
		// The raw pointer is wrapped in the SWIG function-pointer type that RegisterCallback
		// takes.
		SWIGTYPE_p_f_void__void functionPtr = new SWIGTYPE_p_f_void__void(roomsCallbackPtr, false);
		client.RegisterCallback (functionPtr);

		client.Connect (remoteIP, (ushort)remotePort);
	}
	
	public void CloseClient () {
		client.Close ();
	}
	
	public void CreateRoom () {
		client.CreateRoom ();
	}
	
	public void JoinRoom (string roomName) {
		client.JoinRoom (roomName);
	}
	
	public void LeaveRoom () {
		client.LeaveRoom ();
	}

	public void Disconnect () {
		client.Disconnect ();
	}
	
	public void BroadcastMsg (string msg) {
		
		// The hop count follows a backtick: hi`3 is sent as hi`4, and a message without one starts
		// at hi`0. If the second part is not an integer, int.Parse throws.
		string[] rtrMsg = msg.Split ("`"[0]);
		if (rtrMsg.Length > 1) {
			client.RoomChat ((RakString)(string.Format("{0}`{1}", rtrMsg[0], int.Parse(rtrMsg[1]) + 1)));
		} else {
			client.RoomChat ((RakString)(string.Format("{0}`0", msg)));
		}
	}
	
	public void SendMsg (string uid, string msg) {
		SMDebug.Log ("SendMsg : " + msg);
		// Same hop rule as BroadcastMsg, but the message goes only to uid through TargetChat.
		string[] rtrMsg = msg.Split ("`"[0]);
		if (rtrMsg.Length > 1) {
			client.TargetChat ((RakString)uid, (RakString)(string.Format("{0}`{1}", rtrMsg[0], int.Parse(rtrMsg[1]) + 1)));
		} else {
			client.TargetChat ((RakString)uid, (RakString)(string.Format("{0}`0", msg)));
		}
	}
	
	public void SetReady () {
		client.SetReadyState();
	}
	
	IEnumerator updateGameServerPacket () {
		while (true) {
			// Each pass drains every queued packet, dispatches on the first byte as the message
			// id, frees each packet after its case, and then waits 0.1 s.
			Packet p = client.peer.Receive ();
			
			while (p != null) {
				switch ((DefaultMessageIDTypes)p.data[0]) {
				case DefaultMessageIDTypes.ID_CONNECTION_REQUEST_ACCEPTED:
					SMDebug.Log ("ID_CONNECTION_REQUEST_ACCEPTED");
					BitStream ackBs = new BitStream();
				
					// The acceptance is answered with a custom id byte and this user's id, sent
					// reliably at high priority on channel 0 to the server address.
					ackBs.Write ((char)DefaultMessageIDTypes.ID_KRACER_GAME_CONNECTION);
					ackBs.Write (userID);
					client.peer.Send(ackBs, PacketPriority.HIGH_PRIORITY, PacketReliability.RELIABLE,(char)0, client.serverAddress, false);

					GUID = client.peer.GetMyGUID ().ToString ();
					break;
				case DefaultMessageIDTypes.ID_CONNECTION_ATTEMPT_FAILED:
					SMDebug.Log ("ID_CONNECTION_ATTEMPT_FAILED");
					break;
				case DefaultMessageIDTypes.ID_ALREADY_CONNECTED:
					SMDebug.Log ("ID_ALREADY_CONNECTED");
					break;
				case DefaultMessageIDTypes.ID_CONNECTION_BANNED:
					SMDebug.Log ("ID_CONNECTION_BANNED");
					break;
				case DefaultMessageIDTypes.ID_INVALID_PASSWORD:
					SMDebug.Log ("ID_INVALID_PASSWORD");
					break;
				case DefaultMessageIDTypes.ID_INCOMPATIBLE_PROTOCOL_VERSION:
					SMDebug.Log ("ID_INCOMPATIBLE_PROTOCOL_VERSION");
					break;
				case DefaultMessageIDTypes.ID_NO_FREE_INCOMING_CONNECTIONS:
					SMDebug.Log ("ID_NO_FREE_INCOMING_CONNECTIONS");
					break;
				case DefaultMessageIDTypes.ID_DISCONNECTION_NOTIFICATION:
					SMDebug.Log ("ID_DISCONNECTION_NOTIFICATION");
					// A disconnection notice from the other side closes the client.
					CloseClient ();
					break;
				case DefaultMessageIDTypes.ID_CONNECTION_LOST:
					SMDebug.Log ("ID_CONNECTION_LOST");
					break;
				case DefaultMessageIDTypes.ID_KRACER_GAME_SERVER_GUID:
					
					SMDebug.Log ("ID_KRACER_GAME_SERVER_GUID");
					
					RakNetGUID gameGuid = new RakNetGUID ();
					// The payload after the id byte is copied into its own array so the GUID can
					// be read from a fresh stream; for example, a 9-byte packet gives 8 bytes.
					byte[] data = new byte[p.length - 1];
					Buffer.BlockCopy(p.data, 1, data, 0, (int)p.length-1);
					
					BitStream bs = new BitStream (data, (uint)data.Length, false);
					bs.Read (gameGuid);

					// The GUID is stored on the client before OpenNAT is called.
					client.SetServGUID (gameGuid);
					
					client.OpenNAT ();
					break;
				}
				
				client.peer.DeallocatePacket (p);
				p = client.peer.Receive ();
			}
			
			yield return new WaitForSeconds(0.1f);
		}
	}
}
