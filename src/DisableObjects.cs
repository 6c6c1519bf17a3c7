using UnityEngine;

/// <summary>
/// Hides every renderer under theObject while something is inside this trigger, and shows them
/// again when the last one leaves.
/// </summary>
public class DisableObjects : MonoBehaviour {
	
	public GameObject theObject;
	Renderer[] renders;
	// How many colliders are inside the trigger now.
	int inside;

	// Use this for initialization
	void Start () {
		Component[] components = theObject.transform.GetComponentsInChildren(typeof(Renderer));

		renders = new Renderer[components.Length];
		for (int i = 0; i<components.Length; i++) {
			renders[i] = components[i] as Renderer;
		}
		
		if (renders == null) {
			renders = new Renderer[0];
		}
	}
	
	
	void OnTriggerEnter() {
		inside++;
		foreach(Renderer r in renders ){
			r.enabled = false;
		}
	}
	
	void OnTriggerExit() {
		if (--inside > 0) return;
		foreach(Renderer r in renders ){
			r.enabled = true;
		}
	}
}
