/*
 * Stores wheat on a single ResourceStack and exposes it two ways: as a storage that villagers
 * deposit into and as a provider they claim from, with each operation passed through to the stack.
 * Each tick animates the model. A full-container child scales up toward a height of 1 while the
 * stack is full and shrinks back to 0 otherwise. A blend shape eases in while the granary's cell
 * is selected and the building is built. The output UI reports the stored count against the
 * stack's capacity, and demolition drops the stored wheat as a loose stack.
 */
using System.Collections.Generic;
using UnityEngine;
using Assets;
using Assets.Code;
using Assets.Code.Interface;
using Assets.Interface;

public class Granary : Tickable, IOutputInfo, IResourceStorage, IResourceProvider
{
	Building b;
	public ResourceStack wheatStack;
	SkinnedMeshRenderer meshRenderer;
	/// <summary>
	/// Selection animation progress, kept between 0 and 1 and moved at five per unit of dt, so a
	/// full transition takes 0.2 of a unit.
	/// </summary>
	float selectedTime;

	public Transform fullContainer;

	#region Resource Provider Implimetaitons


	Vector3 IResourceProvider.Position(FreeResourceType type)
	{
		return wheatStack.Position(type);
	}

	bool IResourceProvider.Available(FreeResourceType type)
	{
		return wheatStack.Available(type);
	}

	bool IResourceProvider.ProvidesType(FreeResourceType t)
	{
		return t == FreeResourceType.Wheat;
	}

	int IResourceProvider.MakeClaim(FreeResourceType forType, int count, Villager claimer)
	{
		return wheatStack.MakeClaim(forType, count, claimer);
	}

	void IResourceProvider.ReleaseClaim(FreeResourceType forType, Villager claimer)
	{
		wheatStack.ReleaseClaim(forType, claimer);
	}

	FreeResource IResourceProvider.ProvideResource(FreeResourceType type)
	{
		return wheatStack.ProvideResource(type);
	}


	float BaseYearly()
	{
		return GetComponent<Building>().Yield.Get(FreeResourceType.Wheat);
	}

	#endregion

	#region on Output UI
	public string GetTitle()
	{
		return "Food Storage:";
	}

	string IOutputInfo.GetUnit()
	{
		return string.Empty;
	}

	public string GetNum()
	{
		// Counts the GraphicalStack rather than the stack itself, shown over the stack's capacity.
		return wheatStack.GraphicalStack.Count() + "/" + Storage;
	}

	public string GetExplanation(OutputTileUI tileOutput)
	{
		if (IsFull())
		{
			return "Storage here is full. Build more granaries to store more food";
		}
		else
		{
			return "Grain is kept nice and dry, and mostly safe from rats.";
		}
	}

	string IOutputInfo.GetError()
	{
		return null;
	}

	public bool ShowStaffDeficiencyMessage()
	{
		return true;
	}
	#endregion

	[System.Serializable]
	public class GranarySaveData : SaveClass<Granary, GranarySaveData>
	{
		int food;

		public override GranarySaveData Pack(Granary obj)
		{
			food = obj.wheatStack.Count();
			return this;
		}

		/// <summary>
		/// Clearing first makes the restored count replace, rather than add to, whatever the stack
		/// held.
		/// </summary>
		public override Granary Unpack(Granary obj)
		{
			obj.wheatStack.Clear();
			obj.wheatStack.Add(food);
			return obj;
		}
	}

	/// <summary>
	/// Caches the renderer used for the blend shape and the Building used by Tick's selection
	/// check.
	/// </summary>
	private void Awake()
	{
		meshRenderer = GetComponentInChildren<SkinnedMeshRenderer>();
		b = GetComponent<Building>();
	}

	/// <summary>
	/// Empties the stack and gives the MeshRenderer of each child of the full container World's
	/// shared material.
	/// </summary>
	void OnInit()
	{
		wheatStack.Clear();
		for (int i = 0; i < fullContainer.childCount; i++)
		{
			Renderer rend = fullContainer.GetChild(i).GetComponent<MeshRenderer>();
			rend.material = World.inst.uniMaterial;
		}
	}

	void OnWrecked()
	{

	}

	void OnDemolished()
	{
		// The drop is placed at the stack's XZ position, lifted slightly along the up axis.
		FreeResourceManager.inst.GetAutoStackFor(FreeResourceType.Wheat, wheatStack.Count()).transform.position = wheatStack.transform.position.xz() + Vector3.up * 0.0246f;
	}

	/// <summary>
	/// Full means less than one unit of room is left, for example 100 of 100.
	/// </summary>
	bool IsFull()
	{
		return wheatStack.MaxCapacity() - wheatStack.Count() < 1;
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		Vector3 localScale = fullContainer.localScale;
		// Scale changes at two per unit of dt, so the container grows from 0 to 1 in half a unit.
		if (IsFull())
		{
			localScale.y += dt * 2;
			if (localScale.y > 1)
			{
				localScale.y = 1;
			}
		}
		else
		{
			localScale.y -= dt * 2;
			if (localScale.y < 0)
			{
				localScale.y = 0;
			}
		}

		Cell cell = GameUI.inst.GetCellSelected();
		if (cell != null && b != null && cell == b.GetCell() && b.IsBuilt())
		{
			selectedTime += dt * 5;
		}
		else
		{
			selectedTime -= dt * 5;
		}

		if (selectedTime > 1)
		{
			selectedTime = 1;
		}

		if (selectedTime < 0)
		{
			selectedTime = 0;
		}

		fullContainer.localScale = localScale;
		// SmoothStep maps progress 0..1 onto blend weight 0..100 with eased ends; for example,
		// progress 0.5 gives weight 50.
		meshRenderer.SetBlendShapeWeight(0, Mathf.SmoothStep(0, 100, selectedTime));
	}

	public int Storage
	{
		get
		{
			return wheatStack.MaxCapacity();
		}
	}

	void OnBuilt()
	{
		Building b = GetComponent<Building>();
		Vector3 pos = b.Center();
		ResourceTextStackManager.inst.ShowText(this, pos, "+" + Storage + " Food Storage", 4);
	}

	/// <summary>
	/// Takes as much wheat as the stack accepts and subtracts only that amount from the caller's,
	/// leaving any overflow with the caller. Example: depositing 7 with room for 5 adds 5 and
	/// leaves 2.
	/// </summary>
	public void Deposit(ref ResourceAmount resources)
	{
		int added = wheatStack.Add(resources.Get(FreeResourceType.Wheat));
		resources.Add(FreeResourceType.Wheat, -added);
	}

	public ResourceAmount SpaceAvailable()
	{
		return ResourceAmount.Make(FreeResourceType.Wheat, wheatStack.MaxCapacity() - wheatStack.Count());
	}

	ResourceAmount IResourceStorage.StoredPublicResources()
	{
		return ResourceAmount.Make(FreeResourceType.Wheat, wheatStack.Count());
	}

	ResourceAmount IResourceStorage.MaxStorage()
	{
		return ResourceAmount.Make(FreeResourceType.Wheat, wheatStack.MaxCapacity());
	}

	/// <summary>
	/// The drop point is the child named resourceDropoff under this object's first child.
	/// </summary>
	public Vector3 DropOffLocation(FreeResourceType type)
	{
		return transform.GetChild(0).Find("resourceDropoff").position;
	}

	public bool AcceptsType(FreeResourceType t)
	{
		return t == FreeResourceType.Wheat;
	}

	void IResourceStorage.Remove(ResourceAmount amount)
	{
		wheatStack.Remove(amount.Get(FreeResourceType.Wheat));
	}

	bool IResourceStorage.HasResources(ResourceAmount amount)
	{
		// Compares the stack's unclaimed amount with the whole request using ResourceAmount's >=
		// operator.
		if (wheatStack.AvailableAmount() >= amount)
		{
			return true;
		}
		return false;
	}
}
