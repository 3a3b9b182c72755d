using System.Collections.Generic;
using UnityEngine;

// Puts a wave on every shore: one per side where a water cell meets land, facing the land.
public class WavePlacer : MonoBehaviour
{
    public static WavePlacer inst;
    public GameObject wavePrefab;

    List<GameObject> waves = new List<GameObject>();

    void Awake()
    {
        inst = this;
    }

    public void PlaceWaves()
    {
        foreach (GameObject wave in waves)
            Destroy(wave);
        waves.Clear();
        foreach (Cell cell in World.inst.GetCellsData())
        {
            if (cell.Type != ResourceType.Water)
                continue;
            foreach (Cell n in World.inst.GetNeighborCells(cell))
                if (n != null && n.Type != ResourceType.Water)
                    waves.Add(Instantiate(wavePrefab, (cell.Center + n.Center) * 0.5f, Quaternion.LookRotation(n.Center - cell.Center), transform));
        }
    }
}
