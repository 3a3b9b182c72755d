/*
 * Base job for a villager felling trees on one cell. StartChoppingAt claims the cell as busy,
 * walks the employee beside its first tree and shows a swinging axe icon. Subclasses call
 * chopTree, whose DOTween sequence plays chops and shakes, fells the tree and then calls
 * DoHarvest. Quitting or removal kills the sequence and releases the cell, and a Fire on the cell
 * destroys the employee.
 */
using System;
using UnityEngine;
using Assets.Code;
using DG.Tweening;

namespace Assets.Code.Jobs
{
	public class BaseCutterJob : Job
	{
		public Cell cellToChop;
		/// <summary>
		/// Chop cycles per tree: 7, or 6 for a Woodcutting skill above 0.5.
		/// </summary>
		protected int chops = 7;
		protected GameObject workingIcon;
		protected Sequence fallAnimation;

		public BaseCutterJob(IEmployer e) : base (e)
		{
			workingIcon = UnityEngine.Object.Instantiate(Resources.Load("scaledaxe")) as GameObject;
			
			workingIcon.SetActive(false);
		}

		public override void OnEmployeeAssigned()
		{
			chops = 7;
			if (employee.FindSkill("Woodcutting".GetHashCode()) > 0.5f) // specialist needs one chop less (6 instead of 7)
				chops = 6;
			fallAnimation = null;
			base.OnEmployeeAssigned();
		}
		
		public override void OnJobRemoved()
		{
			UnityEngine.Object.Destroy(workingIcon);
			workingIcon = null;
			// Releases the claim only if the cell is still busy.
			if (cellToChop != null && cellToChop.Busy)
			{
				cellToChop.RemoveBusy(this);
				cellToChop = null;
			}
			
			base.OnJobRemoved();
		}

		public override void OnEmployeeQuit()
		{
			if (workingIcon)
				workingIcon.SetActive(false);
			if (fallAnimation != null)
			{
				fallAnimation.Kill();
				fallAnimation = null;
			}
			if (cellToChop != null && cellToChop.Busy)
			{
				cellToChop.RemoveBusy(this);
				cellToChop = null;
			}
			
			base.OnEmployeeQuit();
		}


		public override void Update (float dt)
		{
			base.Update (dt);

			if (employee == null)
				return;

			workingIcon.transform.Rotate(0, 0, Mathf.Sin(Time.unscaledTime*4) * 0.15f);

			// If the cell's busy object is now a Fire, the worker on it is destroyed.
			if (cellToChop != null && cellToChop.busyObj is Fire)
				Player.inst.DestroyPerson(employee);
		}

		public void StartChoppingAt (Cell c)
		{
			cellToChop = c;
			cellToChop.AddBusy(this);
			TreeSystem.TreeData tree = TreeSystem.inst.GetTree(cellToChop.FirstTree());
			// Stop 0.2 units from the tree on the employee's side, clamped to 0.01–0.95 inside the
			// cell.
			if (employee)
			{
				// move towards tree, within bounds of workspace core
				Vector3 dest = tree.pos + (employee.pos - tree.pos).normalized * 0.2f;
				dest.x = Mathf.Clamp(dest.x, cellToChop.x + 0.01f, cellToChop.x + 0.95f);
				dest.z = Mathf.Clamp(dest.z, cellToChop.z + 0.01f, cellToChop.z + 0.95f);
				employee.MoveTo(dest);
			}
			workingIcon.transform.position = cellToChop.Center + Vector3.up;
			workingIcon.SetActive(true);

		}

		/// <summary>
		/// Timing: each chop takes 0.6 s plus a 0.5 s pause except the last, so 7 chops last 7.2 s.
		/// The tree then falls and harvest follows 1.3 s later, 8.5 s in all.
		/// </summary>
		protected void chopTree ()
		{
			if (fallAnimation != null)
			{
				fallAnimation.Kill();
			}
			fallAnimation = DOTween.Sequence();
			for (int i = 0; i < chops; ++i)
			{
				// Copy the index so each callback sees its own chop, not the final loop value.
				int chop = i;
				fallAnimation.AppendCallback(delegate {
					SfxSystem.inst.PlayFromBank(chop == chops - 1 ? "treechopfinal" : "treechop", employee.pos);
				});
				fallAnimation.AppendCallback(delegate {
					TreeSystem.inst.ShakeTree(cellToChop.FirstTree(), 0.5f);
				});	
				fallAnimation.AppendInterval(0.6f);
				if (i != chops-1)
					fallAnimation.AppendInterval(0.5f);
				else
				{
					// This is meant to sync up with the last hit, but without the bounce, that is only 0.2f
					fallAnimation.AppendCallback(delegate {
						SfxSystem.inst.PlayFromBank("treefall", employee.pos);
					});
				}
			}
			fallAnimation.AppendCallback(delegate {
				TreeSystem.inst.FellTree(cellToChop, cellToChop.FirstTree());
			});
			fallAnimation.AppendInterval(1.3f);
			fallAnimation.AppendCallback(delegate {
				Sequence thisTree = fallAnimation;
				DoHarvest();
				// If we didn't already start chopping again, remove fallAnimation.
				// If we did, don't set it to null, since we are clobbering the animation that just
				// started.
				if (fallAnimation == thisTree)
					fallAnimation = null;
			});
		}

		/// <summary>
		/// Wood per tree: 2, or 4 while the Axe vote bonus is active.
		/// </summary>
		protected virtual int DoHarvest()
		{
			int axeBonus = StreamerUI.inst.activeBonus == TwitchBonuses.Axe ? 2 : 1;
			return 2 * axeBonus;
		}
	}
}
