/*
 * Holds one tile's state for the rest of the game: ground type, fertility, up to four tree ids,
 * model objects, the buildings stacked on it, and its road and path flags. Structures sit bottom
 * first in OccupyingStructure, with SubStructure beneath them, and the query properties pick the
 * bottom, top or first unbuilt one from those lists. busyObj works as a claim that one holder has
 * on the cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// One grid tile of the world: its ground, trees, stone models and the structures standing on it.
// A cell is also the employer of the clear-cutter job that clears its trees.
public class Cell : IEmployer
{
    [Serializable]
    public class CellSaveData
    {
        public ResourceType type;
        public int amount;
        public int fertile;

        /// <summary>
        /// Saves postGenerationType, not the current Type, so a change made after the last
        /// StorePostGenerationType is not written.
        /// </summary>
        public CellSaveData(Cell c)
        {
            type = c.postGenerationType;
            amount = c.TreeAmount;
            fertile = c.fertile;
        }
    }

    public int x;
    public int z;
    public Vector3 Center;
    public Vector3 Position;
    public ResourceType Type;
    ResourceType postGenerationType;
    public int fertile = 1;
    public int TreeAmount;
    /// <summary>
    /// Four slots, with -1 meaning empty. TreeAmount counts the filled slots as long as only
    /// AddTreeId and RemoveTreeId change them.
    /// </summary>
    public int[] TreeIds = { -1, -1, -1, -1 };
    public List<GameObject> Models;
    public List<Building> OccupyingStructure = new List<Building>();
    public List<Building> SubStructure = new List<Building>();
    public object busyObj;
    public int RoadCoverage;
    public int RoadConnectCoverage;
    public bool buildingAccess;
    public bool pathBlockedForPlayerArmies;
    public bool pathBlockedForVikings;
    public int villagerFootPathCost;
    public int ogreFootPathCost;

    public Cell(int x, int z)
    {
        this.x = x;
        this.z = z;
    }

    public bool Busy { get { return busyObj != null; } }
    public void AddBusy(object o) { busyObj = o; }
    /// <summary>
    /// Only the holder clears the claim, while AddBusy overwrites whoever held it before.
    /// </summary>
    public void RemoveBusy(object o) { if (busyObj == o) busyObj = null; }

    public Building BottomStructure { get { return OccupyingStructure.Count > 0 ? OccupyingStructure[0] : null; } }
    public Building TopStructure { get { return OccupyingStructure.Count > 0 ? OccupyingStructure[OccupyingStructure.Count - 1] : null; } }
    public Building TopSubStructure { get { return SubStructure.Count > 0 ? SubStructure[SubStructure.Count - 1] : null; } }
    /// <summary>
    /// Prefers the top occupying structure and falls back to the top sub-structure when nothing
    /// occupies the cell.
    /// </summary>
    public Building TopMostStructure { get { return OccupyingStructure.Count > 0 ? TopStructure : TopSubStructure; } }
    /// <summary>
    /// Looks at sub-structures first, then occupying ones bottom to top, and returns the first one
    /// not yet built, or null.
    /// </summary>
    public Building LowestConstructingStructure { get { return SubStructure.Concat(OccupyingStructure).FirstOrDefault(b => !b.IsBuilt()); } }

    // the structure that decides what the cell is: the bottom one, else the top sub-structure (a pier)
    Building Structure { get { return OccupyingStructure.Count > 0 ? BottomStructure : TopSubStructure; } }
    /// <summary>
    /// These return 0, or false, when the cell has no structure at all.
    /// </summary>
    public int StructureGetCategoryHash() { return Structure != null ? Structure.categoryHash : 0; }
    public int StructureGetUniqueNameHash() { return Structure != null ? Structure.uniqueNameHash : 0; }
    public bool StructureCompareCategory(string category) { return Structure != null && Structure.CategoryName == category; }
    public bool StructureCompareUniqueName(string uniqueName) { return Structure != null && Structure.UniqueName == uniqueName; }
    /// <summary>
    /// Unlike the ones above, this checks every occupying structure rather than just the deciding
    /// one, and it ignores sub-structures.
    /// </summary>
    public bool StructureCompareUniqueNameAll(int hash) { return OccupyingStructure.Exists(b => b.uniqueNameHash == hash); }
    public bool BottomStructureIs<T>() { return BottomStructure != null && BottomStructure.GetComponent<T>() != null; }
    public bool TopStructureIs<T>() { return TopStructure != null && TopStructure.GetComponent<T>() != null; }
    public int CurrentStackHeight() { return OccupyingStructure.Sum(b => b.StackHeight); }

    // the ground type as generated (or as changed for good), which is what a save keeps
    public void StorePostGenerationType() { postGenerationType = Type; }

    public int FirstTree()
    {
        foreach (int id in TreeIds)
            if (id != -1)
                return id;
        return -1;
    }

    public void AddTreeId(int id)
    {
        // Expects a free slot: with all four filled, IndexOf gives -1 and the write throws.
        TreeIds[Array.IndexOf(TreeIds, -1)] = id;
        TreeAmount++;
    }

    public void RemoveTreeId(int id)
    {
        // The id must be in the cell; otherwise IndexOf gives -1 and the write throws.
        TreeIds[Array.IndexOf(TreeIds, id)] = -1;
        TreeAmount--;
    }

    public void ReplaceTreeIdx(int oldId, int newId)
    {
        // Swaps an id in place without changing TreeAmount, and an id that is not present is
        // ignored.
        int i = Array.IndexOf(TreeIds, oldId);
        if (i >= 0)
            TreeIds[i] = newId;
    }

    public string GetUsedSkill() { return string.Empty; }
    public Vector3 GetPositionForPerson(Villager p) { return Center; }
    public bool IsOpen() { return true; }
    /// <summary>
    /// The clear-cutter works from the cell's center, the same point GetPositionForPerson gives.
    /// </summary>
    public void OnAssigned(Villager p) { p.SetWorkPosition(Center); }
    public void OnUnAssigned() { }
}
