/*
 * Churches join a shared static list on OnBuilt, or on OnFinishedLoad if they load already built,
 * and leave it on OnShutdown. GetChurchAccess scans only that list.
 */
using System.Collections.Generic;
using UnityEngine;

// A church makes the homes within its radius happier.
public class Church : MonoBehaviour
{
    static List<Church> churches = new List<Church>();

    public int radius = 6;
    public int happiness = 10;

    public bool InRadius(Building b)
    {
        return World.inst.IsBuildingTouchingRadius(b, GetComponent<Building>().Center(), radius);
    }

    public int GetHappiness()
    {
        return happiness;
    }

    // 1 where a built church reaches the cell, else 0.
    public static float GetChurchAccess(Cell cell)
    {
        for (int i = 0; i < churches.Count; i++)
        {
            // Returns on the first church that reaches the cell, so overlapping churches still
            // give 1.
            if (World.inst.TileTouchingRadius(cell, churches[i].GetComponent<Building>().Center(), churches[i].radius))
                return 1;
        }
        return 0;
    }

    void OnBuilt()
    {
        churches.Add(this);
    }

    void OnFinishedLoad()
    {
        if (GetComponent<Building>().IsBuilt())
            churches.Add(this);
    }

    void OnShutdown()
    {
        churches.Remove(this);
    }
}
