/*
 * Pairs a ResourceAmount with the Villager recorded as its promiser.
 */
using Assets.Code;
using UnityEngine;
using DG.Tweening;

public class PromisedBuildResource{
	public ResourceAmount amount;
	public Villager promiser;
}
