/*
 * Turns a building's cell into water by lowering it to height -1, and restores the recorded height
 * on demolition. During construction the cell sinks gradually with construction progress. During
 * placement, a valid preview cell is lowered each frame and restored before the next, so the
 * preview alters at most one cell at a time.
 */
using UnityEngine;
using Assets;
using Assets.Code;
using Assets.Code.Jobs;
using Assets.Code.Interface;
using System;

public class Moat : MonoBehaviour
{
	Building b;

	float startHeight;

	[Serializable]
	public class MoatSaveData : SaveClass<Moat, MoatSaveData>
	{
		float startHeight;

		public override MoatSaveData Pack(Moat obj)
		{
			startHeight = obj.startHeight;
			
			return this;
		}

		public override Moat Unpack(Moat obj)
		{
			// After loading, a built moat reapplies the water type and the lowered height to its
			// cell.
			obj.startHeight = startHeight;
			Building b = obj.GetComponent<Building>();
			if (b.IsBuilt())
			{
				obj.OnBuilt();
			}
			return obj;
		}
	}

	private void Awake()
	{
		b = GetComponent<Building>();
	}

	void OnBuilt()
	{
		b.GetCell().Type = ResourceType.Water;
		TerrainGen.inst.SetTileHeight(b.GetCell(), -1);
	}

	void OnDemolished()
	{
		TerrainGen.inst.SetTileHeight(b.GetCell(), startHeight);
		b.GetCell().Type = ResourceType.None;
	}

	void OnBuildingPlacement()
	{
		ResetPreviewCell();
		// The preview is undone first, so the recorded start height is the real terrain rather
		// than the lowered preview.
		startHeight = TerrainGen.inst.GetTileHeight(b.GetCell());
	}

	Cell preview_LastCellAffected;
	float preview_LastCellAffectedHeight;
	private void Update()
	{
		if (!b.IsBuilt() && b.IsPlaced())
		{
			// Interpolates from the start height to -1; for example, a start of 1 at progress 0.5
			// gives 0.
			TerrainGen.inst.SetTileHeight(b.GetCell(), Mathf.Lerp(startHeight, -1, b.constructionProgress));
		}
		
		// Each frame restores the previous frame's preview before possibly lowering a new cell, so
		// moving the cursor leaves no trail.
		ResetPreviewCell();

		if (!b.IsPlaced() && World.inst.CanPlace(b) == PlacementValidationResult.Valid)
		{
			// fill the cell we preview!
			preview_LastCellAffected = b.GetCell();
			if (preview_LastCellAffected != null)
			{
				preview_LastCellAffectedHeight = TerrainGen.inst.GetTileHeight(preview_LastCellAffected);
				TerrainGen.inst.SetTileHeight(preview_LastCellAffected, -1);
			}
		}
	}

	private void OnDisable()
	{
		// Restores any previewed cell when the component is disabled.
		ResetPreviewCell();
	}

	void ResetPreviewCell()
	{
		if (preview_LastCellAffected != null)
		{
			TerrainGen.inst.SetTileHeight(preview_LastCellAffected, preview_LastCellAffectedHeight);
			preview_LastCellAffected = null;
		}
	}
}
