/*
 * Drives one raider boat through sailing, docking, deploying, idling and sinking. MoveCommand sets
 * a target, either a landing or a plain point, marks the move Running and asks World for a boat
 * path; Update then steers the ship along it with MoveUpdate, re-pathing on pathTimer. On reaching
 * the last point the boat either eases into the landing and deploys crew and ogre, or goes idle.
 * While the army is locked it is pinned to the ship's crew slots, and once army and ogre are both
 * gone the boat sinks and is deleted. SetupBoat must run first, since shipXform and the slot
 * transforms come from the instantiated ship.
 */
using System.Collections.Generic;
using UnityEngine;

public class RaiderSpawn : MonoBehaviour, ICamTrackable {
	public enum RaidState {
		Sailing,
		Docking,
		Deploy,
		Idle,
		Sinking,
		Sunk
	}
	private enum MoveState {
		Running,
		Failed,
		Completed
	}

	public SiegeMonster ogrePrefab;
	internal GameObject raiderShipLargePrefab;
	private SfxHandle sailingSound = new SfxHandle();
	internal GameObject activeShip;
	private Transform crewSlots = null;
	private Transform ogreSlot = null;
	internal SiegeMonster ogre = null;
	internal RaidState state = RaidState.Idle;
	internal RaiderBoatLanding landing;

	public float boatSpeed = 1;
	public float accel = 1;
	public float drag = 0.5f;
	public float repel = 2f;
	public float push = 2f;
	public float rotAccel = 1;
	public float rotDrag = 0.5f;
	private Vector3 velocity;
	private Vector3 rotVel;

	/// <summary>
	/// Period between path rebuilds while sailing; Update only rebuilds when this fires and the
	/// ship is not already near targetPos.
	/// </summary>
	private Timer pathTimer = new Timer(0.3f);
	/// <summary>
	/// Reused by Deploy as the ref buffer for GetNeighborCellsExtended; null entries are skipped
	/// there.
	/// </summary>
	private Cell[] scratchNeighbors = new Cell[8];
	private List<Vector3> path = new List<Vector3>(); // Pathing scratch, the search will populate this with a path
	private MoveState moveState = MoveState.Completed;

	private UnitSystem.Army army;

	/// <summary>
	/// Docking snapshot: start pose and velocity are captured when the path ends, the end pose is
	/// the landing midpoint, and startDeployTime runs from 0 to 1 as the curve parameter.
	/// </summary>
	private Vector3 startDeployPos;
	private Vector3 endDeployPos;
	private Vector3 startDeployVel;
	private Quaternion startDeployRot;
	private Quaternion endDeployRot;
	private float startDeployTime;

	/// <summary>
	/// Index of the path point currently steered towards; it reaches path.Count once the path is
	/// finished.
	/// </summary>
	private int pathIndex;
	private Transform shipXform;
	private Vector3 targetPos;

	/// <summary>
	/// The camera follows the general once an army is aboard and the boat is not sailing, otherwise
	/// the ship.
	/// </summary>
	Vector3 ICamTrackable.GetDesiredTrackingPos() {
		if (army != null && state != RaidState.Sailing) {
			return army.general.position;
		}
		return shipXform.position;
	}

	private void LateUpdate() {
		if (activeShip != null && state != RaidState.Sinking) {
			var p = activeShip.transform.position;
			// Bobs the hull below the water level: (sin + 1) ranges 0 to 2, so the hull sits 0 to
			// 0.09 units down; skipped while sinking so the descent in Update is not overwritten.
			p.y = Weather.inst.Water.position.y - ((Mathf.Sin(Time.time * 3) + 1) * 0.045f);
			activeShip.transform.position = p;
		}
	}

	/// <summary>
	/// Blends toward the next path point as the ship nears the current one: at distance 0.25, t is
	/// 0.75, so the target lies three quarters of the way to the following point; at 1 unit or more
	/// it is the current point. The last point is returned as is.
	/// </summary>
	private Vector3 GetTargetPos() {
		float d = Vector3.Distance(path[pathIndex], activeShip.transform.position);
		float t = Mathf.Clamp01(1 - d);
		return pathIndex < (path.Count - 1) ? Vector3.Lerp(path[pathIndex], path[pathIndex + 1], t) : path[pathIndex];
	}

	/// <summary>
	/// Integrates boat motion in substeps of at most 1/30 s over at most 0.5 s, so a long frame
	/// cannot make the boat jump; e.g. 0.05 s runs one step of 1/30 s and one of 1/60 s. Each step
	/// accelerates toward targetPos, adds avoidance forces from other raider boats, moves by
	/// velocity, applies drag and turns the hull. Returns true as soon as the ship is within 0.75
	/// units of targetPos in xz, leaving any remaining time unused.
	/// </summary>
	private bool MoveUpdate(float timeStep, Vector3 targetPos) {
		float desiredClearance = 0.75f;
		float fixedStep = 1f / 30f;

		float timeRemaining = Mathf.Clamp(timeStep, 0, 0.5f);

		while(timeRemaining > 0) {
			float deltaTime = Mathf.Min(timeRemaining, fixedStep);
			timeRemaining -= deltaTime;

			Vector3 pos = shipXform.position;

			Vector3 dir = new Vector3(targetPos.x - pos.x, 0, targetPos.z - pos.z).normalized;

			Vector3 acc = dir * accel;

			// Repelliing from other boats
			for(int i = 0; i < RaiderSystem.inst.spawns.Count; i++) {
				var other = RaiderSystem.inst.spawns[i].boat;
				if(other == this || other == null || other.activeShip == null) {
					continue;
				}
				var otherT = other.shipXform;
				// Uses where the other boat will be 0.3 s ahead, so avoidance starts before the
				// hulls meet.
				var otherFuturePos = otherT.position + other.velocity * 0.3f;

				Vector3 away = (otherFuturePos - pos).xz();
				float d = away.magnitude;
				away /= d;

				// If the target is asleep to other, they repel just a little
				float repelScale = other.state == RaidState.Sailing ? 1.0f : 0.5f;
				// Boats that are not sailing repel over half the range: 1 unit instead of 2.
				float repelDist = 2.0f * repelScale; // Fine repulsion range for awake boats
				// Only boats inside the repel range or the 0.75 clearance contribute.
				if(d > repelDist && d > desiredClearance) {
					continue;
				}
				// Repel strength falls linearly from 1 at contact to 0 at repelDist, e.g. 0.5 at 1
				// unit from a sailing boat, and is then scaled by how directly the ship heads at
				// the other.
				float clampedDist = Mathff.Clamp01((repelDist - d) / repelDist);

				// Inverse dot to redirect proportionate to the desired direction of travel
				var mult = Mathff.Clamp01(Vector3.Dot(dir, away)); 
				clampedDist *= mult;

				// Removes the part of the heading that points at the other boat, steering sideways
				// around it rather than braking.
				Vector3 redirect = dir - away * Vector3.Dot(dir, away);
				redirect = redirect.xz().normalized;
				acc += redirect * repel * clampedDist;

				float repelMin = desiredClearance;
				// Inside 0.75 units a direct push away is added, growing from 0 at the clearance
				// edge to the full push value at contact.
				float minClampedDist = Mathff.Clamp01((repelMin - d) / repelMin);

				acc += -away * minClampedDist * push;

				// If we are moving towards the other boat, cancel against the boat movement vector
				var sameDirAway = (otherT.position - pos).xz().normalized;
				var moveProj = dir * Vector3.Dot(dir, velocity);
				// When the ship is closing on the other boat with a speed component above 0.2
				// along the line between them, that approach component and the whole velocity are
				// both damped.
				if(Vector3.Dot(moveProj, sameDirAway) > 0.2f) {
					var projOnBoat = sameDirAway * Vector3.Dot(moveProj, sameDirAway);
					acc += -projOnBoat * 20 * clampedDist;
					acc += -velocity * 20 * clampedDist;
				}
				
			}

			acc = Vector3.ClampMagnitude(acc, 100);

			pos.x += velocity.x * deltaTime;
			pos.z += velocity.z * deltaTime;

			shipXform.position = pos;

			var shipDir = shipXform.forward;

			// Thrust applies only while the target is in front of the hull; a boat facing away
			// just turns and slows under drag.
			float moveStep = (Vector3.Dot(dir, shipXform.forward) > 0 ?1 : 0) * deltaTime;
			velocity.x += acc.x * moveStep;
			velocity.z += acc.z * moveStep;

			// Apply drag
			float dragStep = drag * deltaTime;
			velocity.x += -velocity.x * dragStep;
			velocity.z += -velocity.z * dragStep;

			// Find axis and angle on the xz plane only
			float angle;
			Vector3 axis;
			Mathff.ToAngleAxis(shipDir.xz().normalized, dir, out angle, out axis);

			Vector3 rotAcc = axis * angle * rotAccel;
			// Keeps only the vertical component so the hull yaws but never pitches or rolls.
			rotAcc.x = 0; rotAcc.z = 0;
			rotAcc += -rotVel * rotDrag;

			shipXform.rotation = Kinematics.IntegrateRotation(shipXform.rotation, ref rotVel, rotAcc, deltaTime);

			float distPoint = Mathff.DistSqrdXZ(targetPos, pos);
			if(distPoint < 0.75f * 0.75f) {
				return true;
			}
		}


		return false;
	}
	internal void PlaceArmyOnBoat(UnitSystem.Army currArmy) {
		army = currArmy;
	}

	internal bool AllDead() {
		return (army == null && ogre == null);
	}

	private void Update() {
		// Frame time is scaled by the player's time scale, so game speed changes affect boat
		// motion.
		var deltaTime = Time.deltaTime * Player.inst.timeScale;
		// Editor shortcuts: V zeroes all crew and general life and deals 1000 damage to the ogre;
		// B starts sinking.
		if (Application.isEditor) {
			if(Input.GetKeyDown(KeyCode.V)) {
				if (army != null) {
					for (var i = 0; i < army.groups.Count; i++) {
						for (var j = 0; j < army.groups.data[i].units.Count; j++) {
							army.groups.data[i].units.data[j].life = 0;
						}
					}
					army.generalLife = 0;
				}
				if(ogre) {
					ogre.TakeDamage(1000);
				}
			}
			if(Input.GetKeyDown(KeyCode.B)) {
				SetState(RaidState.Sinking);
			}
		}

		// A dead ogre is detached so Delete will not destroy it with the ship, and forgotten so
		// AllDead can become true.
		if(ogre && ogre.IsDead()) {
			ogre.transform.SetParent(null, true);
			ogre = null;
		}
		if (activeShip != null && activeShip.activeInHierarchy) {
			// Sailing over a bridge cell wrecks that bridge with a collapse sound and camera
			// shake.
			Cell cell = World.inst.GetCellData(activeShip.transform.position);
			if (cell != null && cell.StructureCompareUniqueName("bridge")) {
				var b = cell.BottomStructure;
				SfxSystem.inst.PlayFromBank("buildingcollapse", b.Center());
				World.inst.WreckBuilding(b);
				Cam.inst.Shake(Vector3.up);
			}
		}

		switch (state) {
			case RaidState.Sailing:
				// No re-pathing happens once the ship is within 0.75 units of the target.
				bool nearTarget = Mathff.DistSqrdXZ(shipXform.position, targetPos) < 0.75f * 0.75f;
				// Update the movement path periodically
				if(!nearTarget && pathTimer.Update(deltaTime)) {
					UpdateBoatPath();
				}
				if(pathIndex < path.Count) {
					Vector3 newPos = GetTargetPos();
					// Reaching a point advances to the next; after the last one the boat either
					// starts docking from its current pose and velocity, or goes idle and reports
					// the move complete.
					if(MoveUpdate(deltaTime, newPos)) {
						pathIndex++;
						if (pathIndex >= path.Count) {
							if (landing != null) {
								startDeployTime = 0;
								startDeployPos = activeShip.transform.position;
								startDeployVel = velocity;
								startDeployRot = activeShip.transform.rotation;
								endDeployPos = Vector3.Lerp(landing.Side1, landing.Side2, 0.5f);
								var lineBetween = landing.Side1 - landing.Side2;
								// Aligns the hull with the line between the landing sides, picking
								// whichever direction along it is closer to the current heading.
								endDeployRot = Quaternion.LookRotation( Vector3.Dot(activeShip.transform.forward, lineBetween) > 0 ? lineBetween : -lineBetween);
								SetState(RaidState.Docking);
							} else {
								SetState(RaidState.Idle);
								moveState = MoveState.Completed;
							}
							activeShip.transform.Find("prowfx").GetComponent<ParticleSystem>().Stop();

						}
					}
				}
				break;
			case RaidState.Docking:
				// Docking takes one second of scaled time: position follows a Hermite curve from
				// the start pose and velocity to rest at the landing, and rotation slerps with the
				// same parameter.
				startDeployTime += deltaTime;
				if (startDeployTime <= 1f) {
					activeShip.transform.position = Mathff.HermiteSpline(startDeployPos, startDeployVel, endDeployPos, Vector3.zero, startDeployTime);
					activeShip.transform.rotation = Quaternion.Slerp(startDeployRot, endDeployRot, startDeployTime);
				} else {
					// moveState becomes Completed only when docking ends, so MoveFinished stays
					// false during the approach.
					moveState = MoveState.Completed;
					Deploy();
					velocity = Vector3.zero;
					rotVel = Vector3.zero;
				}
				break;
			case RaidState.Idle:
				break;
			case RaidState.Sinking:
				var p = activeShip.transform.position;
				// Sinks at 0.6 units per second; below y = -2 the ship is destroyed and the state
				// becomes Sunk.
				p.y -= deltaTime * 0.6f;
				activeShip.transform.position = p;
				if (p.y < -2f) {
					Delete();
					SetState(RaidState.Sunk);
				}
				break;
			case RaidState.Sunk:
				break;
		}

		// The sailing loop follows the ship while it moves; afterwards its volume drops by one per
		// second until it stops.
		if (state == RaidState.Sailing || state == RaidState.Docking) {
			if (!sailingSound.Active) {
			    sailingSound = SfxSystem.inst.PlayFromBank("VikingShipSail_LP", activeShip.transform.position);
			}
			sailingSound.Position = activeShip.transform.position;
		} else if (sailingSound.Active) {
			sailingSound.Volume -= Time.deltaTime;
			if (sailingSound.Volume <= 0) {
				sailingSound.Stop();
			}
		}

		// A locked army stays on the ship's slots; a dying general drops the army reference.
		if (army != null) {
			if (UnitSystem.inst.IsLocked(army)) {
				UpdateArmyPosition();
			}
			if (army.generalStatus == UnitSystem.Army.GeneralStatus.Dying) {
				army = null;
			}
		}
		// Once crew and ogre are both gone the boat sinks; the Sunk check keeps a deleted boat
		// from being set to Sinking again.
		if(AllDead() && state != RaidState.Sunk) {
			Sink();
		}
	}
	internal bool IsOgreDone() {
		return ogre == null || ogre.IsDead() || ogre.IsWaitingOnEnd();
	}
	internal void AttachOgre() {
		if (ogre)
		{
			ogre.transform.SetParent(ogreSlot, true);
		}
	}


	/// <summary>
	/// Returns the ogre when there is one and ogres are not ignored, otherwise the active ship,
	/// which is null after Delete.
	/// </summary>
	public GameObject ClosestRaider(Vector3 pos, bool ignoreOgres) {
		GameObject Target = null;
		float CurrBestDist = float.PositiveInfinity;
		if(ogre && !ignoreOgres) {
			var ogreDist = Vector3.Distance(ogre.transform.position, pos);
			if(ogreDist < CurrBestDist) {
				CurrBestDist = ogreDist;
				Target = ogre.gameObject;
			}
		}
		return Target != null ? Target : activeShip;
	}

	/// <summary>
	/// Caches the ship transform and its CrewPositions and OgreSlot children, which
	/// UpdateArmyPosition, AddOgre, AttachOgre and Deploy rely on.
	/// </summary>
	public void SetupBoat(GameObject shipPrefab) {
		activeShip = Instantiate(shipPrefab);
		shipXform = activeShip.transform;

		crewSlots = activeShip.transform.Find("CrewPositions");
		ogreSlot = activeShip.transform.Find("OgreSlot");

		activeShip.SetActive(true);
	}

	private delegate bool CellTest(Cell cell);
	public void AddOgre()
	{
		// The ogre spawns at the origin of OgreSlot and rides with the ship until Deploy detaches
		// it.
		ogre = Instantiate(ogrePrefab).GetComponent<SiegeMonster>();
		ogre.transform.SetParent(ogreSlot, false);
		ogre.transform.localPosition = Vector3.zero;
	}


	/// <summary>
	/// Assigns units to crew slot children in group order, so there must be at least as many slots
	/// as units; dead units still follow slot positions but keep their last rotation.
	/// </summary>
	private void UpdateArmyPosition() {
		int counter = 0;
		for (int i = 0; i < army.groups.Count; i++) {
			for (int j = 0; j < army.groups.data[i].units.Count; j++) {
				var unit = army.groups.data[i].units.data[j];
				var slot = crewSlots.GetChild(counter++);
				unit.pos = slot.position;
				if (unit.life > 0) {
					unit.rot = slot.rotation;
				}
			}
			UnitSystem.inst.SetGeneralPos(army, shipXform.position);
		}
	}

	private void Deploy() {
		SetState(RaidState.Deploy);

		SfxSystem.inst.PlayFromBank("VikingShipOpen", activeShip.transform.position);
		SfxSystem.inst.PlayFromBank("vikingbattlecry", activeShip.transform.position);

		// Fells trees on the crew landing cell and its neighbours before the ogre is released.
		Cell crewLandingCell = World.inst.GetCellData(landing.CrewLanding);
		World.inst.GetNeighborCellsExtended(crewLandingCell, ref scratchNeighbors);
		TreeSystem.inst.FellAllTrees(crewLandingCell);
		for(int i = 0; i < scratchNeighbors.Length; i++) {
			if(scratchNeighbors[i] == null) continue;
			TreeSystem.inst.FellAllTrees(scratchNeighbors[i]);
		}
		// The ogre is detached and woken only when OgreSlot still has a child.
		if(ogreSlot && ogreSlot.childCount > 0)
		{
			ogre.transform.SetParent (null,true);
			ogre.Wake ();
		}
	}

	private void Sink() {
		SetState(RaidState.Sinking);
	}

	/// <summary>
	/// Keeps x and z and sets the height to the water surface.
	/// </summary>
	Vector3 SnapToWater(Vector3 pos)
	{
		return pos.xz() + Vector3.up * Weather.inst.Water.position.y;
	}

	/// <summary>
	/// Builds a boat path from the ship's cell to the target cell and restarts at its first point;
	/// an empty path marks the move Failed. When ship and target share a cell but the target is
	/// over 1.5 units from the cell centre, the path becomes the exact target point alone.
	/// </summary>
	private void UpdateBoatPath(bool debugdraw = false) {
		var targetCell = World.inst.GetCellDataClamped(targetPos);

		var currPos = shipXform.position;
		var currentCell = World.inst.GetCellDataClamped(currPos);
		World.inst.FindBoatPath(currentCell, targetCell, ref path);
		pathIndex = 0;
		if (path.Count == 0) {
			moveState = MoveState.Failed;
			return;
		}

		if(currentCell == targetCell && Mathff.DistSqrdXZ(targetPos, targetCell.Center) > 1.5f * 1.5f) {
			path.Clear();
			path.Add(targetPos);
		}

		// Debug show path
		if(debugdraw && path != null) {
			Debug.DrawLine(activeShip.transform.position, path[0], Color.yellow, 1000);
			DebugEx.DrawCircle(path[0], 0.6f, Color.red, Vector3.up, Vector3.forward, 6, 1000);
			for(int i = 0; i < path.Count; i++) {
				var p = path[i];
				DebugEx.DrawCircle(p, 0.75f, Color.yellow, Vector3.up, Vector3.forward, 6, 1000);
			}
			DebugEx.DrawCircle(path[path.Count - 1], 0.6f, Color.green, Vector3.up, Vector3.forward, 6, 1000);
		}
	}

	void SetState(RaidState newState) {
		state = newState;
	}

	public void MoveCommand(RaiderBoatLanding newLanding) {
		if(state == RaidState.Sinking || state == RaidState.Sunk)	return;
		// A landing is taken only if its boat point differs from the current one by more than 0.01
		// units in xz (0.0001 squared), so repeating the same command does not restart the path.
		if (landing == null || Mathff.DistSqrdXZ(newLanding.BoatLanding, landing.BoatLanding) > 0.0001f) {
			landing = newLanding;
			targetPos = landing.BoatLanding;
			moveState = MoveState.Running;
			SetState(RaidState.Sailing);
			UpdateBoatPath();
		}
	}

	public void MoveCommand(Vector3 newTargetPos) {
		if(state == RaidState.Sinking || state == RaidState.Sunk)	return;
		// A plain point clears the landing, so arrival leads to Idle instead of docking.
		if (Mathff.DistSqrdXZ(targetPos, newTargetPos) > 0.0001f) {
			landing = null;
			targetPos = newTargetPos;
			moveState = MoveState.Running;
			SetState(RaidState.Sailing);
			UpdateBoatPath();
		}
	}

	public bool MoveFinished() {
		return moveState == MoveState.Completed;
	}

	public bool MoveFailed() {
		return moveState == MoveState.Failed;
	}

	public void SetPosition(Vector3 pos) {
		activeShip.transform.position = SnapToWater(pos);
	}

	public void SetRotation(Quaternion rot) {
		activeShip.transform.rotation = rot;
	}

	/// <summary>
	/// Destroys the ogre if still attached and the ship, and drops the army reference.
	/// </summary>
	internal void Delete() {
		if(ogre)
			Destroy(ogre.gameObject);
		Destroy(activeShip);
		activeShip = null;
		army = null; // RaiderSystem.ReleaseSpawn releases it next
	}
}
