/*
 * Tracks a knowledge value that rises by one each time its timer fires, up to maxKnowledge, and
 * shows it together with the yearly wage cost in the output UI. A static list holds the libraries
 * that are built or were loaded as built, and GetLibraryAccess scans that list to tell whether a
 * cell lies within a library's radius. The overlay draws that access, added to church access, into
 * the terrain overlay. While a library is being placed, it joins the list only for the duration of
 * the draw.
 */
using UnityEngine;
using System.Collections.Generic;
using Assets;
using Assets.Code;
using Assets.Code.Jobs;
using Assets.Code.Interface;

public class Library : Tickable, IOverlayUser, IOutputInfo
{
	/// <summary>
	/// Shared by all instances: a library joins on build, or on load if already built, and leaves
	/// on shutdown.
	/// </summary>
	static List<Library> libraries = new List<Library>();

	WagePayer w;
	Building b;

	internal int maxKnowledge = 20;

	internal int knowledge = 1;
	Timer knowledgeGain = new Timer(200);

	public int radius = 5;

	#region Saving
	[System.Serializable]
	public class LibrarySaveData : SaveClass<Library, LibrarySaveData>
	{
		int knowledge;

		public override LibrarySaveData Pack(Library obj)
		{
			knowledge = obj.knowledge;
			return this;
		}

		public override Library Unpack(Library obj)
		{
			obj.knowledge = knowledge;
			return obj;
		}
	}
	#endregion

	#region Outputinfo
	string IOutputInfo.GetTitle()
	{
		return "满意度：";
	}

	string IOutputInfo.GetNum()
	{
		return knowledge.ToString();
	}

	string IOutputInfo.GetExplanation(Assets.OutputTileUI tileOutput)
	{
		string str = "Gaining knowledge over time, knowledge is happiness:\n" + knowledge + "/" + maxKnowledge + " knowledge stored.\n";

		float percentPayed = b.GetWorkerPercent();
		if (percentPayed > 0)
		{
			// The yearly wage is the gold wage per payday times paydays per year; for example, 2
			// gold over 4 paydays shows 8.
			float libraryWages = w.wage.Get(FreeResourceType.Gold) * w.PaydaysPerYear();
			str += "Wages: " + (int)libraryWages + " gold per year.\n";
		}
		return str;
	}

	string IOutputInfo.GetUnit()
	{
		return string.Empty;
	}

	string IOutputInfo.GetError()
	{
		if (Player.inst.Resources.Get(FreeResourceType.Gold) <= 0)
		{
			return "No gold with which to pay librarians.";
		}

		return null;
	}

	bool IOutputInfo.ShowStaffDeficiencyMessage()
	{
		return true;
	}
	#endregion

	public override void OnEnableInternal()
	{
		w = GetComponent<WagePayer>();
		b = GetComponent<Building>();
		base.OnEnableInternal();
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		if (knowledgeGain.Update(dt))
		{
			knowledge++;
			// Clamp keeps knowledge between 1 and maxKnowledge, so once it reaches 20, further
			// timer periods change nothing.
			knowledge = Mathf.Clamp(knowledge, 1, maxKnowledge);
		}
	}

	public bool InRadius(Building bIn)
	{
		return World.inst.IsBuildingTouchingRadius(bIn, b.Center(), radius);
	}

	public bool OverlayWhenPlacing
	{
		get
		{
			return true;
		}
	}

	public bool OverlayWhenSelected
	{
		get
		{
			return true;
		}
	}

	private void OnFinishedLoad()
	{
		if (b.IsBuilt())
		{
			libraries.Add(this);
		}
	}

	static void RecreateLibraryMap()
	{
		for (int y = 0; y < World.inst.GridHeight; y++)
		{
			for (int x = 0; x < World.inst.GridWidth; x++)
			{
				// Library and church access add together, and Clamp01 caps the overlay alpha at 1
				// where both reach a cell.
				float alpha = GetLibraryAccess(World.inst.GetCellDataUnsafe(x, y));
				alpha += Church.GetChurchAccess(World.inst.GetCellDataUnsafe(x, y));
				TerrainGen.inst.SetOverlayPixelColor(x, y, new Color(1, 0, 1, Mathf.Clamp01(alpha)));
			}
		}

		TerrainGen.inst.UpdateOverlayTextures();
	}

	public static float GetLibraryAccess(Cell cell)
	{
		float alpha = 0;

		for (int i = 0; i < libraries.Count; i++)
		{
			Vector3 pos = libraries[i].b.Center();
			float distSq = Mathff.DistSqrdXZ(pos, cell.Position);
			// A cheap squared-distance test against radius plus one filters cells before the exact
			// touching test. Example: radius 5 bounds the squared distance below 36.
			float rIsh = libraries[i].radius + 1;
			if (distSq < rIsh * rIsh && World.inst.TileTouchingRadius(cell, pos, libraries[i].radius))
			{
				// The first library in range decides the result. A covered cell returns 0.2 when
				// the player has no gold and 1 otherwise; a cell no library covers returns 0.
				if (Player.inst.Resources.Get(FreeResourceType.Gold) <= 0)
				{
					return 0.2f;
				}
				return 1;
			}
		}
		return alpha;
	}

	public void DrawOverlay()
	{
		// A library still being placed is not yet in the list, so it is added for this draw and
		// removed afterward, letting the preview show its own coverage.
		if (!b.IsPlaced())
			libraries.Add(this);

		TerrainGen.inst.ClearOverlay(false);

		RecreateLibraryMap();

		TerrainGen.inst.FadeOverlay(1.0f);

		if (!b.IsPlaced())
			libraries.Remove(this);
	}

	private void OnBuilt()
	{
		libraries.Add(this);
	}
	private void OnShutdown()
	{
		libraries.Remove(this);
	}
}
