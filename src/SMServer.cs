using System;
using System.Collections.Generic;
using System.IO;

// The servers' addresses by name, read from servers.txt beside the program: one "name=address" a line.
public class SMServer {
	static SMServer instance;
	readonly Dictionary<string, string> addresses = new Dictionary<string, string>();

	SMServer() {
		foreach (string line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "servers.txt"))) {
			string[] pair = line.Split('=');
			if (pair.Length == 2) addresses[pair[0].Trim()] = pair[1].Trim();
		}
	}

	public static SMServer Instance() {
		return instance ??= new SMServer();
	}

	public string getServerIP(string name) {
		return addresses[name];
	}
}
