/*
 * Drives a RakNet client from a Unity component. Start copies the address into the shared @global
 * holder, builds a Client, starts it and connects. Update then calls UpdateNet once per frame.
 * UpdateNet drains incoming packets, keeps a connected flag from their ids and, while connected,
 * sends one of two fixed buffers at most once per 50 ms. Startup and Connect append their result
 * names to a shared list and log the newest entry.
 */
using UnityEngine;
using System.Collections;
using RakNet;

public class @global {
	public static string remoteIPAddress;
	/// <summary>
	/// The sizes match the lengths passed to Send in UpdateNet: 50 and 100 bytes.
	/// </summary>
	public static byte[] randomData1 = new byte[50];
	public static byte[] randomData2 = new byte[100];
	/// <summary>
	/// Collects result lines; each log call reads the last entry that was just added.
	/// </summary>
	public static ArrayList stringArray = new ArrayList();
}

public class Client
{
	private bool isConnected;
	public RakPeerInterface peer;
	private float nextSendTime;
	private AddressOrGUID unAssigned;
	
	public Client() {
		peer = RakPeerInterface.GetInstance();	
		unAssigned = new AddressOrGUID();
		unAssigned.SetUndefined();
	}
	
	/// <summary>
	/// Frees the native peer when the garbage collector finalizes the Client, so its timing depends
	/// on the collector.
	/// </summary>
	~Client() {
		RakPeerInterface.DestroyInstance(peer);
	}
	
	public void Startup() {
		
		SocketDescriptor sd = new SocketDescriptor();
		// Port 0 lets the operating system pick a free local port.
		sd.port = 0;
		nextSendTime = Time.time;
		
		// Allows at most one connection on one socket descriptor.
		StartupResult result = peer.Startup(1, sd, 1);
		
		string resultStr = string.Empty;
		switch (result) {
		case StartupResult.FAILED_TO_CREATE_NETWORK_THREAD:
			resultStr = "RakNet.StartupResult.FAILED_TO_CREATE_NETWORK_THREAD";
			break;
		case StartupResult.INVALID_MAX_CONNECTIONS:
			resultStr = "RakNet.StartupResult.INVALID_MAX_CONNECTIONS";
			break;
		case StartupResult.INVALID_SOCKET_DESCRIPTORS:
			resultStr = "RakNet.StartupResult.INVALID_SOCKET_DESCRIPTORS";
			break;
		case StartupResult.RAKNET_ALREADY_STARTED:
			resultStr = "RakNet.StartupResult.RAKNET_ALREADY_STARTED";
			break;
		case StartupResult.RAKNET_STARTED:
			resultStr = "RakNet.StartupResult.RAKNET_STARTED";
			break;
		case StartupResult.SOCKET_FAILED_TEST_SEND:
			resultStr = "RakNet.StartupResult.SOCKET_FAILED_TEST_SEND";
			break;
		case StartupResult.SOCKET_FAILED_TO_BIND:
			resultStr = "RakNet.StartupResult.SOCKET_FAILED_TO_BIND";
			break;
		case StartupResult.SOCKET_FAMILY_NOT_SUPPORTED:
			resultStr = "RakNet.StartupResult.SOCKET_FAMILY_NOT_SUPPORTED";
			break;
		case StartupResult.SOCKET_PORT_ALREADY_IN_USE:
			resultStr = "RakNet.StartupResult.SOCKET_PORT_ALREADY_IN_USE";
			break;
		default:
			resultStr = "NOT defined!!!";
			break;
		}
				
		@global.stringArray.Add ("StartupResult:  " + resultStr);		
		SMDebug.Log (@global.stringArray[@global.stringArray.Count - 1]);
		
		isConnected = false;
	}
	
	public void Connect()	{
		
		SMDebug.LogWarning ("Try to connect:" + @global.remoteIPAddress + ":" + 1234);
		// Connects to the shared address on port 1234; the result only tells whether the attempt
		// started.
		ConnectionAttemptResult result = peer.Connect(@global.remoteIPAddress, 1234, string.Empty, 0);
		
		string resultStr = string.Empty;
		switch (result)	{
		case ConnectionAttemptResult.CONNECTION_ATTEMPT_STARTED:
			resultStr = "CONNECTION_ATTEMPT_STARTED";
			break;
		case ConnectionAttemptResult.INVALID_PARAMETER:
			resultStr = "INVALID_PARAMETER";
			break;
		case ConnectionAttemptResult.CANNOT_RESOLVE_DOMAIN_NAME:
			resultStr = "CANNOT_RESOLVE_DOMAIN_NAME";
			break;
		case ConnectionAttemptResult.ALREADY_CONNECTED_TO_ENDPOINT:
			resultStr = "ALREADY_CONNECTED_TO_ENDPOINT";
			break;
		case ConnectionAttemptResult.CONNECTION_ATTEMPT_ALREADY_IN_PROGRESS:
			resultStr = "CONNECTION_ATTEMPT_ALREADY_IN_PROGRESS";
			break;
		case ConnectionAttemptResult.SECURITY_INITIALIZATION_FAILED:
			resultStr = "SECURITY_INITIALIZATION_FAILED";
			break;
		default:
			resultStr = "Not Defined!";
			break;
		}


		@global.stringArray.Add ("Connect() result:" + resultStr);
		SMDebug.Log (@global.stringArray[@global.stringArray.Count - 1]);
	}

	void Disconnect()
	{
		// Closes the connection in slot 0, the only slot, and clears the flag.
		peer.CloseConnection (peer.GetSystemAddressFromIndex (0), true, 0);
		isConnected = false;
	}
	
	public void UpdateNet()
	{
		// The time is read once before draining, and the send throttle below uses this value.
		float curTime = Time.time;
		Packet p = peer.Receive ();
		while (p != null)
		{
			string message = string.Empty;
			
			// The first byte is the message id; ids that are not listed leave the flag unchanged.
			switch ((DefaultMessageIDTypes)p.data[0])
			{
			case DefaultMessageIDTypes.ID_CONNECTION_REQUEST_ACCEPTED:
				message = "ID_CONNECTION_REQUEST_ACCEPTED";
				isConnected = true;
				break;
			case DefaultMessageIDTypes.ID_CONNECTION_ATTEMPT_FAILED:
				message = "Client Error: ID_CONNECTION_ATTEMPT_FAILED";
				isConnected = false;
				break;
			case DefaultMessageIDTypes.ID_ALREADY_CONNECTED:
				message = "Client Error: ID_ALREADY_CONNECTED";
				break;
			case DefaultMessageIDTypes.ID_CONNECTION_BANNED:
				message = "Client Error: ID_CONNECTION_BANNED";
				break;
			case DefaultMessageIDTypes.ID_INVALID_PASSWORD:
				message = "Client Error: ID_INVALID_PASSWORD";
				break;
			case DefaultMessageIDTypes.ID_INCOMPATIBLE_PROTOCOL_VERSION:
				message = "Client Error: ID_INCOMPATIBLE_PROTOCOL_VERSION";
				break;
			case DefaultMessageIDTypes.ID_NO_FREE_INCOMING_CONNECTIONS:
				message = "Client Error: ID_NO_FREE_INCOMING_CONNECTIONS";
				isConnected = false;
				break;
			case DefaultMessageIDTypes.ID_DISCONNECTION_NOTIFICATION:
				message = "Client Error: ID_DISCONNECTION_NOTIFICATION";
				isConnected = false;
				break;
			case DefaultMessageIDTypes.ID_CONNECTION_LOST:
				message = "Client Error: ID_CONNECTION_LOST";
				isConnected = false;
				break;
			}
			peer.DeallocatePacket (p);
			p = peer.Receive ();
			SMDebug.Log (message);
		}
		
		// Throttle: the next send is allowed 50 ms after this one, so sending at 1.00 s sets the
		// next send to 1.05 s.
		if (curTime > nextSendTime)
		{
			if (isConnected == true) {
				  
				// Picks the 100-byte buffer when the time in whole milliseconds ends in 0 and the
				// 50-byte buffer otherwise: 1.230 s sends 100 bytes, and 1.234 s sends 50.
				if  ((int)(Time.time*1000) % 10 == 0) {
					// An undefined target with broadcast set to true sends to every connected
					// system, reliably and in order on channel 0.
					peer.Send (@global.randomData2, 100, PacketPriority.HIGH_PRIORITY, PacketReliability.RELIABLE_ORDERED, (char)0, unAssigned, true);
				} else {
					peer.Send (@global.randomData1, 50, PacketPriority.HIGH_PRIORITY, PacketReliability.RELIABLE_ORDERED, (char)0, unAssigned, true);
				}
			}
			
			nextSendTime = curTime + 0.05f;
		}
	}
}

/// <summary>
/// Starts one Client toward address and updates it every frame.
/// </summary>
public class RakNetTest : MonoBehaviour {
	public string address = "127.0.0.1";
	Client client;

	void Start () {
		@global.remoteIPAddress = address;
		client = new Client();
		client.Startup();
		client.Connect();
	}

	void Update () {
		client.UpdateNet();
	}
}
