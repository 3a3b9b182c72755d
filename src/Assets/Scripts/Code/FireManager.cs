/*
 * Tracks fires as children of a container object. It finds the nearest free fire within a radius,
 * starts fires on cells after removing any job occupying them, and wipes all fires. A nested save
 * class saves and restores the fires, skipping any that are dying.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Code
{
    public class FireManager : MonoBehaviour
    {
        public GameObject fireContainer;
        public static FireManager inst;
        public Fire FirePrefab;

        private void Awake()
        {
            inst = this;
        }

        /// <summary>
        /// Scans every Fire under the container on each call, skipping fires full of fighters
        /// unless includeFullFires is set. Only fires strictly closer than radius count, and null
        /// is returned when none qualify.
        /// </summary>
        public Fire ClosestFireWithinRadius(Vector3 pos, float radius = Mathf.Infinity, bool includeFullFires = false)
        {
            float closestDist = radius;
            Fire bestFire = null;
            foreach (Fire fire in fireContainer.GetComponentsInChildren<Fire>())
            {
                if (!includeFullFires && fire.FullOfFighters())
                {
                    continue;
                }
                float dist = Vector3.Distance(pos, fire.transform.position);
                if (dist < closestDist)
                {
                    closestDist = dist;
                    bestFire = fire;
                }
            }
            return bestFire;
        }
        /// <summary>
        /// The chance arguments are copied onto the new fire unchanged, including the -1 default.
        /// </summary>
        public void StartFireAt(Cell cell, float _forestChance = -1, float _meadowChance = -1,float _castleChance = -1,float _buildingChance = -1)
        {
            if (cell == null)
            {
                return;
            }
            // Open water only burns when a structure stands on it.
            if (cell.Type == ResourceType.Water && cell.TopMostStructure == null)
            {
                return;
            }
            // A cell that is already burning is left alone.
            if (cell.busyObj is Fire)
            {

            }
            else
            {
                // An occupying job loses its worker, and only a ClearCutterJob is also removed
                // from the job system. The cell is then freed.
                if (cell.busyObj != null && cell.busyObj is Job) {
                    Job jobFire = cell.busyObj as Job;
                    if (jobFire.employee != null){
                        Player.inst.DestroyPerson(jobFire.employee);
                    }
                    if (jobFire is Assets.Code.Jobs.ClearCutterJob) {
                        JobSystem.inst.RemoveJob (jobFire);
                        Debug.Log("RemovedJob");
                    }
                    cell.busyObj = null;
                }
                // Anything else still keeping the cell busy blocks the fire.
                if (cell.Busy) {
                    return;
                }
                Fire f = FirePrefab.Create(cell.Position, FirePrefab.transform.rotation);
                f.overrideForestChance = _forestChance;
                f.overrideBuildingChance = _buildingChance;
                f.overrideMeadowChance = _meadowChance;
                f.overrideCastleChance = _castleChance;
            }
        }
        public void ClearFires()
        {
            // Destroying the container takes every fire with it; a fresh empty container takes its
            // place for later fires.
            Destroy(fireContainer);
            fireContainer = new GameObject();
            fireContainer.name = "Fire Container";
        }

        [Serializable]
        public class FireManagerSaveData : SaveClass<FireManager, FireManagerSaveData>
        {
            Fire.FireSaveData[] _fireData;

            public override FireManagerSaveData Pack(FireManager d)
            {
                Fire[] fires = d.fireContainer.transform.GetComponentsInChildren<Fire>();
                List<Fire.FireSaveData> FireData = new List<Fire.FireSaveData>();

                foreach (Fire fire in fires)
                {
                    // Dying fires are left out of the save.
                    if (!fire.Dying)
                    {
                        FireData.Add(new Fire.FireSaveData().Pack(fire));
                    }
                }
                _fireData = FireData.ToArray();
                return this;
            }

            public override FireManager Unpack(FireManager d)
            {
                // Adds to whatever fires already exist. Each fire is placed on the cell looked up
                // from its saved position and registered as that cell's busy object both before
                // and after its saved state is applied.
                foreach (Fire.FireSaveData i in _fireData)
                {
                    Cell c = World.inst.GetCellData(i.pos);
                    Fire f = d.FirePrefab.Create(c.Position, d.FirePrefab.transform.rotation);
                    c.AddBusy(f.GetComponentInChildren<Fire>());
                    i.Unpack(f);
                    c.AddBusy(f);
                }
                return d;
            }
        }
    }
}
