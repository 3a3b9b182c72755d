/*
 * Gathers each system's save data by calling Pack with the live singleton, and on load hands each
 * part back to the same singleton with Unpack. Dragons differ: one entry is packed per live
 * controller, and each one is restored on a new instance of DragonSpawn's prefab. The camera and
 * town name come last in both directions.
 */
using System;
using System.Collections.Generic;
using Assets.Code;

// The whole save that LoadSave writes and reads: the save data of each system that nothing else packs.
// Unpack runs them in the order they need: the world first (it resets the rest), then the player (villagers,
// buildings), then what refers to those.
[Serializable]
public class LoadSaveContainer : SaveClass<object, LoadSaveContainer>
{
    World.WorldSaveData world;
    Player.PlayerSaveData player;
    Weather.WeatherSaveData weather;
    UnitSystem.UnitSystemSaveData units;
    RaiderSystem.RaiderSystemSaveData raiders;
    JobSystem.JobSystemSaveData jobs;
    FreeResourceManager.FreeResourceManagerSaveData freeResources;
    FireManager.FireManagerSaveData fires;
    List<DragonController.DragonControllerSaveData> dragons = new List<DragonController.DragonControllerSaveData>();
    Cam.CamSaveData cam;
    string townName;

    public override LoadSaveContainer Pack(object unused)
    {
        world = new World.WorldSaveData().Pack(World.inst);
        player = new Player.PlayerSaveData().Pack(Player.inst);
        weather = new Weather.WeatherSaveData().Pack(Weather.inst);
        units = new UnitSystem.UnitSystemSaveData().Pack(UnitSystem.inst);
        raiders = new RaiderSystem.RaiderSystemSaveData().Pack(RaiderSystem.inst);
        jobs = new JobSystem.JobSystemSaveData().Pack(JobSystem.inst);
        freeResources = new FreeResourceManager.FreeResourceManagerSaveData().Pack(FreeResourceManager.inst);
        fires = new FireManager.FireManagerSaveData().Pack(FireManager.inst);
        foreach (DragonController d in DragonSpawn.inst.currentDragons)
            dragons.Add(new DragonController.DragonControllerSaveData().Pack(d));
        cam = new Cam.CamSaveData().Pack(Cam.inst);
        townName = TownNameUI.inst.townName;
        return this;
    }

    public override object Unpack(object unused)
    {
        world.Unpack(World.inst);
        player.Unpack(Player.inst);
        weather.Unpack(Weather.inst);
        units.Unpack(UnitSystem.inst);
        raiders.Unpack(RaiderSystem.inst);
        jobs.Unpack(JobSystem.inst);
        freeResources.Unpack(FreeResourceManager.inst);
        fires.Unpack(FireManager.inst);
        foreach (DragonController.DragonControllerSaveData d in dragons)
            DragonSpawn.inst.currentDragons.Add(d.Unpack(UnityEngine.Object.Instantiate(DragonSpawn.inst.dragonPrefab)));
        cam.Unpack(Cam.inst);
        // Goes through OnNameChanged so the label shows the loaded name as well as the field.
        TownNameUI.inst.OnNameChanged(townName);
        return this;
    }
}
