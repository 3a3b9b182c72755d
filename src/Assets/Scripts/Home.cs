/*
 * Runs one residential building: it keeps its residents, works out their happiness from
 * neighbouring tiles and from nearby service buildings, collects tax, burns charcoal from a
 * private pantry, and puts residents into gatherer jobs that refill wheat and charcoal. Tick
 * drives the work. Each home does the heavier refresh and job checks only on its own frame out of
 * every frameSpread frames, and runs the overlay bounce, tax timer and charcoal timer every tick.
 * RefreshBonuses fills the bonus fields that GetHappiness, GetExplanation and the overlay then
 * read. AddResident, RemoveResident and OnDisableInternal keep Residents, each Villager.Residence
 * and the homemaker jobs in step. Save data keeps residents as guids, which are resolved again on
 * unpack.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Assets;
using Assets.Code;
using Assets.Code.Interface;
using Assets.Code.Jobs;
using UnityEngine;

public class Home : Tickable, IResidence, IOutputInfo, IWorkerUIDisplay, IEmployer, Assets.Interface.IResourceStorage
{
	/// <summary>
	/// Shared counter that Start uses to give each home a frame slot; for example the 103rd home to
	/// start gets slot 102 % 100 = 2.
	/// </summary>
	private static int updateID = 0;

    [System.Serializable]
    public class HomeSaveData : SaveClass<Home, HomeSaveData>
    {
        private bool charcoalAvailable;

        /// <summary>
        /// OptionalField lets saved data that lacks this field still deserialize, which leaves the
        /// field at its default.
        /// </summary>
        [OptionalField(VersionAdded = 2)]
        Assets.Code.ResourceAmount storedResourceAmount;

        /// <summary>
        /// Residents are stored as guids rather than Villager references and are turned back into
        /// villagers through Player.inst.GetWorker in Unpack.
        /// </summary>
        public List<System.Guid> ids = new List<System.Guid>();

        public HomeSaveData()
        {
        }

        /// <summary>
        /// Copies the charcoal flag and the pantry, and appends resident guids in Residents order,
        /// so that order decides who gets the first person position and who is tried first as a
        /// homemaker after load.
        /// </summary>
        public override HomeSaveData Pack(Home obj)
        {
            charcoalAvailable = obj.charcoalAvailable;
            for (int i = 0; i < obj.Residents.Count; i++)
            {
                ids.Add(obj.Residents[i].guid);
            }
            storedResourceAmount = obj.resourcesStored;

            return this;
        }

        /// <summary>
        /// Residents go back in through AddResident, so each villager's Residence is set, the
        /// MaxResidents cap applies and homemaker jobs are reassigned; a guid with no matching
        /// worker is logged and dropped.
        /// </summary>
        public override Home Unpack(Home obj)
        {
            obj.charcoalAvailable = charcoalAvailable;
            for (int i = 0; i < ids.Count; i++)
            {
                Villager person = Player.inst.GetWorker(ids[i]);

                if (person != null)
                {
                    obj.AddResident(person);
                }
                else
                {
                    Debug.Log("Invalid reference to villager.");
                }
            }
            obj.resourcesStored = storedResourceAmount;

            return obj;
        }
    }

    /// <summary>
    /// Starting value of the sum in GetHappiness, before any bonus or penalty.
    /// </summary>
    public int baseHappiness = 65;
    private bool roadAccess;
    private bool inWellRadius;
    private bool nearQuarry;
    private bool hasNeighbors;
    private bool nearTownSquare;
    private bool nearWater;
    private int tavernHappiness;
    private int churchHappiness;
    private int libraryHappiness;
    /// <summary>
    /// Counts of ring tiles held by these buildings, not counts of distinct buildings; each tile
    /// costs 10 or 5 happiness.
    /// </summary>
    private int charcoalMakersAdjacent;
    private int blacksmithsAdjacent;
    private bool requestUpdateHomemakers;

	/// <summary>
	/// Result of the most recent charcoal consumption attempt in Tick.
	/// </summary>
	private bool charcoalAvailable;
	public int MaxResidents = 3;
	/// <summary>
	/// A resident's index here also picks its slot in Building.personPositions in
	/// GetPositionForPerson.
	/// </summary>
	internal List<Villager> Residents = new List<Villager>();

    //Reference names that are commonly used
    static int roadHash = "road".GetHashCode();
    /// <summary>
    /// Compared with Building.uniqueNameHash in RefreshBonuses, so the tile and building scans
    /// compare ints instead of strings.
    /// </summary>
    static int smallhouseHash = "smallhouse".GetHashCode();
    static int largehouseHash = "largehouse".GetHashCode();
    static int manorhouseHash = "manorhouse".GetHashCode();
    static int quarryHash = "quarry".GetHashCode();
    static int charcoalmakerHash = "charcoalmaker".GetHashCode();
    static int blacksmithHash = "blacksmith".GetHashCode();
    static int tavernHash = "tavern".GetHashCode();
    static int churchHash = "church".GetHashCode();
    static int wellHash = "well".GetHashCode();
    static int libraryHash = "library".GetHashCode();
    static int townSquareHash = "townsquare".GetHashCode();

    /// <summary>
    /// Update this home's happiness overlay material every 5 seconds
    /// </summary>
    private Timer overlayUpdateTimer = new Timer(5);

    /// <summary>
    /// Tax income every minute.
    /// </summary>
    internal Timer taxTimer = new Timer(60);
    /// <summary>
    /// Gold per tax tick is taxRate * taxYield for a home that counts as full.
    /// </summary>
    public int taxYield = 1;
	/// <summary>
	/// Consecutive charcoal checks that failed; only manor houses turn this into a penalty.
	/// </summary>
	private int ticksWithoutCharcoal;

    /// <summary>
    /// Capacity of the pantry for each type, and the divisor for every fill ratio in this class.
    /// </summary>
    public ResourceAmount resourceStorageMax;
    /// <summary>
    /// Private pantry: Deposit fills it, and the charcoal timer and Remove drain it.
    /// </summary>
    ResourceAmount resourcesStored;
    /// <summary>
    /// One unit of charcoal is burned on each expiry of charcoalTimer.
    /// </summary>
    ResourceAmount charcoal = ResourceAmount.Make(FreeResourceType.Charcoal, 1);
    public float CharcoalConsumptionInterval = 90; //Selected at standard 1 hour day and a 6x speed factor. Everything should give 1 charcoal in 4 hours (24/6).
    /// <summary>
    /// Its duration is overwritten from CharcoalConsumptionInterval on every Tick.
    /// </summary>
    private Timer charcoalTimer = new Timer(1);

	/// <summary>
	/// Ranges from 0 to 1 and moves 8 per second, so the overlay bounce takes 0.125 s to go fully
	/// in or out; it is the input to Player.inst.showBounce.
	/// </summary>
	private float happinessBounce = 0;
	private bool happinessOverlay;
	private int frameCount;
    private int frameSpread = 100;
	/// <summary>
	/// The frame in each frameSpread cycle on which this home refreshes, set in Start.
	/// </summary>
	private int updateFrame;

	public ParticleSystem ChimneySmoke;

    /// <summary>
    /// Cached in OnInit; most methods here read it without a null check.
    /// </summary>
    private Building b;

    //Happiness Overlay material
    public Material lowHappiness;
    public Material mediumHappiness;
    public Material highHappiness;

    /// <summary>
    /// House types, gotten from the building's unique name.
    /// Used to differentiate which home type this is for special property changes
    /// </summary>
    private HouseType houseType = HouseType.Small;
    /// <summary>
    /// Set only in OnInit from the building's UniqueName; it changes the road rule and the charcoal
    /// penalty.
    /// </summary>
    enum HouseType
    {
        Small,
        Large,
        Manor
    }

    /// <summary>
    /// These UI hooks hide the custom button and the open/close control and show only demolish.
    /// </summary>
    public bool ShowCustomButton()
    {
        return false;
    }

    public bool ShowOpenClose()
    {
        return false;
    }

    public bool ShowDemolish()
    {
        return true;
    }

    public string CustomButtonTitle()
    {
        return string.Empty;
    }

    public string CustomButtonText()
    {
        return string.Empty;
    }

    public Sprite CustomButtonImage()
    {
        return null;
    }

    public void CustomButtonClicked()
    {
        
    }

    /// <summary>
    /// Adds up flat bonuses and penalties; for example a small house with road, well, neighbours,
    /// charcoal and tax rate 1 gives 65+8+8+8+5-12 = 82, while a large or manor house gets nothing
    /// from a road.
    /// </summary>
    public int GetHappiness()
    {
        bool isManorOrLarge = houseType == HouseType.Manor || houseType == HouseType.Large;
        return baseHappiness
            //largehouse + manorhouse doesn't need a road!
            + ((!isManorOrLarge && roadAccess) ? 8 : 0)
            + (inWellRadius ? 8 : 0)
            + Player.inst.taxRate * -12
            + (nearQuarry ? -5 : 0)
            + (hasNeighbors ? 8 : 0)
            + churchHappiness
            + (nearTownSquare ? 8 : 0)
            + (nearWater ? 6 : 0)
            + tavernHappiness
            + GetCharcoalHappiness()
            + (charcoalMakersAdjacent * -10)
            + (blacksmithsAdjacent * -5)
            + libraryHappiness;
    }

    /// <summary>
    /// Available charcoal is worth +5 for every type; without it a small house loses nothing, a
    /// large house loses 8, and a manor loses more with each missed check.
    /// </summary>
    private int GetCharcoalHappiness()
    {
        switch (houseType)
        {
            case HouseType.Small:
                return charcoalAvailable ? 5 : 0;
            case HouseType.Large:
                return charcoalAvailable ? 5 : -8;
            case HouseType.Manor:
                // Manor penalty grows by 8 per missed check and is capped at -20: 1 miss gives -8,
                // 2 give -16, 3 or more give max(-24,-20) = -20, and 0 misses give 0.
                return charcoalAvailable ? 5 : Mathf.Max(-8 * ticksWithoutCharcoal, -20);
        }
        return 0;
    }

    public string GetTitle()
    {
        return "满意度：";
    }

    /// <summary>
    /// Reports an error only for a manor at the full -20 penalty, and picks the message by how full
    /// the wheat pantry is.
    /// </summary>
    string IOutputInfo.GetError()
    {
        //Show error if residents have no charcoal and have full charcoal penalty
        int charcoalHappiness = GetCharcoalHappiness();
        if (houseType == HouseType.Manor && charcoalHappiness <= -20)
        {
            float wheatProp = ((float)resourcesStored.Get(FreeResourceType.Wheat) / (float)resourceStorageMax.Get(FreeResourceType.Wheat));
            // With at least a quarter of the wheat pantry stocked, food is not the holdup, so the
            // message points at charcoal supply rather than at food distribution.
            if (wheatProp >= 0.25f)
            {
                return "No charcoal available to consume, residents very unhappy. Build more charcoal makers.";
            }
            return "No charcoal, residents unhappy. Heads of household collecting food and have no time for charcoal. Try improving food distribution with markets.";
        }
        return null;
    }

    string IOutputInfo.GetUnit()
    {
        return "in home";
    }

    /// <summary>
    /// Returns the current happiness as text for the output panel.
    /// </summary>
    public string GetNum()
	{
		int sum = GetHappiness();
		return sum.ToString();
	}

    public bool ShowStaffDeficiencyMessage()
    {
        return false;
    }

    /// <summary>
    /// Puts tax, charcoal shortage and pantry levels into the returned text, and reports each other
    /// factor through tileOutput.ShowCategory with a flag for good or bad.
    /// </summary>
    public string GetExplanation(OutputTileUI tileOutput)
    {
        int assignment = 0;
        for (int i = 0; i < b.jobs.Count; i++)
        {
            Job job = b.jobs[i];
            if (job.employee != null)
            {
                assignment++;
            }
        }

        string result = string.Empty;
		if (Player.inst.taxRate > 0)
		{
			// Uses the same 12-per-rate figure as GetHappiness; for example tax rate 2 shows
			// "-24".
			result += "Being taxed: -" + Player.inst.taxRate * 12 + "\n";
		}

        if (!roadAccess)
        {
            tileOutput.ShowCategory(OutputTileUI.InfoTileUiCategory.Road, false, "Wants access to road");
        }
        else
        {
            tileOutput.ShowCategory(OutputTileUI.InfoTileUiCategory.Road, true, "Has road access\n+8 happiness!");
        }

        int charcoalHappiness = GetCharcoalHappiness();
        if (charcoalAvailable)
        {
            string chrcHapString = string.Empty;
            if (charcoalHappiness > 0)
            {
                chrcHapString = "+" + charcoalHappiness + " happiness!";
            }
            tileOutput.ShowCategory(OutputTileUI.InfoTileUiCategory.Charcoal, true, "Has access to charcoal\n"+ chrcHapString);
        }
        else
        {
            // A small house adds no text line here, only the category tile below.
            if (houseType == HouseType.Large && !charcoalAvailable)
			{
				result += "Wants charcoal for heating and cooking.\n";
			}
			else if (houseType == HouseType.Manor && !charcoalAvailable)
			{
				result += "Charcoal shortage: " + charcoalHappiness + "\n";
			}

            string chrcHapString = string.Empty;
            if (charcoalHappiness < 0)
            {
                chrcHapString = charcoalHappiness + " happiness...";
            }
            tileOutput.ShowCategory(OutputTileUI.InfoTileUiCategory.Charcoal, false, "Wants access to charcoal\n" + chrcHapString);
        }

        if (inWellRadius)
        {
            tileOutput.ShowCategory(OutputTileUI.InfoTileUiCategory.Well, true, "Has well access\n+8 happiness!");
        }
        else
        {
            tileOutput.ShowCategory(OutputTileUI.InfoTileUiCategory.Well, false, "Residents wants access to a well");
        }

        if (hasNeighbors)
        {
            tileOutput.ShowCategory(OutputTileUI.InfoTileUiCategory.House, true, "Has neighbors\n+8 happiness!");
        }
        else
        {
            tileOutput.ShowCategory(OutputTileUI.InfoTileUiCategory.House, false, "Residents want neighbors");
        }

        if (nearQuarry)
        {
            tileOutput.ShowCategory(OutputTileUI.InfoTileUiCategory.Quarry, false, "Residents dislike noise from quarry\n-5 happiness");
        }

        if (charcoalMakersAdjacent > 0)
        {
            tileOutput.ShowCategory(OutputTileUI.InfoTileUiCategory.CharcoalMaker, false, "Residents dislike smoke from charcoal makers\n-" + 10 * charcoalMakersAdjacent + " happiness");
        }

        if (blacksmithsAdjacent > 0)
        {
            tileOutput.ShowCategory(OutputTileUI.InfoTileUiCategory.Blacksmith, false, "Residents dislike noise from blacksmith\n-" + 5 * blacksmithsAdjacent + " happiness");
        }

        if (nearTownSquare)
        {
            tileOutput.ShowCategory(OutputTileUI.InfoTileUiCategory.TownCenter, true, "Residents enjoy the town square\n+8 happiness!");
        }

        if (churchHappiness > 0)
        {
            tileOutput.ShowCategory(OutputTileUI.InfoTileUiCategory.Church, true, "Residents enjoy the nearby church\n+" + churchHappiness + " happiness!");
        }

        if (libraryHappiness > 0)
        {
            tileOutput.ShowCategory(OutputTileUI.InfoTileUiCategory.Library, true, "Residents enjoy the nearby library\n+" + libraryHappiness + " happiness!");
        }

        if (nearWater)
        {
            tileOutput.ShowCategory(OutputTileUI.InfoTileUiCategory.Water, true, "Residents enjoy the beach\n+8 happiness!");
        }

        if (tavernHappiness > 0)
        {
            tileOutput.ShowCategory(OutputTileUI.InfoTileUiCategory.Tavern, true, "Residents enjoy the nearby tarvern... *hic*\n+" + tavernHappiness + " happiness!");
        }

        // Walks the first 8 FreeResourceType values; any type with capacity gets a warning when
        // empty, but only Wheat and Charcoal print a stock line.
        if (Residents.Count > 0)
        {
            for (int i = 0; i < 8; i++)
            {
                FreeResourceType resType = (FreeResourceType)i;
                int stored = resourcesStored.Get(resType);
                int max = resourceStorageMax.Get(resType);
                if (max > 0)
                {
                    if (stored > 0)
                    {
                        // At or below 20 % of capacity the line turns yellow; for example 2/10
                        // wheat is 0.2, so it is flagged.
                        bool close = ((float)stored / (float)max) <= 0.2f;
                        if (close)
                            result += "<color=yellow>";

                        if (resType == FreeResourceType.Wheat)
                        {
                            result += ResourceAmount.FriendlyName(resType) + " in pantry: " + stored + "/" + max + Environment.NewLine;
                        }

                        if (resType == FreeResourceType.Charcoal)
                        {
                            result += ResourceAmount.FriendlyName(resType) + ": " + stored + "/" + max + Environment.NewLine;
                        }

                        if (close)
                            result += "</color>";
                    }
                    else
                    {
                        result += "<color=yellow>" 
                            + "Has no " + ResourceAmount.FriendlyName(resType) + ". Too far away or none available." 
                            + "</color>" + "\n";
                    }
                }
            }
        }

		return result;
	}

    public ThoughtBubble thoughtPrefab;
    private ThoughtBubble thought;
    /// <summary>
    /// Creates the thought bubble once, caches Building and takes the house type from UniqueName,
    /// so any other name stays Small; Tick, RefreshBonuses and the overlay methods all read b and
    /// thought set here.
    /// </summary>
    private void OnInit()
    {
        if (!thought)
        {
            thought = GameObject.Instantiate(Player.inst.thoughtPrefab);
            thought.anchorObj = transform;
        }
        thought.SetVisible(false, true);

        b = GetComponent<Building>();

        if (b.UniqueName == "largehouse")
        {
            houseType = HouseType.Large;
        }
        if (b.UniqueName == "manorhouse")
        {
            houseType = HouseType.Manor;
        }

        // Anchors the bubble over the centre of the footprint.
        thought.offset = b.size * 0.5f;
        thought.scaleMod = 1.1f;
    }

    /// <summary>
    /// Destroys the bubble this home created and clears the reference, so OnInit would make a new
    /// one.
    /// </summary>
    private void OnShutdown()
    {
        if (thought)
        {
            GameObject.Destroy(thought.gameObject);
            thought = null;
        }
    }

	/// <summary>
	/// Gives each home a slot in the frameSpread cycle, so that refreshes of many homes fall on
	/// different frames.
	/// </summary>
	private void Start()
	{
		updateFrame = updateID % frameSpread;
		updateID++;
	}

    /// <summary>
    /// Adds gatherer jobs until the building has WorkersForFullYield of them; ManualAssignment
    /// means residents are placed only by UpdateHomemakerAssignment, and the filter keeps gatherers
    /// away from homes.
    /// </summary>
    private void OnAddJobs(Building b)
    {
        while (b.WorkersForFullYield > b.jobs.Count)
        {
            FreeResourceGathererJob job = new FreeResourceGathererJob(b, true);
            job.ManualAssignment = true;
            job.filter = this.JobFilter;

            JobSystem.inst.AddNewJob(job);
            b.jobs.Add(job);
        }
    }

    /// <summary>
    /// Puts JobFilter back on each gatherer job of the building after load, then reassigns
    /// residents to the jobs.
    /// </summary>
    void OnFinishedLoad()
    {
        Building b = GetComponent<Building>();
        for (int i = 0; i < b.jobs.Count; i++)
        {
            FreeResourceGathererJob job = b.jobs[i] as FreeResourceGathererJob;
            if (job != null)
            {
                job.filter = this.JobFilter;
            }
        }
        UpdateHomemakerAssignment();
    }

    /// <summary>
    /// Rejects providers whose exact runtime type is Home, so homemakers never take from another
    /// home's pantry.
    /// </summary>
    private bool JobFilter(IResourceProvider x)
    {
        return x.GetType() != typeof(Home);
    }

    /// <summary>
    /// Random timer phases spread charcoal checks and tax payouts across homes instead of all
    /// firing on the same frame.
    /// </summary>
    public override void OnEnableInternal()
	{
		base.OnEnableInternal();
		ChimneySmoke.Stop();

        //Distrubute checking over time by adding a random start time 
        charcoalTimer.CurrTime = UnityEngine.Random.Range(0, CharcoalConsumptionInterval);

        //Distribute tax collection for residences over the minute to avoid spiking the tax yield
        taxTimer.CurrTime = UnityEngine.Random.Range(0, taxTimer.Duration);

		Player.inst.AddResidential(this);
	}

	/// <summary>
	/// Sends residents to the homeless list and clears their Residence before clearing Residents,
	/// so no villager still points at a disabled home.
	/// </summary>
	public override void OnDisableInternal()
	{
		base.OnDisableInternal();

		Player.inst.RemoveResidential(this);

        //Go home!
        int len = Residents.Count;
		for (int i = 0; i < len; i++)
		{
            Residents[i].Residence = null;

            Player.inst.Homeless.Add(Residents[i]);
        }
        HideHappinessOverlay();
        Residents.Clear();
	}

	/// <summary>
	/// The random delay of up to one second spreads the refreshes when many homes react to the same
	/// building event; the string must match the method name RefreshBonuses.
	/// </summary>
	private void OnAnyBuildingOpenClose(Building b)
	{
        this.Invoke("RefreshBonuses", UnityEngine.Random.value);
	}

	private void OnAnyBuildingFinishedBuilt(Building b)
	{
		this.Invoke("RefreshBonuses", UnityEngine.Random.value);
	}

	private void OnAnyBuildingAdded(Building b)
	{
		this.Invoke("RefreshBonuses", UnityEngine.Random.value);
	}

	private void OnAnyBuildingRemoved(Building b)
	{
		this.Invoke("RefreshBonuses", UnityEngine.Random.value);
	}

	/// <summary>
	/// Updates the material at once so the overlay does not wait for the first 5 s timer tick.
	/// </summary>
	public void ShowHappinessOverlay()
	{
		if (happinessOverlay == false)
		{
			happinessOverlay = true;
            UpdateHappinessOverlayMaterial();
		}
	}

    /// <summary>
    /// Above 75 is high, 41 to 75 is medium and 40 or less is low; for example 82 is high and 75 is
    /// medium.
    /// </summary>
    public void UpdateHappinessOverlayMaterial()
    {
        //Sets the material of each mesh
        int happiness = GetHappiness();

        Material toUse = lowHappiness;

        if (happiness > 75)
        {
            toUse = highHappiness;
        }
        else if (happiness > 40)
        {
            toUse = mediumHappiness;
        }

        //Change all mesh materials
        for (int i = 0; i < b.renderersWithBuildingShader.Count; i++)
        {
            b.renderersWithBuildingShader[i].material = toUse;
        }
    }

	/// <summary>
	/// Returns the building to its normal materials through Building.UpdateMaterialSelection.
	/// </summary>
	public void HideHappinessOverlay()
	{
		if (happinessOverlay == true)
		{
			happinessOverlay = false;
			b.UpdateMaterialSelection();
		}
	}

    /// <summary>
    /// Scales one tax payout by the number of 60 s tax periods in a year.
    /// </summary>
    float IResidence.GetEstimatedTaxYield()
    {
        float fractionOfYear = Weather.inst.TimeInYear() / taxTimer.Duration;

        //Round here to match tax calc below
        return fractionOfYear * (Player.inst.taxRate * taxYield) * Mathf.RoundToInt((float)Residents.Count / (float)MaxResidents);
    }

    /// <summary>
    /// Refresh and job logic runs only on this home's slot frame; overlay animation, tax and
    /// charcoal run every tick.
    /// </summary>
    public override void Tick(float dt)
    {
        base.Tick(dt);

        frameCount++;
        if (updateFrame == frameCount % frameSpread)
        {
            RefreshBonuses();

            if (b.IsBuilt())
            {
                //Prioritize getting wheat unless food is well stocked and charcoal is running lower
                float currHungerCheck = this.resourcesStored.Get(FreeResourceType.Wheat);

                // Compares the charcoal and wheat pantries by fill ratio, not by count.
                float currCharcoalCheck = ((float)this.resourcesStored.Get(FreeResourceType.Charcoal) / (float)this.resourceStorageMax.Get(FreeResourceType.Charcoal));
                float currHungerCheckNormal = (currHungerCheck / resourceStorageMax.Get(FreeResourceType.Wheat));
                for (int i = 0; i < this.b.jobs.Count; i++)
                {
                    // Gatherers go for charcoal only when charcoal is relatively lower than wheat,
                    // wheat is above 25 % and the player has charcoal; for example wheat 6/10 and
                    // charcoal 2/10 picks charcoal.
                    if (currCharcoalCheck < currHungerCheckNormal && currHungerCheckNormal > 0.25f && Player.inst.Resources.Get(FreeResourceType.Charcoal) > 0)
                    {
                        (this.b.jobs[i] as FreeResourceGathererJob).initialConstraintType = FreeResourceType.Charcoal;
                    }
                    else
                    {
                        (this.b.jobs[i] as FreeResourceGathererJob).initialConstraintType = FreeResourceType.Wheat;
                    }
                }

                if (Residents.Count > 0 && b.jobs.Count > 0)
                {
                    // Integer division: MaxResidents 3 with 2 jobs gives 1 resident per job.
                    int maxAssign = this.MaxResidents / b.jobs.Count;

                    int assigned = 0;
                    for (int i = 0; i < b.jobs.Count; i++)
                    {
                        if (b.jobs[i].employee != null)
                        {
                            assigned++;
                        }
                    }

                    // For example 3 residents with maxAssign 1 and 2 jobs gives min(3,2) = 2
                    // required; reassignment runs only when fewer than that are employed.
                    int required = Mathf.Min(Mathf.CeilToInt(Residents.Count / (float)maxAssign), b.jobs.Count);
                    int needed = required - assigned;
                    if (needed > 0)
                    {
                        UpdateHomemakerAssignment();
                    }
                }

                // Shows the food bubble only while the wheat pantry is empty and someone lives
                // here.
                if (currHungerCheck <= 0 && Residents.Count > 0)
                {
                    thought.SetImage(ThoughtBubble.ThoughtImage.Food);
                    thought.SetVisible(true);
                }
                else
                {
                    thought.SetVisible(false);
                }
            }
        }

        if (happinessOverlay)
        {
            float scale = Player.inst.showBounce.Evaluate(happinessBounce) + 1.0f;
            transform.localScale = new Vector3(scale, scale, scale);
            happinessBounce += dt * 8;
            if (happinessBounce > 1)
            {
                happinessBounce = 1;
            }
            if (overlayUpdateTimer.Update(dt))
            {
                UpdateHappinessOverlayMaterial();
            }
        }
        else
        {
            transform.localScale = new Vector3(1, 1, 1);
            happinessBounce -= dt * 8;
            if (happinessBounce < 0)
            {
                happinessBounce = 0;
            }
        }

        // Pays taxRate * taxYield * round(Residents/MaxResidents); with 3 slots, 1 resident rounds
        // to 0 and 2 or 3 round to 1, and Mathf.RoundToInt rounds an exact half to even, so 0.5
        // gives 0.
        if (taxTimer.Update(dt))
        {
            Player.inst.Resources.Add(FreeResourceType.Gold, Player.inst.taxRate * taxYield * Mathf.RoundToInt((float)Residents.Count / (float)MaxResidents));
        }

        // Reassigned every tick so a change to CharcoalConsumptionInterval takes effect on the
        // next cycle.
        charcoalTimer.Duration = CharcoalConsumptionInterval;
        if (charcoalTimer.Update(dt))
        {
            // Charcoal burns only while the home is built and occupied; otherwise the miss count
            // decays by one per interval, down to 0.
            if (b.IsBuilt() && Residents.Count > 0)
            {
                charcoalAvailable = resourcesStored.TrySubtract(charcoal);
                if (charcoalAvailable)
                {
                    Player.inst.currConsumption.charcoalHomes += charcoal.Get(FreeResourceType.Charcoal);
                    ticksWithoutCharcoal = 0;
                }
                else
                {
                    ticksWithoutCharcoal++;
                }
            }
            else
            {
                ticksWithoutCharcoal--;
                if (ticksWithoutCharcoal < 0)
                {
                    ticksWithoutCharcoal = 0;
                }
            }
        }
    }

    /// <summary>
    /// Clears the adjacency flags, scans a one-tile ring around the footprint for neighbours and
    /// water, then scans all player buildings for radius bonuses.
    /// </summary>
    private void RefreshBonuses()
    {
        roadAccess = false;
        hasNeighbors = false;
        nearQuarry = false;
        nearTownSquare = false;
        nearWater = false;
        charcoalMakersAdjacent = 0;
        blacksmithsAdjacent = 0;

        int minX, minY, maxX, maxY;
        b.GetBoundingFootprint(out minX, out minY, out maxX, out maxY);

        // Widens the footprint by one tile and clamps to the grid; for example x from 4 to 5 is
        // checked as 3 to 6.
        int xMinCheck = Mathf.Clamp(minX - 1, 0, World.inst.GridWidth - 1);
        int xMaxCheck = Mathf.Clamp(maxX + 1, 0, World.inst.GridWidth - 1);
        int yMinCheck = Mathf.Clamp(minY - 1, 0, World.inst.GridHeight - 1);
        int yMaxCheck = Mathf.Clamp(maxY + 1, 0, World.inst.GridHeight - 1);

        //Collect data on adjacent tiles
        for (int i = yMinCheck; i <= yMaxCheck; i++)
        {
            for (int j = xMinCheck; j <= xMaxCheck; j++)
            {
                Cell cell = World.inst.GetCellDataUnsafe(j, i);
                // Skips cells whose bottom structure is this home and looks only at the first
                // occupying structure; water is checked on every cell, this home's own included.
                if (cell.BottomStructure != this.b && cell.OccupyingStructure.Count > 0)
                {
                    Building adjacentBuilding = cell.OccupyingStructure[0];
                    // Each ring cell is judged on its own, so a charcoal maker that touches two
                    // ring cells counts twice.
                    if (adjacentBuilding.uniqueNameHash == roadHash)
                    {
                        roadAccess = true;
                    }
                    if (adjacentBuilding.uniqueNameHash == smallhouseHash || adjacentBuilding.uniqueNameHash == largehouseHash || adjacentBuilding.uniqueNameHash == manorhouseHash)
                    {
                        hasNeighbors = true;
                    }
                    if (adjacentBuilding.uniqueNameHash == quarryHash)
                    {
                        nearQuarry = true;
                    }
                    if (adjacentBuilding.uniqueNameHash == charcoalmakerHash)
                    {
                        charcoalMakersAdjacent++;
                    }
                    if (adjacentBuilding.uniqueNameHash == blacksmithHash)
                    {
                        blacksmithsAdjacent++;
                    }
                }
                if (cell.Type == ResourceType.Water)
                {
                    nearWater = true;
                }
            }
        }

        //tavern/church bonus calculated here
        tavernHappiness = 0;
        churchHappiness = 0;
        libraryHappiness = 0;
        inWellRadius = false;
        {
            int count = Player.inst.Buildings.Count;
            for (int i = 0; i < count; i++)
            {
                Building building = Player.inst.Buildings[i];

                // Closed or unbuilt buildings give no bonus.
                if (!building.IsOpen() || !building.IsBuilt()) continue;

                if (building.uniqueNameHash == wellHash)
                {
                    Well well = building.GetComponent<Well>();
                    // Wells use straight distance between transforms against maxProtectionRadius,
                    // while the other services use InRadius.
                    float distance = Vector3.Distance(transform.position, well.transform.position);
                    if (distance <= well.maxProtectionRadius)
                    {
                        inWellRadius = true;
                    }
                }

                if (building.uniqueNameHash == tavernHash)
                {
                    Tavern t = building.GetComponent<Tavern>();
                    if (t.InRadius(this.b))
                    {
                        // Takes the largest value rather than a sum, so two taverns in range do
                        // not stack.
                        tavernHappiness = Mathf.Max(tavernHappiness, t.GetHappiness());
                    }
                }
                else if (building.uniqueNameHash == churchHash)
                {
                    Church c = building.GetComponent<Church>();
                    if (c.InRadius(this.b))
                    {
                        churchHappiness = Mathf.Max(churchHappiness, c.GetHappiness());
                    }
                }
                else if (building.uniqueNameHash == townSquareHash)
                {
                    nearTownSquare |= building.GetComponent<TownSquare>().InRadius(this.b);
                } else if (building.uniqueNameHash == libraryHash)
                {
                    Library library = building.GetComponent<Library>();
                    if (library.InRadius(this.b))
                    {
                        // The library's knowledge value is used as the happiness bonus.
                        libraryHappiness = Mathf.Max(libraryHappiness, building.GetComponent<Library>().knowledge);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the person slot that matches the resident's index, or the home's own position for a
    /// non-resident or when slots run out.
    /// </summary>
    public Vector3 GetPositionForPerson(Villager person)
    {
        int residentIndex = Residents.FindIndex(p => p.guid == person.guid);
        if (residentIndex >= 0 && residentIndex < GetComponent<Building>().personPositions.Length)
        {
            return GetComponent<Building>().personPositions[residentIndex].position;
        }

        return transform.position;
    }

    int IResidence.GetAvailableResidentialSlots()
    {
        return this.MaxResidents - this.Residents.Count;
    }

    int IResidence.GetTotalResidentialSlots()
    {
        return this.MaxResidents;
    }

    /// <summary>
    /// Based on the church and library bonuses from the last RefreshBonuses.
    /// </summary>
    bool IResidence.HasHopeAccess()
    {
        return this.churchHappiness > 0 || this.libraryHappiness > 0;
    }

    /// <summary>
    /// A person past MaxResidents is not added, yet the smoke and homemaker updates still run.
    /// </summary>
    public void AddResident(Villager person)
	{
		if (Residents.Count < MaxResidents)
		{
			Residents.Add(person);
            person.Residence = this;
        }

		if (Residents.Count > 0)
		{
			ChimneySmoke.Play();
        }

        UpdateHomemakerAssignment();
    }

    /// <summary>
    /// Quits any job at this home that the leaving person holds before the homemaker jobs are
    /// rebalanced.
    /// </summary>
    public void RemoveResident(Villager person)
    {
        Residents.Remove(person);

        if (Residents.Count <= 0)
        {
            ChimneySmoke.Stop();
        }

        for (int i = 0; i < b.jobs.Count; i++)
        {
            if (b.jobs[i].employee == person)
            {
                person.QuitJob(true);
            }
        }

        UpdateHomemakerAssignment();
    }


    /// <summary>
    /// Buffer reused between calls to avoid allocation.
    /// </summary>
    List<Job> openHomemakerJobs = new List<Job>();
    /// <summary>
    /// Brings the number of employed homemakers up or down to the required count, filling open jobs
    /// with residents in list order.
    /// </summary>
    public void UpdateHomemakerAssignment()
    {
        if (b.IsBuilt())
        {
            List<Job> jobs = this.b.jobs;

            if (jobs.Count == 0) return;

            openHomemakerJobs.Clear();
            // Residents per job, by integer division.
            int maxAssign = this.MaxResidents / jobs.Count;
            int assigned = 0;
            for (int i = 0; i < jobs.Count; i++)
            {
                if (jobs[i].employee != null)
                {
                    assigned++;
                }
                else
                {
                    openHomemakerJobs.Add(jobs[i]);
                }
            }

            if (Residents.Count == 0)
            {
                if (assigned > 0)
                {
                    Debug.LogError("Resident count is 0, but jobs are still assigned to someone?");
                }
                return;
            }

            //Require at least one job per n residents
            int required = Mathf.Min(Mathf.CeilToInt(Residents.Count / (float)maxAssign), jobs.Count);
            // Because required is capped at jobs.Count, needed never exceeds the number of open
            // jobs, so openHomemakerJobs[0] below always exists.
            int needed = required - assigned;
            int i2 = 0;
            // A resident already working here is skipped; one employed elsewhere quits that job
            // silently and takes a job here.
            while (i2 < Residents.Count && needed > 0)
            {
                Villager resiHead = Residents[i2];
                if (resiHead.job != null)
                {
                    bool hasJobHere = false;
                    for (int j = 0; j < jobs.Count; j++)
                    {
                        if (jobs[j].employee == resiHead)
                        {
                            hasJobHere = true;
                            break;
                        }
                    }

                    //Already have a job here!
                    if (hasJobHere)
                    {
                        i2++;
                        continue;
                    }
                    else
                    {
                        //Silently resign from previous job!
                        resiHead.QuitJob(false);
                    }

                }

                Job job = openHomemakerJobs[0];
                openHomemakerJobs.RemoveAt(0);
                job.AssignEmployee(resiHead);

                needed--;
                i2++;
            }
            // Surplus workers: each pass makes the first employed job's worker quit; for example 2
            // assigned and 1 required gives needed -1, so one worker quits.
            if (needed < 0)
            {
                for (int i = needed; i < 0; i++)
                {
                    for (int j = 0; j < jobs.Count; j++)
                    {
                        if (jobs[j].employee != null)
                        {
                            jobs[j].employee.QuitJob(true);
                            break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the live list, not a copy.
    /// </summary>
    public List<Villager> GetResidents()
    {
        return Residents;
    }

    public bool Open()
    {
        return GetComponent<Building>().IsBuilt();
    }

    /// <summary>
    /// One time action for when built, set the resources available in the home
    /// </summary>
    private void OnBuilt()
    {
        // Starts each pantry at 30 % of capacity and at least 1; for example a capacity of 10
        // gives 3 and a capacity of 2 gives 1.
        resourcesStored.Set(FreeResourceType.Wheat, (int)Mathf.Max(1, resourceStorageMax.Get(FreeResourceType.Wheat) * 0.3f));
        resourcesStored.Set(FreeResourceType.Charcoal, (int)Mathf.Max(1, resourceStorageMax.Get(FreeResourceType.Charcoal) * 0.3f));
    }

    public void Deposit(ref ResourceAmount resources)
    {
        this.resourcesStored.Add(resources);

        //Successful gather, charcoal prob available, selected charcoal is much more accurate for the intervals
        if (ticksWithoutCharcoal > 0 && resourcesStored >= charcoal)
        {
            charcoalTimer.ForceExpire();
        }

        // Each wheat unit feeds at most one resident who missed a meal; setting hunger to
        // float.MaxValue takes that resident out of the next pass, so 2 units feed 2 different
        // residents.
        for (int i = resources.Get(FreeResourceType.Wheat); i > 0; i--)
        {
            for (int j = 0; j < Residents.Count; j++)
            {
                if (Residents[j].hunger < 10000 && Residents[j].missedMeal > 0)
                {
                    Residents[j].hunger = float.MaxValue;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Free space is capacity minus stock for each type.
    /// </summary>
    ResourceAmount Assets.Interface.IResourceStorage.SpaceAvailable()
    {
        return this.resourceStorageMax - this.resourcesStored;
    }

    ResourceAmount Assets.Interface.IResourceStorage.MaxStorage()
    {
        return this.resourceStorageMax;
    }

    ResourceAmount Assets.Interface.IResourceStorage.StoredPublicResources()
    {
        // The pantry is private: nothing is listed as public stock, and AcceptsType rejects every
        // type.
        return new ResourceAmount();
    }

    public bool AcceptsType(FreeResourceType t)
    {
        return false;
    }

    public Vector3 DropOffLocation(FreeResourceType type)
    {
        // Deliveries go to the first person position.
        return GetComponent<Building>().personPositions[0].position;
    }

    public bool HasResources(ResourceAmount amount)
    {
        return this.resourcesStored >= amount;
    }

    public void Remove(ResourceAmount amount)
    {
        this.resourcesStored -= amount;
    }

    /// <summary>
    /// Always true, unlike Open, which depends on the building being built.
    /// </summary>
    public bool IsOpen()
    {
        return true;
    }

    public void OnAssigned(Villager p)
    {
    }

    public void OnUnAssigned()
    {
    }

    public string GetUsedSkill()
    {
        return string.Empty;
    }
}
