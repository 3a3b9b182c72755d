/*
 * Applies one scale, or puts back the shared fruitMaterial, on every fruit renderer of the tree,
 * so all the fruits change together.
 */
using UnityEngine;

// The fruit models on one orchard tree.
public class OrchardFruit : MonoBehaviour
{
	public MeshRenderer[] fruits;
	public Material fruitMaterial;

	public void SetFruitScale(Vector3 scale)
	{
		foreach (MeshRenderer fruit in fruits)
			fruit.transform.localScale = scale;
	}

	public void ResetSharedMaterials()
	{
		foreach (MeshRenderer fruit in fruits)
			fruit.sharedMaterial = fruitMaterial;
	}
}
