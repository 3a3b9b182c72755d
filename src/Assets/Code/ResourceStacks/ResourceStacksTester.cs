/*
 * Runs in edit mode every frame: for each stack on the sibling ResourceStacks whose refresh flag
 * is set, destroys its built container and clears the flag, then passes TestAmount to
 * UpdateAmounts.
 */
using System.Collections;
using System.Collections.Generic;
using Assets.Code;
using UnityEngine;

[ExecuteInEditMode]
public class ResourceStacksTester : MonoBehaviour {

	public ResourceAmount TestAmount;

	private void Update()
	{
		var rs = GetComponent<ResourceStacks>();
		for (var i = 0; i < rs.Stacks.Length; i++) {
			if (rs.Stacks[i].Stack.refresh) {
				if (rs.Stacks[i].Stack.stackContainer != null) {
					DestroyImmediate(rs.Stacks[i].Stack.stackContainer.gameObject);
					rs.Stacks[i].Stack.stackContainer = null;
				}
				rs.Stacks[i].Stack.refresh = false;
			}
		}
		rs.UpdateAmounts(TestAmount);
	}
}
