/*
 * Keeps a static registry of every started instance, so that CheckCloth can switch all their Cloth
 * components off while time is nearly stopped and back on otherwise. Each instance also hides its
 * renderer until its building is both placed and built.
 */
using System.Collections.Generic;
using UnityEngine;
using Assets.Code;

public class ClothTimescaleFix : MonoBehaviour {
    SkinnedMeshRenderer renderer;
    public Building building;
    Cloth cloth;

    /// <summary>
    /// Instances are added in Start and removed in OnDestroy; CheckCloth only reaches instances
    /// listed here.
    /// </summary>
    static List<ClothTimescaleFix> fixes = new List<ClothTimescaleFix>();

    public static void CheckCloth(){
        // A time scale of 0.01 or lower counts as stopped, so 0 disables cloth and 0.5 enables it.
        if (Time.timeScale <= 0.01f){
            for (int i = 0; i < fixes.Count; i++) {
                fixes[i].cloth.enabled = false;
            }
        } else {
            for (int i = 0; i < fixes.Count; i++) {
                fixes[i].cloth.enabled = true;
            }
        }
    }

	// Use this for initialization
	void Start () {
        cloth = GetComponent<Cloth>();
        renderer = GetComponent<SkinnedMeshRenderer>();
        if (building){
            renderer.enabled = building.IsPlaced() && building.IsBuilt();
        }
        fixes.Add(this);
	}

    void OnDestroy(){
        fixes.Remove(this);
    }
	
	// Update is called once per frame
	void Update () {
        if (building)
        {
            renderer.enabled = building.IsPlaced() && building.IsBuilt();
            if (renderer.enabled){
                // Once the renderer is shown, the component disables itself, so Update stops
                // polling the building.
                this.enabled = false;
            }
        }
	}
}
