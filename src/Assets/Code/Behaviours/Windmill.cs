/*
 * Runs a windmill building's visuals and area: each tick it shows the blades once the Building on
 * the same object is built, and spins them while it is open. It also tests and paints the ring of
 * neighbor cells around its own cell as its zone. The Building is looked up in Start, so Tick,
 * InZone and DrawOverlay depend on Start having run. InZone and DrawOverlay share one scratch
 * array that World refills on each call.
 */
using UnityEngine;
using System;
using Assets.Code;
using Assets.Code.Interface;

using Random = UnityEngine.Random;

public class Windmill:Tickable, IOverlayUser {

    public Transform blades;

    Building b;
    public float radius = 1.5f;
    /// <summary>
    /// Reused eight-slot buffer for the extended neighbor query, so zone checks allocate nothing;
    /// DrawOverlay treats null slots as empty.
    /// </summary>
    Cell[] scratchNeighbors = new Cell[8];

    Color overlayColor = new Color(0.3f, 0.3f, 1, 0.2f);

    void Start() {
        b = GetComponent<Building>();
    }

    void OnInit() {
        // Blades stay hidden until built, when Tick and OnBuilt turn them on. Needs at least four
        // child blade meshes.
        blades.gameObject.SetActive(false);

        blades.GetChild(0).GetComponent<MeshRenderer>().material = World.inst.uniMaterial;
        blades.GetChild(1).GetComponent<MeshRenderer>().material = World.inst.uniMaterial;
        blades.GetChild(2).GetComponent<MeshRenderer>().material = World.inst.uniMaterial;
        blades.GetChild(3).GetComponent<MeshRenderer>().material = World.inst.uniMaterial;
    }

    public override void Tick(float dt) {
        base.Tick(dt);
        if (b != null) {
            blades.gameObject.SetActive(b.IsBuilt());
            if (b.IsOpen()) {
                // Spins about the local x axis at 30 degrees per second of tick time, so a 0.5 s
                // tick turns the blades 15 degrees.
                blades.Rotate(dt * -30, 0, 0);
            }
        }
    }

    void OnBuilt() {
        blades.gameObject.SetActive(true);
    }

    public bool InZone(Cell c) {
        World.inst.GetNeighborCellsExtended(b.GetCell(), ref scratchNeighbors);
        // Linear scan over the refilled slots that returns on the first match.
        for (int i = 0; i < scratchNeighbors.Length; i++) {
            if (scratchNeighbors[i] == c) {
                return true;
            }
        }
        return false;
    }

    public bool OverlayWhenPlacing {
        get { return true; }
    }

    public bool OverlayWhenSelected {
        get { return true; }
    }

    public void DrawOverlay() {
        Cell current = b.GetCell();
        // Clears before painting so an earlier overlay does not linger; the textures are uploaded
        // only after every pixel is set.
        TerrainGen.inst.ClearOverlay(false);

        TerrainGen.inst.SetOverlayPixelColor((int) current.Center.x, (int) current.Center.z, overlayColor);
        World.inst.GetNeighborCellsExtended(current, ref scratchNeighbors);
        for (int i = 0; i < scratchNeighbors.Length; i++) {
            if (scratchNeighbors[i] == null)
                continue;
            int x = (int) scratchNeighbors[i].Center.x;
            int z = (int) scratchNeighbors[i].Center.z;
            TerrainGen.inst.SetOverlayPixelColor(x, z, overlayColor);
        }

        TerrainGen.inst.UpdateOverlayTextures();
        TerrainGen.inst.FadeOverlay(1);
    }
}
