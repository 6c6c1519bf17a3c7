/*
 * When any collider enters the trigger, spawns one copy of each AnswerBox prefab at this box and
 * flags one at random as the correct answer. It then parents the copies under AnswerBoxRoot,
 * spreads them around the box and destroys the box.
 */
using UnityEngine;

public class QuestionBoxCollision : MonoBehaviour {

	public GameObject[] AnswerBox;
	public GameObject AnswerBoxRoot;
	public float AnswerBoxSpownRadius = 20.0f;
	
	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
	}
	
	void OnTriggerEnter(Collider col){
		float arrangeAngle = 90.0f;
		
		// Random.value times 10, truncated, gives 0 to 10, which is then taken modulo the prefab
		// count: with four prefabs, 0.73 gives 7 and picks index 3.
		int randVal = (int)(Random.value * 10) % AnswerBox.Length;
		SMDebug.Log("randVal : " + randVal);
		
		for ( int i=0; i < AnswerBox.Length; i ++ ) {
			
			GameObject answer = Instantiate(AnswerBox[i], transform.position, transform.rotation) as GameObject;
			if (randVal == i) {
				answer.SendMessage("setCurrectAnswer");
			}
			answer.transform.parent = AnswerBoxRoot.transform;			
			
			Vector3 position = answer.transform.position;
			position.x += AnswerBoxSpownRadius;
			answer.transform.position = position;

			//answersBox하나를 펼쳐놓고 각 답마다 90도씩 회전시켜준다.	
			answer.transform.RotateAround(transform.position, Vector3.up, transform.eulerAngles.y+arrangeAngle);
			// Each copy is pushed out by the radius on x and turned 90 degrees further around the
			// box than the one before.
			arrangeAngle += 90.0f;
		}		
		Destroy(this.gameObject);
	}
	
	void setAnswerBoxRoot(GameObject answerRoot) {
		AnswerBoxRoot = answerRoot;
	}
}
