using System;
using System.Linq;
using Assets.Code;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

// Group F, military: viking raids, ogres, dragons, played from a new town. Raids and dragons come only in later years
// (RaiderSystem.OnNewYear: year 40 on Easy and 45+ people; DragonSpawn: year 10+ or a Twitch vote), so each test starts the
// visit at once through the game's own decision (SpawnDecider with overrides, as the editor's K key does; DragonVisit).
public class MilitaryTests
{
    static void Then(params string[] lines) { foreach (string l in lines) Program.Act(l); }

    // Plays n frames at a time at the fastest speed (the alerts set it back to normal) until done, at most max times.
    static void PlayUntil(Func<bool> done, int n, int max)
    {
        for (int i = 0; i < max && !done(); i++) Then("key Alpha3", "frames " + n);
    }

    static int Mood(string id) { return Player.inst.happinessMods.Where(h => h.id == id).Select(h => h.amount).FirstOrDefault(); }

    static Building At(Cell c) { return c.OccupyingStructure.FirstOrDefault(); }

    // F1: one boat sails to a landing, its army walks to the keep, carries off a villager and burns, goes back aboard and sails
    // off; the raid alert shows meanwhile and the town is left in despair.
    [Fact]
    public void VikingRaidSailsInAttacksAndLeaves()
    {
        StartTests.Play(StartTests.NewTownOnEasy.Concat(new[] { "press RaiderSystem.SpawnDecider 1", "frames 2" }).ToArray());
        RaiderSystem.SpawnInfo raid = RaiderSystem.inst.spawns.Single();
        Assert.Equal(RaiderSystem.SpawnInfo.RaidState.SailingToLanding, raid.state);
        PlayUntil(() => raid.state == RaiderSystem.SpawnInfo.RaidState.GoingToTarget, 100, 6);
        Then("press DangerViewer.OnViewClicked", "frames 2"); // the alert's view button: the camera follows the landed army
        Assert.True(Vector3.Distance(Cam.inst.DesiredTrackingPos, raid.army.general.position) < 1f);
        Assert.True(Vector3.Distance(Cam.inst.DesiredTrackingPos, Player.inst.keep.transform.position) > 5f);
        PlayUntil(() => raid.state == RaiderSystem.SpawnInfo.RaidState.ReturningToBoat, 100, 15);
        Assert.Equal(1f, DangerViewer.inst.transform.localScale.x);
        Assert.Equal(Player.inst.InitialWorkers - 1, Player.inst.Workers.Count); // one carried off
        PlayUntil(() => !RaiderSystem.inst.IsRaidInProgress(), 100, 15);
        Assert.Equal(-35, Mood("vikingattack"));
        Then("frames 2");
        Assert.Equal(0f, DangerViewer.inst.transform.localScale.x);
    }

    // F2: an ogre's boat lands, the ogre walks to the town's house (not the keep) and smashes it.
    [Fact]
    public void OgreLandsAndSmashesAHouse()
    {
        Cell plot = BuildingTests.RoadAndHouse();
        Building house = At(plot);
        RaiderSystem.inst.SpawnDecider(0, 1);
        SiegeMonster ogre = null;
        PlayUntil(() => (ogre = Object.FindObjectOfType<SiegeMonster>()) != null && house.Life < house.MaxLife, 100, 14);
        Assert.Equal(RaiderSystem.SpawnInfo.RaidState.WaitingOnOgre, RaiderSystem.inst.spawns.Single().state); // landed, ogre ashore
        Assert.True(house.Life < house.MaxLife);
        Assert.Equal(50f, Player.inst.keep.GetComponent<Building>().Life);
    }

    // F6: a dragon visit that burns (a Twitch dragon vote's, or from year 20) flies in with its alert, sets the house on fire
    // until it falls to rubble, and leaves; the town, not having shot it down, is left afraid of dragons.
    [Fact]
    public void DragonBurnsAHouseAndLeaves()
    {
        Cell plot = BuildingTests.RoadAndHouse();
        Then("press DragonSpawn.DragonVisit 1");
        DragonController dragon = DragonSpawn.inst.currentDragons.Single();
        PlayUntil(() => DragonViewer.inst.transform.localScale.x == 1f, 50, 10);
        Assert.Equal(1f, DragonViewer.inst.transform.localScale.x);
        Then("press DragonViewer.OnViewClicked", "frames 2");
        Assert.True(Vector3.Distance(Cam.inst.DesiredTrackingPos, dragon.transform.position) < 2f);
        PlayUntil(() => DragonSpawn.inst.currentDragons.Count == 0, 100, 15);
        Assert.True(dragon.IsCompleted());
        Assert.Equal("rubble", At(plot).UniqueName);
        Assert.Equal(-25, Mood("afraidofdragons"));
    }

    // F3: in the town of the save (year 34), a castle block and an archer tower on it at 40,26, by the houses, are built by the
    // villagers freed from the forester, farms and quarry, and one of them mans it; when a dragon comes to burn, the tower's
    // archer shoots arrows at it (ProjectileDefense -> ProjectileSystem -> Projectile) and they hit it.
    [Fact]
    public void ArcherTowerOnACastleBlockShootsTheDragon()
    {
        StartTests.FromSave();
        StartTests.FreeBuildersInTheSave();
        Then(TownLifeTests.Place("Castle", "castleblock", 40, 26));
        Then(TownLifeTests.Place("Castle", "archer", 40, 26));
        Building tower = Player.inst.Buildings.Single(b => b.UniqueName == "archer");
        Assert.Equal("castleblock", World.inst.GetCellData(40, 26).OccupyingStructure[0].UniqueName); // stacked on the block
        PlayUntil(() => tower.IsBuilt() && tower.GetWorkerPercent() > 0, 100, 15);
        Assert.True(tower.IsBuilt());
        string shown = StartTests.ClickOn("mouse 40.2 26.2", "titleText: Archer Tower");
        Assert.Contains("titleText: Archer Tower", shown);
        Assert.Contains("PersonDesc: Workers: | 1/1", shown); // manned
        Then("rightclick", "frames 2");

        // A new year's dragon may already be about; the visit called here comes to burn. The tower shoots whichever comes in range.
        Then("press DragonSpawn.DragonVisit 1");
        ProjectileDefense defense = tower.GetComponent<ProjectileDefense>();
        Func<Dragon> hit = () => DragonSpawn.inst.currentDragons.Select(d => d.dragon).FirstOrDefault(d => d.HP() < d.MaxHP());
        bool shot = false;
        for (int i = 0; i < 400 && !(shot && hit() != null) && DragonSpawn.inst.currentDragons.Count > 0; i++)
        {
            shot |= Object.FindObjectsOfType<Projectile>().Any(p => p.target is Dragon);
            Then("key Alpha3", "frames 10");
        }
        Dragon dragon = hit();
        Assert.NotNull(dragon);
        Assert.True(shot); // an arrow was seen flying at a dragon
        Assert.IsType<Dragon>(defense.attackTarget); // the tower's own aim
        Assert.Equal(0f, (dragon.MaxHP() - dragon.HP()) % 1f); // arrows of 1 damage each
    }
}
