using UnityEngine;
using System.Linq;
using Assets.Code;

/// <summary>
/// Chooses one of six mesh variants from how many side neighbours hold a castle block stacked at
/// least as high as this cell, then turns child 0 to face them. Child 0 must be the swapped mesh.
/// </summary>
public class CastleBlock : MonoBehaviour, IWorkerUIDisplay
{
	public Transform Open;
	public Transform Single;
	public Transform Opposite;
	public Transform Adjacent;
	public Transform Threeside;
	public Transform Closed;

	private Building building;
	private Cell cell;

	bool IWorkerUIDisplay.ShowCustomButton(){return false;}
	bool IWorkerUIDisplay.ShowOpenClose(){return false;}
	bool IWorkerUIDisplay.ShowDemolish(){return true;}

	string IWorkerUIDisplay.CustomButtonTitle() {return string.Empty;}
	string IWorkerUIDisplay.CustomButtonText() {return string.Empty;}
	Sprite IWorkerUIDisplay.CustomButtonImage() {return null;}
	void IWorkerUIDisplay.CustomButtonClicked() {}

	void OnInit()
	{
		building = GetComponent<Building>();
		building.Stackable = true;
		GetComponent<BoxCollider>().enabled = false;
		Util.SetMesh(transform,Closed);
		building.UpdateMaterialSelection();
	}

	/// <summary>
	/// Undoes child 0's current yaw by turning it about the footprint centre. Every RotatePiece
	/// call is relative, so this must come first.
	/// </summary>
	void ResetRotation()
	{
		transform.GetChild(0).RotateAround(
			transform.position + new Vector3(building.size.x/2,0,building.size.z/2), 
			new Vector3(0,1,0), 
			-transform.GetChild(0).rotation.eulerAngles.y);
	}

	void RotatePiece(float degrees)
	{
		transform.GetChild(0).RotateAround(
			transform.position + new Vector3(building.size.x/2,0,building.size.z/2), 
			new Vector3(0,1,0), 
			degrees);
	}

	/// <summary>
	/// A neighbour only counts if its bottom structure is a castle block and its stack is not lower
	/// than this cell's. Null (no cell) counts as no neighbour. Needs cell to be set.
	/// </summary>
	bool CompatibleAltitude(Cell otherCell)
	{
		if (otherCell == null) return false;
		if (otherCell.BottomStructureIs<CastleBlock>()) {
			return otherCell.CurrentStackHeight () >= cell.CurrentStackHeight ();
		} else {
			return false;
		}
		
	}

	/// <summary>
	/// Assumes four neighbour slots where i and (i+1)%4 are side by side. The index-based branches
	/// below depend on that order.
	/// </summary>
	void UpdateBlock()
	{
		Cell[] neighborCells = World.inst.GetNeighborCells(cell);

		ResetRotation();

		int numCompatibleNeighbors = neighborCells.Where(x => CompatibleAltitude(x)).Count();

		//update visuals
		if (numCompatibleNeighbors == 0)
		{
			Util.SetMesh(transform,Closed);
			building.UpdateMaterialSelection();
		}
		else if (numCompatibleNeighbors == 1)
		{
			Util.SetMesh(transform,Threeside);
			building.UpdateMaterialSelection();
			// Starts at 180 and turns -90 for each slot before the first compatible one.
			// Compatible at index 2 gives 180-90-90 = 0.
			RotatePiece(180);
			//for the 3side, there is one piece.  The pointy side is never touching the other piece so we need to point it away.
			foreach(var c in neighborCells)
			{
				if (CompatibleAltitude(c))
					break;
				RotatePiece(-90);
			}
		}
		else if (numCompatibleNeighbors == 2)
		{
			bool opposite = true;
			// Stays true only if no two cyclically adjacent slots are both compatible, meaning the
			// pair is 0 and 2 or 1 and 3.
			for (int i = 0; i < 4; ++i)
			{
				if (CompatibleAltitude(neighborCells[i]) && CompatibleAltitude(neighborCells[(i+1)%4]))
				{
					opposite = false;
				}
			}
			
			if (opposite)
			{
				Util.SetMesh(transform,Opposite);
				building.UpdateMaterialSelection();
				//for the opposite, there are two pieces.
				if (CompatibleAltitude(neighborCells[1]) || CompatibleAltitude(neighborCells[3]))
					RotatePiece(-90);
			}
			else
			{
				Util.SetMesh(transform,Adjacent);
				building.UpdateMaterialSelection();
				
				//turn if they are next to each other
				if(!CompatibleAltitude(neighborCells[3]))
				{
					// This yields pair (2,3) = 0, (1,2) = 90, (0,1) = 180 and (3,0) = 270 degrees.
					RotatePiece(90);
					if(!CompatibleAltitude(neighborCells[2]))
						RotatePiece(90);
						
				} else if (!CompatibleAltitude(neighborCells[2]))
					RotatePiece(270);
					
			}
		}
		else if (numCompatibleNeighbors == 3)
		{
			Util.SetMesh(transform,Single);
			building.UpdateMaterialSelection();
			// Starts at 90 and turns -90 for each compatible slot before the single missing one.
			// Missing at 0 gives 90; missing at 3 gives -180.
			RotatePiece(90);
			foreach(var c in neighborCells)
			{
				if (!CompatibleAltitude(c))
					break;
				RotatePiece(-90);
			}
			
		}
		else if (numCompatibleNeighbors == 4)
		{
			Util.SetMesh(transform,Open);
			building.UpdateMaterialSelection();
		}
		building.UpdateShaderHeight();
		building.SetScaffoldOverride(false);
	}

	void OnBuildingPlacement()
	{
		//this block may be in the middle of other blocks, and Cement Rule #5 won't save us from improper placement.  Foundations aren't initiated until their first tick.
		GetComponent<BoxCollider>().enabled = true;
		cell = World.inst.GetCellData(transform.position);
		// A stack taller than this block's own height means it sits on something. The structure
		// just under the top gets the Open mesh and scaffold override.
		if (cell.CurrentStackHeight() > building.StackHeight)
		{
			//pop off the block we are surrounding.
			Building body = cell.OccupyingStructure.AsEnumerable().Reverse().Skip(1).Take(1).First();
			if (body.GetComponent<CastleBlock>())
			{
				Util.SetMesh(body.transform,body.GetComponent<CastleBlock>().Open);
				body.UpdateMaterialSelection();
				body.SetScaffoldOverride(true);
			}
		}
		// Neighbours whose stack is level with this cell's new height may change shape, so they
		// are rebuilt.
		UpdateNeighborBlocks(cell.CurrentStackHeight());
		if (building.GetCell().OccupyingStructure.Count >= 30)
			Assets.Achievements.inst.AchieveTowerOfBabel();
		UpdateBlock();
	}

	void OnFinishedLoad()
	{
		//If we load a castle block, it doesn't know it was built.  using pretend for OnBuilt may complicate things.
		if (building.IsBuilt())
		{
			building.RemoveFromTickablesDeferred();
		}
	}

	/// <summary>
	/// The top takes the bottom's health values. Then every structure in the cell, this one
	/// included, gains 1 life and 1 max life for each non-bottom block built.
	/// </summary>
	void OnBuilt()
	{
		building.RemoveFromTickablesDeferred();
		//share health with whatever is at the same height
		cell.TopStructure.Life = cell.BottomStructure.Life;
		cell.TopStructure.ModifiedMaxLife = cell.BottomStructure.ModifiedMaxLife;

		//don't self-health-boost
		if (GetComponent<Building>() == cell.BottomStructure)
			return;

		foreach(var structure in cell.OccupyingStructure)
		{
			structure.Life += 1;
			structure.ModifiedMaxLife += 1;
		}
	}

	void OnDisable()
	{
		//this method should only be called on demolish or removal from the game because the building left the cell.  Update the neighbors block appearance here.
		//We don't have to call onbuilt again if it is added back to the game.

		GetComponent<BoxCollider>().enabled = false;
		cell = World.inst.GetCellData(transform.position);
		// Adds this block's own height so that neighbours level with where it stood are refreshed.
		UpdateNeighborBlocks(cell.CurrentStackHeight()+building.StackHeight);
		//check if we were in the middle of other blocks
		if (cell.TopStructureIs<CastleBlock>())
		{
			cell.TopStructure.GetComponent<CastleBlock>().UpdateBlock();
		}

		// Removes one max life from each remaining structure and clamps Life so it never exceeds
		// the lowered max.
		foreach(var structure in cell.OccupyingStructure)
		{
			structure.ModifiedMaxLife -= 1;
			if (structure.Life > structure.ModifiedMaxLife)
				structure.Life = structure.ModifiedMaxLife;
		}

	}

	/// <summary>
	/// Only neighbours whose stack height equals stackHeight are touched, and only if their top
	/// structure is a castle block.
	/// </summary>
	void UpdateNeighborBlocks(int stackHeight)
	{
		Cell[] cells = World.inst.GetNeighborCells(cell);
		foreach(var c in cells)
		{
			if (c == null)
				continue;
			//if the stack is empty, the bottom structure will still be a dark void and all this will return null.
			if (c.CurrentStackHeight() == stackHeight)
			{
				CastleBlock cb = c.OccupyingStructure.Last().GetComponent<CastleBlock>();
				if (cb != null)
				  cb.UpdateBlock();
			}

		}
	}
}
