/*
 * Registers the sibling ResourceStack as a provider and in the shared static list from Start, and
 * unregisters it on destruction. With DeleteOnEmpty set, an emptied stack removes itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Code {
	[RequireComponent(typeof(ResourceStack))]
	class ResourceStackAutoManager : MonoBehaviour {
		public static List<ResourceStack> stacks = new List<ResourceStack>();
		ResourceStack stack;

		public bool DeleteOnEmpty;

		void Awake() {
			stack = GetComponent<ResourceStack>();
		}

		void Start() {
			FreeResourceManager.inst.AddResourceProvider(stack);
			stacks.Add(stack);
		}

		void Update() {
			if (DeleteOnEmpty && stack.Count() == 0) {
				// Unhooks before Destroy, which takes effect only at frame end, so the empty stack
				// stops being offered at once.
				Unhook();
				Destroy(gameObject);
			}

		}
		void Unhook() {
			FreeResourceManager.inst.RemoveResourceProvider(stack);
			stacks.Remove(stack);
		}
		void OnDestroy() {
			Unhook();
		}
	}
}
