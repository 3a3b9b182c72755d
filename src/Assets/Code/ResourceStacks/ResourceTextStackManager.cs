using System.Collections.Generic;
using UnityEngine;

namespace Assets
{
	// Hands each owner (a building or a job) its own ResourceTextStack, so that its floating texts stack up together.
	public class ResourceTextStackManager : MonoBehaviour
	{
		public static ResourceTextStackManager inst;

		Dictionary<object, ResourceTextStack> stacks = new Dictionary<object, ResourceTextStack>();

		void Awake()
		{
			inst = this;
		}

		// A stack whose texts have all faded is let go.
		void Update()
		{
			foreach (var pair in stacks)
			{
				if (pair.Value.GetShowingTexts() == 0)
				{
					Destroy(pair.Value.gameObject);
					stacks.Remove(pair.Key);
				}
			}
		}

		ResourceTextStack StackFor(object owner)
		{
			ResourceTextStack stack;
			if (!stacks.TryGetValue(owner, out stack))
			{
				stack = new GameObject("ResourceTextStack").AddComponent<ResourceTextStack>();
				stack.transform.parent = transform;
				stacks[owner] = stack;
			}
			return stack;
		}

		public void ShowResourceAmount(object owner, Vector3 start, FreeResourceType type, int amount, float holdDuration = -1)
		{
			StackFor(owner).ShowResourceAmount(type, amount, start, holdDuration);
		}

		public void ShowText(object owner, Vector3 start, string text, float holdDuration = -1)
		{
			StackFor(owner).ShowText(text, start, holdDuration);
		}
	}
}
