/*
 * Test helper that adds one unit per frame to the Stack on the same object while increment is set,
 * and otherwise removes one.
 */
using System;
using UnityEngine;
[System.Serializable]
public class StackTypeBinding
{
	public Stack Stack;
	public FreeResourceType Type;
}
public class StockpileStackTester : MonoBehaviour {

	Timer timer = new Timer(1.0f);
	bool increment = true;

	void Update() {
		Stack s = GetComponent<Stack>();
		if (increment) {
			s.Add(1);
		} else {
			s.Remove(1);
		}
	}
}
