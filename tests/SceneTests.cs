/*
 * Runs xUnit tests against a simulated engine and a LoungeServer. Each test builds game objects,
 * advances the scene with Engine.Frame, and checks Engine.log, Engine.labels or the server's log.
 * The network tests start the server and use Until, which alternates frames and server polls until
 * a wanted log line appears or ten seconds pass. Lobby starts a client component and waits until
 * the server logs that user, and InRoom then creates a room and waits for its stage info. The
 * constructor clears the engine log and Dispose destroys every scene object, so tests share static
 * Engine state, and the assembly runs them one at a time.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using RakNet;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SceneTests : IDisposable {
	readonly LoungeServer server = new LoungeServer();
	/// <summary>
	/// Passed as the entering and leaving object in every trigger message these tests send.
	/// </summary>
	readonly Collider car = new GameObject("Car").AddComponent<Collider>();

	public SceneTests() {
		Engine.log.Clear();
	}

	public void Dispose() {
		// The scene is copied first, so the loop does not walk a collection that Destroy may
		// change.
		foreach (GameObject g in Engine.scene.ToArray()) UnityEngine.Object.Destroy(g);
		server.Stop();
	}

	// Plays frames, about 60 a second, with the server polled between them, until done holds or 10 s pass.
	bool Until(Func<bool> done) {
		for (Stopwatch clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 10; Thread.Sleep(16)) {
			Engine.Frame();
			server.Poll();
			if (done()) return true;
		}
		return false;
	}

	bool ServerLogged(string part) => server.log.Any(line => line.Contains(part));

	KRacerClientTest Lobby(string user) {
		KRacerClientTest lobby = new GameObject(user).AddComponent<KRacerClientTest>();
		lobby.setUserId(user);
		lobby.StartClient();
		Assert.True(Until(() => ServerLogged($"user {user} at")));
		return lobby;
	}

	/// <summary>
	/// Reads the private field "client" by reflection, and the cast fails if that field holds any
	/// other type.
	/// </summary>
	static KRGameClient ClientOf(KRacerClientTest lobby) => (KRGameClient)typeof(KRacerClientTest).GetField("client", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(lobby);

	void InRoom(KRacerClientTest lobby) {
		lobby.CreateRoom();
		// Waits for the server to log the room's stage info in exactly this form.
		Assert.True(Until(() => ServerLogged("room RoomTest1: stageInfo = RoomTest1:68:list_smart_circus_on:0:1")));
	}

	[Fact]
	public void TriggerHidesRenderersWhileSomethingIsInside() {
		GameObject trigger = new GameObject("Trigger"), hidden = new GameObject("Hidden");
		trigger.AddComponent<DisableObjects>().theObject = hidden;
		// Part is a child of Hidden, so the test covers a child's renderer as well as the object's
		// own.
		Renderer[] parts = { new GameObject("Part") { transform = { parent = hidden.transform } }.AddComponent<Renderer>(), hidden.AddComponent<Renderer>() };
		Engine.Frame();
		trigger.SendMessage("OnTriggerEnter", car);
		Assert.All(parts, r => Assert.False(r.enabled));
		trigger.SendMessage("OnTriggerExit", car);
		Assert.All(parts, r => Assert.True(r.enabled));
	}

	[Fact]
	public void QuestionBoxSpawnsARingOfAnswersAndMarksOne() {
		GameObject box = new GameObject("QuestionBox"), root = new GameObject("Root");
		box.transform.position = new Vector3(1, 2, 3);
		QuestionBoxCollision question = box.AddComponent<QuestionBoxCollision>();
		question.AnswerBox = Enumerable.Range(0, 4).Select(i => new GameObject("Answer").AddComponent<AnswerBox>().gameObject).ToArray();
		box.SendMessage("setAnswerBoxRoot", root);
		Engine.Frame();
		box.SendMessage("OnTriggerEnter", car);
		AnswerBox[] answers = root.transform.GetComponentsInChildren(typeof(AnswerBox)).Cast<AnswerBox>().ToArray();
		// The box sits at (1, 2, 3), and the answers are expected 20 units away in the order -z,
		// -x, +z, +x. For example, (1, 2, -17) is z minus 20 and (21, 2, 3) is x plus 20.
		Assert.Equal(new[] { "(1.0, 2.0, -17.0)", "(-19.0, 2.0, 3.0)", "(1.0, 2.0, 23.0)", "(21.0, 2.0, 3.0)" }, answers.Select(a => a.transform.position.ToString()));
		Assert.Single(answers, a => a.isCorrectAnswer);
		// After the trigger the question box itself is expected to be gone from the scene.
		Assert.DoesNotContain(box, Engine.scene);
	}

	[Fact]
	public void ConnectionTesterShowsTheAttemptAndCloses() {
		server.Start();
		new GameObject("Rak4test").AddComponent<Rak4test>();
		Engine.typed = "127.0.0.1";
		Engine.pressed = "Connect to IP";
		Engine.Frame();
		Assert.Contains("result: CONNECTION_ATTEMPT_STARTED", Engine.labels);
		Assert.True(Until(() => ServerLogged("ID_NEW_INCOMING_CONNECTION")));
		// The tester learns of the acceptance after the server, so Close is pressed until it takes.
		Assert.True(Until(() => (Engine.pressed = "Close") != null && ServerLogged("ID_DISCONNECTION_NOTIFICATION")));
		Engine.typed = string.Empty;
		Engine.pressed = "Connect";
		Engine.Frame();
		// Connecting with an empty address is expected to be refused at once, not attempted.
		Assert.Contains("result: INVALID_PARAMETER", Engine.labels);
	}

	[Fact]
	public void TestPeerStreamsBothPayloads() {
		server.Start();
		new GameObject("RakNetTest").AddComponent<RakNetTest>();
		Assert.True(Until(() => ServerLogged("50 bytes") && ServerLogged("100 bytes")));
		Assert.Contains("ID_CONNECTION_REQUEST_ACCEPTED", Engine.log);
	}

	[Fact]
	public void TestPeerReportsAFailedAttemptAndASecondStartup() {
		// No server is started here, so the peer's attempt must fail.
		new GameObject("RakNetTest").AddComponent<RakNetTest>();
		Assert.True(Until(() => Engine.log.Contains("Client Error: ID_CONNECTION_ATTEMPT_FAILED")));
		Client client = new Client();
		client.Startup();
		client.Startup();
		// The second Startup is expected to report that the peer was already running, read from
		// the last entry of global.stringArray.
		Assert.Equal("StartupResult:  RakNet.StartupResult.RAKNET_ALREADY_STARTED", @global.stringArray[^1]);
	}

	[Fact]
	public void LobbyClientIdentifiesItselfAndEnds() {
		server.Start();
		KRacerClientTest lobby = Lobby("RoomTest1");
		Assert.Equal(ClientOf(lobby).peer.GetMyGUID().ToString(), lobby.GUID);
		UnityEngine.Object.Destroy(lobby.gameObject);
		Assert.True(Until(() => ServerLogged("ID_DISCONNECTION_NOTIFICATION RoomTest1")));
		KRacerClientTest other = Lobby("Other");
		// Stopping the server must reach the remaining client as a disconnection notification.
		server.Stop();
		Assert.True(Until(() => Engine.log.Contains("ID_DISCONNECTION_NOTIFICATION")));
		// Startup returning RAKNET_STARTED shows that the client's peer is no longer running after
		// the disconnect.
		Assert.Equal(StartupResult.RAKNET_STARTED, ClientOf(other).peer.Startup(1, new SocketDescriptor(), 1));
	}

	[Fact]
	public void RoomKeepsStageInfoAndTellsOfMembers() {
		server.Start();
		// Only the last awoken component handles room events, so the member watched comes second.
		KRacerClientTest other = Lobby("Other"), lobby = Lobby("RoomTest1");
		GC.Collect();
		GC.WaitForPendingFinalizers();
		InRoom(lobby);
		other.JoinRoom("RoomTest1");
		Assert.True(Until(() => Engine.log.Contains("RPN_ROOM_MEMBER_JOINED_ROOM!")));
		other.LeaveRoom();
		Assert.True(Until(() => Engine.log.Contains("RPN_ROOM_MEMBER_LEFT_ROOM")));
	}

	[Fact]
	public void ChatIsRelayedUntilTenHops() {
		server.Start();
		KRacerClientTest lobby = Lobby("RoomTest1");
		lobby.SendMsg("RoomTest1", "hi");
		Assert.True(Until(() => Engine.log.Contains("RPO_CHAT: hi")));
		// Eleven SendMsg lines are expected, the first send plus ten further hops.
		Assert.Equal(11, Engine.log.Count(line => line.StartsWith("SendMsg : hi")));
	}

	[Fact]
	public void ReadyRoomBringsTheGameServerAndOpensNat() {
		server.Start();
		KRacerClientTest lobby = Lobby("RoomTest1");
		InRoom(lobby);
		lobby.SetReady();
		Assert.True(Until(() => ServerLogged($"OpenNAT from RoomTest1 toward {server.lobby.GetMyGUID()}")));
	}

	[Fact]
	public void PushedEventsUpdateStageInfoOrWarn() {
		server.Start();
		InRoom(Lobby("RoomTest1"));
		// The part before '|' splits on ':' into a, b, c and d, and the stage info becomes the
		// room name followed by b, c and d.
		server.Push("RPO_UPDATE_TIRE_STATUS a:b:c:d|x");
		Assert.True(Until(() => ServerLogged("stageInfo = RoomTest1:b:c:d")));
		// This payload has only three fields before '|', which is expected to warn, and the bare
		// RPO_SEARCH below has nothing to read.
		server.Push("RPO_UPDATE_TIRE_STATUS a:b:c|x:y");
		server.Push("RPO_SEARCH");
		Assert.True(Until(() => Engine.log.Contains("Warning: UpdateTireStatus: Invalid params!") && Engine.log.Contains("Warning: SearchRoom: Read Failed!")));
	}

	[Fact]
	public void RpcHandlerTellsLocalFromRemoteCalls() {
		foreach (bool remote in new[] { false, true }) {
			BitStream bs = new BitStream();
			bs.WriteCompressed((RakString)"text");
			Packet packet = new Packet();
			// Only the remote case gets a loopback address, and the local case keeps the packet's
			// default address.
			if (remote) packet.systemAddress = new SystemAddress(new IPEndPoint(IPAddress.Loopback, 50581));
			Engine.log.Clear();
			KRacerClientTest.staticRPCFunction(BitStream.getCPtr(bs).Handle, Packet.getCPtr(packet).Handle);
			// The handler logs which kind of call it saw and then the string read from the stream.
			Assert.Equal(new[] { remote ? "Remote call : " : "LocalHost call : ", "text" }, Engine.log);
		}
	}
}
