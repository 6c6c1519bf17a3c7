// Plays Unity's part: one scene holding every component of src/, about 60 frames a second, and typed commands standing for the player, the physics and the UI.
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading;
using RakNet;
using UnityEngine;

// The car collider is the argument of every trigger message the commands send.
Collider car = new GameObject("Car").AddComponent<Collider>();
GameObject trigger = new GameObject("Trigger"), hidden = new GameObject("Hidden");
trigger.AddComponent<DisableObjects>().theObject = hidden;
// Initializing transform.parent goes through its setter, so both parts become hidden's children,
// whose renderers enter and exit print.
for (int i = 0; i < 2; i++) new GameObject("Part" + i) { transform = { parent = hidden.transform } }.AddComponent<Renderer>();

GameObject box = new GameObject("QuestionBox"), answerRoot = new GameObject("AnswerBoxRoot");
box.transform.position = new Vector3(0, 0, 100);
QuestionBoxCollision question = box.AddComponent<QuestionBoxCollision>();
question.AnswerBox = new GameObject[4];
for (int i = 0; i < 4; i++) {
	question.AnswerBox[i] = new GameObject("AnswerBox" + i);
	question.AnswerBox[i].AddComponent<AnswerBox>();
}
// SendMessage calls setAnswerBoxRoot on each of the box's components with answerRoot; the hit
// command then lists the AnswerBox components found under answerRoot.
box.SendMessage("setAnswerBoxRoot", answerRoot);

new GameObject("Rak4test").AddComponent<Rak4test>();
new GameObject("RakNetTest").AddComponent<RakNetTest>();
KRacerClientTest lobby = new GameObject("KRacerClientTest").AddComponent<KRacerClientTest>();

ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
// ReadLine blocks, so a background thread reads and queues lines; end of input queues quit.
new Thread(() => { for (string line; (line = System.Console.ReadLine()) != null;) typed.Enqueue(line); typed.Enqueue("quit"); }) { IsBackground = true }.Start();
while (true) {
	while (typed.TryDequeue(out string line)) {
		// Only the first space splits: "chat hello there" gives chat and "hello there"; a blank
		// line is an unknown empty command.
		string[] words = line.Trim().Split(' ', 2);
		string text = words.Length > 1 ? words[1] : string.Empty;
		switch (words[0]) {
		case "enter":
		case "exit":
			trigger.SendMessage(words[0] == "enter" ? "OnTriggerEnter" : "OnTriggerExit", car);
			System.Console.WriteLine("renderers enabled: " + string.Join(", ", hidden.transform.GetComponentsInChildren(typeof(Renderer)).Select(r => ((Renderer)r).enabled)));
			break;
		case "hit":
			// Destroy takes an object out of Engine.scene, so a box missing from it gets no
			// message.
			if (!Engine.scene.Contains(box)) {
				System.Console.WriteLine("the question box is gone");
				break;
			}
			box.SendMessage("OnTriggerEnter", car);
			foreach (AnswerBox answer in answerRoot.transform.GetComponentsInChildren(typeof(AnswerBox)))
				System.Console.WriteLine($"{answer.gameObject.name} at {answer.transform.position}{(answer.isCorrectAnswer ? " correct" : string.Empty)}");
			break;
		case "type":
		case "press":
			if (words[0] == "type") Engine.typed = text; else Engine.pressed = text;
			// The frame runs at once so OnGUI sees the input before Frame clears it, and the
			// printed labels are from that pass.
			Engine.Frame();
			System.Console.WriteLine(string.Join(" ", Engine.labels));
			break;
		case "user": lobby.setUserId(text); break;
		case "start": lobby.StartClient(); break;
		case "create": lobby.CreateRoom(); break;
		case "join": lobby.JoinRoom(text); break;
		case "leave": lobby.LeaveRoom(); break;
		case "chat": lobby.BroadcastMsg(text); break;
		case "send":
			// "send p2 hi there" sends "hi there" to p2; without a message the text is empty.
			string[] target = text.Split(' ', 2);
			lobby.SendMsg(target[0], target.Length > 1 ? target[1] : string.Empty);
			break;
		case "ready": lobby.SetReady(); break;
		case "disconnect": lobby.Disconnect(); break;
		case "close": lobby.CloseClient(); break;
		case "rpc":
		case "rpc-remote":
			BitStream bs = new BitStream();
			bs.WriteCompressed((RakString)text);
			Packet packet = new Packet();
			// rpc-remote sets the packet's sender to the lobby's remote address, which Parse
			// rejects unless it is an IP address; rpc leaves it unassigned.
			if (words[0] == "rpc-remote") packet.systemAddress = new SystemAddress(new IPEndPoint(IPAddress.Parse(lobby.remoteIP), (int)lobby.remotePort));
			KRacerClientTest.staticRPCFunction(BitStream.getCPtr(bs).Handle, Packet.getCPtr(packet).Handle);
			break;
		case "quit":
			// A copy of the scene is walked, since Destroy removes objects, children included,
			// while the loop runs.
			foreach (GameObject g in Engine.scene.ToArray()) UnityEngine.Object.Destroy(g);
			return;
		default:
			System.Console.WriteLine("unknown command: " + words[0]);
			break;
		}
	}
	Engine.Frame();
	Thread.Sleep(16);
}
