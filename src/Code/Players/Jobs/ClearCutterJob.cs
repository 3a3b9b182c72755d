/*
 * Clear-cut loop on one cell: Traveling lasts until the employee is within 1 unit of the cell
 * center. StartChop chops while trees remain and otherwise removes the job, Chopping waits on the
 * sequence, and DoHarvest drops the wood and returns to StartChop, so the cell is cut until empty.
 * Saving keeps the cell coordinates and loading claims the cell again through StartChoppingAt.
 */
using UnityEngine;

namespace Assets.Code.Jobs
{
	public class ClearCutterJob : BaseCutterJob
	{
		private enum Status
		{
			Traveling,
			StartChop,
			Chopping,
			HarvestWood,
		}

		private Status status;

		public ClearCutterJob(IEmployer e) : base (e)
		{
		}

		public override void OnEmployeeAssigned()
		{
			status = Status.Traveling;
			
			base.OnEmployeeAssigned();
		}

		public override void Update(float dt)
		{
			base.Update(dt);

			// A job with no cell, e.g. before StartChoppingAt, removes itself.
			if(cellToChop == null)
			{
				JobSystem.inst.RemoveJobDeferred(this);
				return;
			}
			
			if(employee == null)
				return;

			switch(status)
			{
			case Status.Traveling:
				if ((employee.pos - cellToChop.Center).sqrMagnitude < 1.0f)
					status = Status.StartChop;
				break;
			case Status.StartChop:
				if (cellToChop.TreeAmount > 0)
				{
					status = Status.Chopping;
					chopTree();
				}
				else
				{
					JobSystem.inst.RemoveJobDeferred(this);	
				}		
				break;
			case Status.Chopping:
				break;
			}
		}

		protected override int DoHarvest()
		{
			int woodAmount = base.DoHarvest();
			ResourceTextStackManager.inst.ShowResourceAmount(this, employee.pos, FreeResourceType.Tree, woodAmount, -1);
				
			Quaternion rot = employee ? employee.transform.rotation : Quaternion.identity;
			Vector3 spot = employee.pos;
			for (int i = 0; i < woodAmount; ++i)
			{
				FreeResource instance = FreeResourceManager.inst.GetPrefabFor(FreeResourceType.Tree).Create(spot);
				instance.Holder = null;
				instance.transform.rotation = rot;
				// Pieces are laid 0.1 apart along the employee's right: 4 pieces sit at 0, 0.1,
				// 0.2 and 0.3.
				instance.transform.position += instance.transform.right * 0.1f * i;
			}
				
			status = Status.StartChop;
			return woodAmount;
		}

		[System.Serializable]
		public class ClearCutterJobSaveData : JobSaveData<ClearCutterJob, ClearCutterJobSaveData>
		{
			public int x;
			public int z;

			public override ClearCutterJobSaveData Pack(ClearCutterJob j)
			{
				x = (int)j.cellToChop.Position.x;
				z = (int)j.cellToChop.Position.z;

				return base.Pack(j);
			}
			public override ClearCutterJob Unpack(ClearCutterJob j)
			{
				base.Unpack(j);
				j.StartChoppingAt(World.inst.GetCellData(x, z));
				return j;
			}
		}
	}
}
