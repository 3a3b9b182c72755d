using UnityEngine;

// A pile of one resource shown as item models: holds up to maxStackCount, shows one model per item.
public class Stack : MonoBehaviour
{
	public int maxStackCount = 10;
	public int InitCount;
	public GameObject itemPrefab;
	public Vector3 itemSpacing = new Vector3(0.2f, 0.1f, 0.2f);
	public bool refresh;
	public Transform stackContainer;

	int count;

	void Awake()
	{
		Set(InitCount);
	}

	public int Count()
	{
		return count;
	}

	public int MaxCapacity()
	{
		return maxStackCount;
	}

	// Returns how many were added.
	public int Add(int num)
	{
		num = Mathf.Min(num, maxStackCount - count);
		Set(count + num);
		return num;
	}

	// Returns how many were removed.
	public int Remove(int num)
	{
		num = Mathf.Min(num, count);
		Set(count - num);
		return num;
	}

	public void Set(int num)
	{
		count = Mathf.Clamp(num, 0, maxStackCount);
		if (stackContainer == null)
			BuildContainer();
		for (int i = 0; i < stackContainer.childCount; i++)
			stackContainer.GetChild(i).gameObject.SetActive(i < count);
	}

	// One model per place, in layers of 2x2.
	void BuildContainer()
	{
		stackContainer = new GameObject("StackContainer").transform;
		stackContainer.parent = transform;
		stackContainer.localPosition = Vector3.zero;
		for (int i = 0; itemPrefab != null && i < maxStackCount; i++)
		{
			GameObject item = Instantiate(itemPrefab, Vector3.zero, Quaternion.identity, stackContainer);
			item.transform.localPosition = new Vector3(i % 2 * itemSpacing.x, i / 4 * itemSpacing.y, i / 2 % 2 * itemSpacing.z);
		}
	}
}
