/*
 * Gives a manual connection test screen on a single RakNet peer. Awake starts the peer and
 * OnDestroy destroys it. Each OnGUI pass draws an editable address field, a button that connects
 * to port 1234 and shows the returned attempt result as text, and a Close button. The address and
 * the result text are static, so every instance shares them.
 */
using UnityEngine;
using RakNet;

public class Rak4test : MonoBehaviour {
	public static string remoteIP = "127.0.0.1";
	public static int EntryStringWidth = 100;
	public static string conResultStr = string.Empty;
	
	private RakPeerInterface myClient;
	private SocketDescriptor socketDescriptor;
	
	// Use this for initialization
	void Awake () {
		myClient = RakPeerInterface.GetInstance();
		socketDescriptor = new SocketDescriptor();
		// Allows at most one connection on one socket descriptor, so index 0 is the only
		// connection slot.
		myClient.Startup(1, socketDescriptor, 1);
	}

	void OnDestroy () {
		RakPeerInterface.DestroyInstance(myClient);
	}
	
	void OnGUI () {
		GUI.Box (new Rect (25, 25, Screen.width - 50, Screen.height - 50), string.Empty );
		GUILayout.BeginArea (new Rect (50, 50, Screen.width - 100, Screen.height - 100));
		GUILayout.BeginHorizontal ();
		remoteIP = GUILayout.TextField(remoteIP, GUILayout.Width(EntryStringWidth)); 
		GUILayout.EndHorizontal ();
		
		if (GUILayout.Button("Connect to IP : " + remoteIP))
		{
			// The result only reports whether the attempt could start; the handshake outcome
			// arrives later as a packet.
			ConnectionAttemptResult result = myClient.Connect(remoteIP, 1234, string.Empty, 0);
			
			switch (result) {
			case ConnectionAttemptResult.CONNECTION_ATTEMPT_STARTED:
				conResultStr = "CONNECTION_ATTEMPT_STARTED";
				break;
			case ConnectionAttemptResult.INVALID_PARAMETER:
				conResultStr = "INVALID_PARAMETER";
				break;
			case ConnectionAttemptResult.CANNOT_RESOLVE_DOMAIN_NAME:
				conResultStr = "CANNOT_RESOLVE_DOMAIN_NAME";
				break;
			case ConnectionAttemptResult.ALREADY_CONNECTED_TO_ENDPOINT:
				conResultStr = "ALREADY_CONNECTED_TO_ENDPOINT";
				break;
			case ConnectionAttemptResult.CONNECTION_ATTEMPT_ALREADY_IN_PROGRESS:
				conResultStr = "CONNECTION_ATTEMPT_ALREADY_IN_PROGRESS";
				break;
			case ConnectionAttemptResult.SECURITY_INITIALIZATION_FAILED:
				conResultStr = "SECURITY_INITIALIZATION_FAILED";
				break;
			default:
				conResultStr = "Not Defined!";
				break;
			}
			SMDebug.Log(conResultStr);
			
		}
		GUILayout.BeginHorizontal ();
		GUILayout.Label ("result: " + conResultStr, GUILayout.Width(Screen.width - 100));
		GUILayout.EndHorizontal ();
		
		
		if (GUILayout.Button("Close"))
		{
			// Closes the connection in slot 0 and sends a disconnection notification on channel 0.
			myClient.CloseConnection (myClient.GetSystemAddressFromIndex (0), true, 0);
		}
		GUILayout.EndArea ();
	}
}
