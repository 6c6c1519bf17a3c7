using UnityEngine;

// The component on each answer box prefab; QuestionBoxCollision marks one clone as the correct answer.
public class AnswerBox : MonoBehaviour {
	public bool isCorrectAnswer;

	void setCurrectAnswer() {
		isCorrectAnswer = true;
	}
}
