using UnityEngine;

// The project's log, written through Unity's Debug.
public static class SMDebug {
	public static void Log(object message) {
		Debug.Log(message);
	}

	public static void LogWarning(object message) {
		Debug.LogWarning(message);
	}
}
