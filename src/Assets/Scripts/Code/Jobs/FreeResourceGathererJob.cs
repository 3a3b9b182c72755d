/*
 * Gatherer job that loops the villager through Searching, GoingToResource and TakingToDropoff. In
 * Searching it looks for a provider of a type the employer's storage has room for and claims an
 * amount of it. In GoingToResource it walks there, picks the claimed units up, and either searches
 * again or heads to drop off. In TakingToDropoff it walks to the employer's storage and deposits
 * everything carried. Two FrameUpdaters throttle searching and path refreshes, and forced flags
 * bypass them. The carry-capacity bonus applied on assignment and any claim on a provider are
 * undone in OnEmployeeQuit.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System;

namespace Assets.Code.Jobs
{
	internal class FreeResourceGathererJob : Job
	{
		private static int updateID = 0;
		private static int searchUpdateID = 0;
		/// <summary>
		/// Jobs that currently have an employee: added in OnEmployeeAssigned, removed in
		/// OnEmployeeQuit and emptied by Reset.
		/// </summary>
		public static List<FreeResourceGathererJob> transporters = new List<FreeResourceGathererJob>();
		private static string testName = String.Empty;

		private FreeResourceType seekingType;
		private Assets.Code.Interface.IResourceProvider resourceProvider;
		/// <summary>
		/// Units reserved on resourceProvider by MakeClaim; it is zero whenever no claim is held.
		/// </summary>
		private int claimed;
		private Assets.Interface.IResourceStorage dropoffTarget;
		private Vector3 dropoffPosition;
		private FrameUpdater pathUpdate;
		private FrameUpdater searchUpdate;
		private Status status = Status.Searching;
		private bool forceSearchUpdate;
		/// <summary>
		/// Carry capacity before bonusCarryCapacity was applied, restored when the employee quits.
		/// </summary>
		private ResourceAmount oldCarryCapcity;
		private bool consumeOnPickup;

		/// <summary>
		/// None lets the first search of a trip take any type; any other value limits it to that
		/// type.
		/// </summary>
		internal FreeResourceType initialConstraintType = FreeResourceType.None;

		public float bonusCarryCapacity = 1.0f;

		List<Assets.Code.Interface.IResourceProvider> scratchProviders = new List<Assets.Code.Interface.IResourceProvider>();
		List<FreeResourceType> scratchTypes = new List<FreeResourceType>();

		public FreeResourceGathererJob(IEmployer e, bool _consumeOnPickup) : base(e)
		{
			consumeOnPickup = _consumeOnPickup;
			filter = defaultFilter;
			pathUpdate = new FrameUpdater(ref updateID, 30);
			searchUpdate = new FrameUpdater(ref searchUpdateID, 90);
		}

		public FreeResourceType ClaimedType
		{
			get { return seekingType; }
		}

		public int Claimed
		{
			get { return claimed; }
		}

		public override void OnEmployeeAssigned()
		{
			status = Status.Searching;
			transporters.Add (this);
			oldCarryCapcity = employee.defaultCarryCapacity;
			// Example: a bonus of 1.5 on a capacity of 10 gives 15 while the job is held.
			employee.defaultCarryCapacity *= bonusCarryCapacity;
			checkClosestResourceTimer.Reset();
			checkClosestResourceTimer.Enabled = true;
		}

		/// <summary>
		/// GetType compares exact types, so only Stockpile, Keep and Market themselves are excluded
		/// and every other provider passes.
		/// </summary>
		private bool defaultFilter(Assets.Code.Interface.IResourceProvider x) // stockpiles no longer supply workers.
		{
			return x.GetType() != typeof(Stockpile) && x.GetType () != typeof(Keep) && !(x.GetType() == typeof(Market));
		}

		public bool ConsumeOnPickup
		{
			get
			{
				return consumeOnPickup;
			}
		}

		public FreeResourceManager.providerFilter filter;
		private bool forceUpdatePath;

		/// <summary>
		/// Returns the employer's IResourceStorage component. When it is missing, or the employer
		/// is not a MonoBehaviour, it sends an analytics event and returns null.
		/// </summary>
		Assets.Interface.IResourceStorage GetEmployerStorage()
		{
			if(employer != null)
			{
				Assets.Interface.IResourceStorage res = null;
				if(employer is MonoBehaviour)
				{
					res = (employer as MonoBehaviour).GetComponent<Assets.Interface.IResourceStorage>();

					if(res == null)
					{
						Dictionary<string, object> tparams = new Dictionary<string, object>();
						Building b = (employer as MonoBehaviour).GetComponent<Building>();
						if(b != null)
						{
							tparams.Add("name", b.UniqueName);
							tparams.Add("placed", b.IsPlaced());
							tparams.Add("built", b.IsBuilt());
						}
						else
						{
							tparams.Add("name", employer.ToString());
						}

						UnityEngine.Analytics.Analytics.CustomEvent("bug_employerstoragenull", tparams);

					}
				}
				else
				{
					Dictionary<string, object> tparams = new Dictionary<string, object>();
					tparams.Add("name", employer.ToString());

					UnityEngine.Analytics.Analytics.CustomEvent("bug_employerstoragenull", tparams);
				}

				return res;
			}

			return null;
		}

		/// <summary>
		/// Checks types 0 to 7, keeping each type that matches the constraint, has stock when
		/// consumeOnPickup is set, and has space in the employer's storage. For each such type it
		/// takes the nearest provider, then picks one candidate at random rather than the nearest
		/// overall. count becomes the storage space for the chosen type. Example: if Wood and Stone
		/// both have a provider, each is chosen half the time.
		/// </summary>
		public Assets.Code.Interface.IResourceProvider SearchForResource(FreeResourceType constraint, ref FreeResourceType typeFound, ref int count)
		{
			Assets.Interface.IResourceStorage sa = GetEmployerStorage();
			if(sa == null)
				return null;
			ResourceAmount spaceAvailable = sa.SpaceAvailable();

			scratchProviders.Clear();
			scratchTypes.Clear();

			for(int i = 0; i < 8; ++i)
			{
				FreeResourceType rtype = (FreeResourceType)i; 
				if(constraint != FreeResourceType.None && rtype != constraint)
					continue;

				if(consumeOnPickup && Player.inst.Resources.Get(rtype) <= 0)
					continue;

				if(spaceAvailable.Get (rtype) > 0)
				{
					var r = FreeResourceManager.inst.FindClosestResourceProviderFor(rtype, employee, filter);
					if(r != null)
					{
						scratchProviders.Add(r);
						scratchTypes.Add(rtype);
					}
				}
			}

			// With no candidate, typeFound is None and count keeps the caller's value.
			typeFound = FreeResourceType.None;

			Assets.Code.Interface.IResourceProvider best = null;
			int bestIdx = -1;
			if(scratchProviders.Count > 0)
			{
				bestIdx = UnityEngine.Random.Range(0, scratchProviders.Count);
			}
			if(bestIdx != -1)
			{
				best = scratchProviders[bestIdx];
				typeFound = scratchTypes[bestIdx];
				count = spaceAvailable.Get(typeFound);
			}

			return best;
		}

		public void DropOff()
		{
			status = Status.TakingToDropoff;
			forceUpdatePath = true;
		}

		private enum Status
		{
			Searching,
			GoingToResource,
			TakingToDropoff,
		};

		/// <summary>
		/// Fires once per trip to the resource to look for a nearer provider. It is disabled after
		/// firing and re-armed after each pickup and on assignment.
		/// </summary>
		private Timer checkClosestResourceTimer = new Timer(6.0f);
		public override void Update (float dt)
		{
			base.Update (dt);

			if (employee == null)
			{				
				return;
			}

			if(UnityEngine.Application.isEditor && employee.name == testName)
			{
				int a = 0;
				a++;
			}

            searchUpdate.Update();
            pathUpdate.Update();

            switch (status) {
				case Status.Searching:	
					if(searchUpdate.Trigger() || forceSearchUpdate)
					{
                        forceSearchUpdate = false;

						/* If we were already carrying, make sure we go store it first; don't look for new resources. */
						FreeResourceType restype = FreeResourceType.None;
						int count = 0;
						Assets.Code.Interface.IResourceProvider closestProvider;
						// While carrying, the search is limited to the type already held, so one
						// load never mixes types.
						if(employee.CarryingCount() > 0) 
						{
							closestProvider = SearchForResource(seekingType, ref restype, ref count);
						}
						else
						{					
							closestProvider = SearchForResource(initialConstraintType, ref restype, ref count);
						}

						// Drops off when carrying and nothing is found, or when the load already
						// meets the storage space. Example: carrying 5 with 4 free goes to drop
						// off.
						if((closestProvider == null && employee.CarryingCount() > 0) || (closestProvider != null && employee.CarryingCount() >= count))
						{
							//move towards storage.
							DropOff();					
						}
						else if(closestProvider != null)
						{
							seekingType = restype;

							// Delivers the current load first when the new provider is farther
							// away than the employer.
							if(employee.CarryingCount () > 0 && Vector3.Distance(employee.pos, closestProvider.Position(seekingType)) > Vector3.Distance(employee.pos, employer.GetPositionForPerson(employee)))
							{
								DropOff();
							}
							else
							{
								// Asks for the storage space capped by the villager's remaining
								// capacity. The provider may grant less, and a grant of zero keeps
								// the job in Searching.
								claimed = closestProvider.MakeClaim(seekingType, Mathf.Min(count, employee.GetRemainingCapacity(seekingType)), employee);

								if(claimed > 0)
								{
									status = Status.GoingToResource;
									resourceProvider = closestProvider;
								}
								else
								{
									resourceProvider = null;
								}
							}
						}
					}
					break;
				case Status.GoingToResource:
					// Equals(null) also catches a destroyed Unity object whose reference is not
					// null.
					if(resourceProvider == null || resourceProvider.Equals(null))
					{
						status = Status.Searching;
					}
					else
					{
						if(checkClosestResourceTimer.Update(dt))
						{
							checkClosestResourceTimer.Enabled = false;

							int c = 0;
							FreeResourceType restype = FreeResourceType.None;
							Assets.Code.Interface.IResourceProvider closestProvider = SearchForResource(seekingType, ref restype, ref c);
							if(closestProvider != null)
							{
								// Switches only to a provider of the same type, with at least the
								// claimed space, that is more than 2 units nearer. The old claim
								// is released before the forced re-search.
								if(c >= claimed && restype == seekingType)
								{
									float dTo = Vector3.Distance(employee.pos, resourceProvider.Position(seekingType));

									float dTc = Vector3.Distance(employee.pos, closestProvider.Position(seekingType));
									if(dTc < dTo - 2.0f)
									{
										status = Status.Searching;
										forceSearchUpdate = true;

										resourceProvider.ReleaseClaim(seekingType, employee);
										resourceProvider = null;
										claimed = 0;
										dropoffTarget = null;

										break;
									}
								}
							}
						}
						float d = Mathff.DistSqrdXZ(employee.pos, resourceProvider.Position(seekingType));
						// Squared distance against 0.01 means the villager is within 0.1 units.
						if(d < 0.1f * 0.1f)
						{
							// Takes one unit per claimed count; the second argument is true only
							// for the first pickup.
							for(int i = 0; i < claimed; ++i)
							{
								FreeResource a = resourceProvider.ProvideResource(seekingType);
								employee.PickupResource(a, i == 0);
							}
							
							resourceProvider.ReleaseClaim(seekingType, employee);
							resourceProvider = null;
							claimed = 0;
							dropoffTarget = null;

							checkClosestResourceTimer.Reset();
							checkClosestResourceTimer.Enabled = true;

							/* If we're not full, look for more nearby things to collect. */
							if(employee.GetRemainingCapacity(seekingType) > 0)
							{
								status = Status.Searching;
								forceSearchUpdate = true;
							}
							else
							{							
								DropOff ();
							}															
						}
						else
						{
							if(pathUpdate.Trigger() || forceUpdatePath)
							{
								forceUpdatePath = false;
								employee.MoveTo(resourceProvider.Position(seekingType));
							}
						}
						
					}
					break;
				case Status.TakingToDropoff:
					// dropoffTarget is null until the path step below picks it, so deposit waits
					// until a target exists.
					if(dropoffTarget != null && Mathff.DistSqrdXZ(employee.pos, dropoffPosition) < 0.1f * 0.1f)
					{
						ResourceAmount amount = employee.GetCarriedResourceAmount();
						dropoffTarget.Deposit(ref amount);
						employee.DestroyHeldResources();
						
						status = Status.Searching;
						
						employee.MoveTo(employer.GetPositionForPerson(employee));						
						break;
					}
	
					if(pathUpdate.Trigger() || forceUpdatePath)
					{
						forceUpdatePath = false;
						// The target is the employer's storage, chosen lazily. If none is found,
						// this retries on each path trigger.
						if(dropoffTarget == null)
						{
							dropoffTarget = GetEmployerStorage();
							if(dropoffTarget != null)
							{
								dropoffPosition = dropoffTarget.DropOffLocation(seekingType);
								employee.MoveTo(dropoffPosition);
							}
						}
						else
						{
							employee.MoveTo(dropoffPosition);
						}
					}
					break;
			}
		}

		public override void OnEmployeeQuit()
		{
			base.OnEmployeeQuit ();
			// Restores capacity and drops the load before releasing any open claim, so the
			// provider's reserved units become available again.
			transporters.Remove (this);
			employee.defaultCarryCapacity = oldCarryCapcity;
			employee.DropResources();
			
			if(resourceProvider != null)
			{
				resourceProvider.ReleaseClaim(seekingType, employee);
				resourceProvider = null;
			}
			
			claimed = 0;
		}
		
		public static void Reset()
		{
			transporters.Clear ();
		}

		[Serializable]
		public class FreeResourceGathererJobSaveData : Job.JobSaveData<FreeResourceGathererJob, FreeResourceGathererJobSaveData>
		{
			private bool hasResource;

			private FreeResourceType claimedType;

			private FreeResourceType constraint;
			
			[System.Runtime.Serialization.OptionalField(VersionAdded = 2)]
			private bool consumeOnPickup;

			[System.Runtime.Serialization.OptionalField(VersionAdded = 3)]
			private float bonusCarryCapacity = 1.0f;

			public FreeResourceGathererJobSaveData()
			{

			}
			
			public override FreeResourceGathererJobSaveData Pack(FreeResourceGathererJob j)
			{
				// Only the TakingToDropoff state is kept. Any other state resumes as Searching
				// after loading.
				hasResource = j.status == Status.TakingToDropoff;
				claimedType = j.seekingType;
				constraint = j.initialConstraintType;
				consumeOnPickup = j.consumeOnPickup;
				bonusCarryCapacity = j.bonusCarryCapacity;

				return base.Pack(j);
			}
			
			public override FreeResourceGathererJob Unpack(FreeResourceGathererJob j)
			{
				base.Unpack(j);

				j.initialConstraintType = constraint;
				j.bonusCarryCapacity = bonusCarryCapacity;

				// A bonus below 1, such as 0 when the field is absent, becomes 1 so capacity is
				// never reduced.
				if(j.bonusCarryCapacity < 1.0f)
				{
					j.bonusCarryCapacity = 1.0f;
				}
				
				if(hasResource)
				{
					// The forced flag makes the first update after loading pick the drop-off
					// target and path without waiting for pathUpdate.
					j.forceUpdatePath = true;
					j.status = Status.TakingToDropoff;
					j.seekingType = claimedType;
				}

				j.consumeOnPickup = consumeOnPickup;
				
				return j;
			}
		}

	}


}
