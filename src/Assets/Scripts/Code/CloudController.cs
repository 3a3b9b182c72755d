/*
 * Simulates a 50×50 grid of cloud puffs on a background thread and draws them as one combined
 * mesh. Start spawns a model per cell, merges the models into a single mesh and launches
 * TickClouds. TickClouds loops with 1 ms sleeps, growing or shrinking each cell's scale toward a
 * Perlin-noise target, drifting cells toward larger neighbours, and thinning cells around the
 * camera focus, the mouse and the selected cell. Update runs on the main thread: it advances
 * totalTime, finds those three points on the cloud plane and copies the per-cell data into the
 * combined mesh's tangents. Both threads share data, totalTime, stormAlpha and the three hole
 * positions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Assets.Code;
using System.Linq;
using System.Threading;
using Assets;

public class CloudSystem : MonoBehaviour
{
    public GameObject cloudModel;
    int width = 50, depth = 50;
    GameObject[] models;
    /// <summary>
    /// For each cell, x is the current puff scale. y and w start as the cell's world x and z, and
    /// TickClouds then rewrites them as drift offsets clamped to ±0.5. z keeps the world y.
    /// </summary>
    Vector4[] data;
    /// <summary>
    /// A random value from 0 to 1 per cell; TickClouds scales it by FreqChaos so neighbouring cells
    /// sample the noise at slightly different frequencies.
    /// </summary>
    float[] frequencies;

    public static CloudSystem inst;

    [Range(0, 1)]
    public float threshold1 = 0.5f;
    [Range(0, 1)]
    public float stormThreshold1 = 0.2f;
    [Range(0, 1)]
    public float threshold2 = 0.625f;
    public float size2 = 2;
    public float stormSize2 = 3;
    public float BaseFreq = 6;
    [Range(0, 1)]
    public float FreqChaos = .3f;
    public float MaskFrequencyDiv = 2;
    public float stormScaleSpeed = 1.5f;

    float cloudHeight = 7;
    Thread UpdateThread;

    public float timeScale = 0.4f;

    /// <summary>
    /// Maps Cam.inst.dist to the radius, in grid cells, of the hole punched around the camera focus
    /// point.
    /// </summary>
    public AnimationCurve CamFadeRadiusToCamZoomDist;

    DateTime LastTime;
    int frameCheck;

    public float ScaleInSpeed = 4, ScaleOutSpeed = 4;

    /// <summary>
    /// Cells are laid out x-major: cell (2, 3) with depth 50 maps to 2*50+3 = 103. Callers must
    /// keep x and z in range.
    /// </summary>
    int index(int x, int z){
        return x * depth + z;
    }
    void Start(){
        inst = this;
        models = new GameObject[width*depth];
        data = new Vector4[models.Length];
        frequencies = new float[models.Length];
        for (int x = 0; x < width; x++)
        {
            for (int z = 0; z < depth; z++)
            {
                int i = index(x, z);
                GameObject m = Instantiate(cloudModel);
                m.transform.SetParent(transform);
                models[i] = m; 
                data[i].x = 0;
                // Offsets by half a unit so each puff sits at the centre of its grid square; cell
                // (0,0) lands at the object's position plus (0.5, 0.5, 0.5).
                Vector3 pos = new Vector3(x, 0, z) 
                    + transform.position 
                    + new Vector3(.5f,.5f,.5f);
                data[i].y = pos.x;
                data[i].z = pos.y;
                data[i].w = pos.z;
                frequencies[i] = UnityEngine.Random.value;
                m.transform.position = pos;

                m.transform.localScale = new Vector3(.5f, .5f, .5f);
                
            }
        }
        // Must run after every model exists, because it merges all child mesh filters and then
        // hides them.
        SetupCombineMeshes();

        LastTime = DateTime.Now;
        UpdateThread = new Thread(TickClouds);
        // Runs as a background thread so it does not keep the process alive; it exits when
        // OnDestroy nulls UpdateThread.
        UpdateThread.IsBackground = true;
        UpdateThread.Start();
    }

    void TickClouds(){
        while (UpdateThread != null){
            if (Settings.inst.ShowClouds){
                frameCheck += 1;

                // Real elapsed seconds since the previous pass, measured with the wall clock
                // rather than Unity's frame time.
                float dt = (float)(DateTime.Now - LastTime).TotalMilliseconds / 1000;
                LastTime = DateTime.Now;

                float lerpTime = dt * 0.35f;
                float MAX = 0.5f;

                // stormAlpha 0 gives the calm value and 1 the storm value; with size2 2 and
                // stormSize2 3, alpha 0.5 gives a size of 2.5.
                float size = Mathf.Lerp(size2, stormSize2, stormAlpha);
                

                float scaleSpeedScaler = Mathf.Lerp(1, stormScaleSpeed, stormAlpha);
                float scaleDtOut = dt * ScaleOutSpeed * scaleSpeedScaler;
                float scaleDtIn = dt * ScaleInSpeed * scaleSpeedScaler;

                // Update advances totalTime on the main thread, so the noise field scrolls with
                // game time scaled by timeScale, while this loop may run many times per frame.
                float ht = totalTime * 0.5f, it = totalTime;
                float baseFreq = BaseFreq + stormAlpha * 1;
                float threshold = Mathf.Lerp(threshold1, stormThreshold1, stormAlpha);
                
                

                int cellIndex = 0;

                for (int x = 0; x < width; x++){
                    float xPerc = ((float)x / (float)width);
                     
                    for (int z = 0; z < depth; z++)
                    {
                        float rad = baseFreq + frequencies[cellIndex] * FreqChaos;
                        
                        float zPerc = ((float)z / (float)depth);
                        // The first sample decides the puff height. The second is taken at a
                        // frequency divided by MaskFrequencyDiv and masks out broad regions, so
                        // the clouds form patches.
                        float p = Mathf.PerlinNoise(ht + xPerc * rad, it + zPerc * rad);
                        float maskVal = Mathf.PerlinNoise(ht + xPerc * rad / MaskFrequencyDiv, it + zPerc * rad / MaskFrequencyDiv);
                        float newVal = 0;
                        // A cell is on only when the detail noise beats the threshold and the mask
                        // is above 0.5. Its target is then size*p, for example 2 * 0.7 = 1.4;
                        // otherwise the target is 0.
                        if (p > threshold && maskVal > .5f)
                        {
                            newVal = size * p;
                        }
                        float xx = x;
                        float zz = z;
                        float oldVal = data[cellIndex].x;
                        // Moves toward the target by at most one step without overshooting. With
                        // old 0.2, target 1.4 and scaleDtIn 0.064, the result is 0.264. With old
                        // 1.0 and target 0, the value shrinks by scaleDtOut but never below 0.
                        if (oldVal > newVal){
                            oldVal -= scaleDtOut;
                            data[cellIndex].x = Mathf.Max(newVal, oldVal);
                        } else {
                            oldVal += scaleDtIn;
                            data[cellIndex].x = Mathf.Min(newVal, oldVal);
                        }
                        float moveX = 0, moveZ = 0;
                        // Only mid-sized visible puffs drift; empty cells and cells at 1.25 or
                        // above keep a zero move target.
                        if (data[cellIndex].x > .001f && data[cellIndex].x < 1.25f){

                        float smallestX = 0;
                        float smallestZ = 0;
                        float smallestVal = oldVal;
                        int smallestIndex = -1;
                        // Scans the 3×3 block including the cell itself and keeps the neighbour
                        // with the largest scale above oldVal. The index is computed before the
                        // bounds test but only used once the test passes.
                        for (int i = -1; i < 2; i++){
                            for (int j = -1; j < 2; j++){
                                int nI = index(i + x, j + z);
                                if (i + x >= 0 && i + x < width && j + z >= 0 && j + z < depth){
                                    if (data[nI].x > smallestVal){
                                        smallestIndex = nI;
                                        smallestVal = data[nI].x;
                                        smallestX = i + x;
                                        smallestZ = j + z;
                                    }
                                }
                            }
                        }

                        // The move target is the unit step (-1, 0 or 1 per axis) toward that
                        // larger neighbour.
                        if (smallestIndex != -1){
                            moveX = smallestX - xx;
                            moveZ = smallestZ - zz;
                        }

                        }
                        
                        // Eases the stored offset toward the move target by dt*0.35 per pass, then
                        // clamps each axis to ±0.5.
                        float newX = data[cellIndex].y + (moveX - data[cellIndex].y) * lerpTime;
                        float newZ = data[cellIndex].w + (moveZ - data[cellIndex].w) * lerpTime;

                        if (newX > MAX) newX = MAX;
                        if (newX < -MAX) newX = -MAX;
                        if (newZ > MAX) newZ = MAX;
                        if (newZ < -MAX) newZ = -MAX;

                        data[cellIndex].y = newX;
                        data[cellIndex].w = newZ;

                        // cellIndex advances in the same x-major order as index(x, z).
                        cellIndex += 1;
                    }
                }
                float rt = 0;
                // Outside playing mode rt stays 0, so the camera hole is empty and the mouse and
                // selection holes fall back to radii of 4 and 6.
                if (GameState.inst.playingMode == GameState.inst.CurrMode){
                    rt = CamFadeRadiusToCamZoomDist.Evaluate(Cam.inst.dist);
                }
                PunchHoleAndRadius(camPos, rt, scaleDtOut);
                PunchHoleAndRadius(mousePos, Mathf.Max(4, rt * 1.2f), scaleDtOut);
                PunchHoleAndRadius(selectedObjPos, Mathf.Max(6, rt * 1.2f), scaleDtOut);
            }
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Converts pos to grid coordinates by scaling by 4/3 and subtracting the cached object x and
    /// z, then shrinks each cell whose coordinates lie inside the circle.
    /// </summary>
    private void PunchHoleAndRadius(Vector3 pos, float radius, float scaleOutDt){
        float hexToWorld = 4.0f / 3.0f;
        float locXHex = pos.x * hexToWorld - locX;
        float locZHex = pos.z * hexToWorld - locZ;
        // Bounds are clamped to the grid, so a hole partly or wholly off the grid touches only
        // valid cells, or none.
        int startX = Mathf.Clamp((int)(locXHex - radius), 0, width);
        int endX = Mathf.Clamp((int)(locXHex + radius), 0, width);
        int startZ = Mathf.Clamp((int)(locZHex - radius), 0, depth);
        int endZ = Mathf.Clamp((int)(locZHex + radius), 0, depth);

        float distConst = radius * radius;
        for (int x = startX; x < endX; x++){
            for (int z = startZ; z < endZ; z++){
                int cellIndex = index(x, z);
                // The squared-distance test avoids a square root; radius 4 gives distConst 16.
                if ((locXHex - x) * (locXHex - x) + (locZHex - z) * (locZHex - z) < distConst){
                    float val = data[cellIndex].x;
                    if (val > 0){
                        // Shrinks three times faster than the normal fade-out and never below 0;
                        // cells already at 0 are skipped.
                        val -= scaleOutDt * 3;
                        data[cellIndex].x = Mathf.Max(0, val);
                    }
                }
            }
        }
    }

    void SetupCombineMeshes(){
        // Creates a cylinder primitive to host the combined mesh; CombineMeshes replaces the
        // cylinder's own mesh.
        if (!Cloud1){
            Cloud1 = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        }

        List<MeshFilter> filters = new List<MeshFilter>();
        GetComponentsInChildren(filters);
        combine = new CombineInstance[filters.Count];
        for (int i = 0; i < combine.Length; i++){
            // Bakes each child's world transform into the combined mesh, then deactivates the
            // child so only Cloud1 draws the puffs.
            combine[i].mesh = filters[i].sharedMesh;   
            combine[i].transform = filters[i].transform.localToWorldMatrix;
            filters[i].gameObject.SetActive(false);
        }

        // Merges everything into a single submesh; MarkDynamic suits tangents that are rewritten
        // every frame.
        Cloud1.GetComponent<MeshFilter>().mesh.CombineMeshes(combine, true, true);
        Cloud1.GetComponent<MeshFilter>().mesh.MarkDynamic();
        // Copies material and shadow settings from this object's own MeshRenderer, which must
        // exist.
        Cloud1.GetComponent<MeshRenderer>().sharedMaterial = GetComponent<MeshRenderer>().sharedMaterial;
        Cloud1.GetComponent<MeshRenderer>().receiveShadows = GetComponent<MeshRenderer>().receiveShadows;
        Cloud1.GetComponent<MeshRenderer>().shadowCastingMode = GetComponent<MeshRenderer>().shadowCastingMode;

        // Reserves 24 vertices per combined mesh; CopyTexCoords treats each puff mesh as
        // contributing exactly that many vertices, in filter order.
        texCoords = new Vector4[combine.Length * 24];
    }

    void CopyTexCoords(){
        // Every vertex of block j receives data[j], so the shader sees the same per-cell scale and
        // offsets across the whole puff. Block order pairs with data only if the filters came back
        // in creation order.
        for (int i = 0; i < texCoords.Length; i += 24){
            int j = i / 24;
            texCoords[i] = data[j];
            texCoords[i + 1] = data[j];
            texCoords[i + 2] = data[j];
            texCoords[i + 3] = data[j];
            texCoords[i + 4] = data[j];
            texCoords[i + 5] = data[j];
            texCoords[i + 6] = data[j];
            texCoords[i + 7] = data[j];
            texCoords[i + 8] = data[j];
            texCoords[i + 9] = data[j];
            texCoords[i + 10] = data[j];
            texCoords[i + 11] = data[j];
            texCoords[i + 12] = data[j];
            texCoords[i + 13] = data[j];
            texCoords[i + 14] = data[j];
            texCoords[i + 15] = data[j];
            texCoords[i + 16] = data[j];
            texCoords[i + 17] = data[j];
            texCoords[i + 18] = data[j];
            texCoords[i + 19] = data[j];
            texCoords[i + 20] = data[j];
            texCoords[i + 21] = data[j];
            texCoords[i + 22] = data[j];
            texCoords[i + 23] = data[j];
        }
        Cloud1.GetComponent<MeshFilter>().mesh.tangents = texCoords;
    }

    float locX, locZ;

    void Update(){
        
        // Cached here on the main thread for PunchHoleAndRadius, which runs on the background
        // thread.
        locX = transform.position.x;
        locZ = transform.position.z;

        // Blends the colours between the calm and rain sets by stormAlpha every frame.
        Cloud1.GetComponent<MeshRenderer>().material.SetVector("_Emission", Color.Lerp(CloudColor, RainCloudColor, stormAlpha));
        
        Cloud1.GetComponent<MeshRenderer>().material.SetColor("_Color", Color.Lerp(CloudEmission, RainCloudEmission, stormAlpha));
        
        Cloud1.GetComponent<MeshRenderer>().material.SetVector("_BottomEmission", Color.Lerp(BottomCloudColor, BottomRainCloudColor, stormAlpha));
        
        Cloud1.GetComponent<MeshRenderer>().material.SetColor("_BottomColor", Color.Lerp(BottomCloudEmission, BottomRainCloudEmission, stormAlpha));
        
        float dt = Time.deltaTime * timeScale;
        totalTime += dt;
        // Skipped while clouds are hidden, matching the background loop, which also idles then.
        if (Settings.inst.ShowClouds)
            CopyTexCoords();

        Ray ray = new Ray(Cam.inst.transform.position, Cam.inst.GetDirection());
        
        // A horizontal plane cloudHeight above this object, where all three hole centres are
        // found.
        Plane plane = new Plane(new Vector3(0, 1, 0), transform.position + new Vector3(0, cloudHeight, 0));
        float raydist;

        // The Raycast result is ignored, so a ray parallel to or pointing away from the plane
        // still yields a point from whatever distance it reports.
        plane.Raycast(ray, out raydist);
        camPos = ray.GetPoint(raydist);

        Ray ray2 = Camera.main.ScreenPointToRay(Input.mousePosition);;

        plane = new Plane(new Vector3(0, 1, 0), transform.position + new Vector3(0, cloudHeight, 0));

        float raydist2;

        plane.Raycast(ray2, out raydist2);
        mousePos = ray2.GetPoint(raydist2);

        if (GameUI.inst.GetCellSelected() != null){
            // Casts from the selected cell's centre back against the camera direction to find
            // where the cell appears on the cloud layer. With nothing selected, selectedObjPos
            // keeps its last value.
            Ray ray3 = new Ray(GameUI.inst.GetCellSelected().Center, -Cam.inst.GetDirection());

            plane = new Plane(new Vector3(0, 1, 0), transform.position + new Vector3(0, cloudHeight, 0));

            float raydist3;

            plane.Raycast(ray3, out raydist3);
            selectedObjPos = ray3.GetPoint(raydist3);
        }

        Cloud1.SetActive(Settings.inst.ShowClouds);
    }

    Vector3 camPos;
    Vector3 mousePos;
    Vector3 selectedObjPos;
    CombineInstance[] combine;
    GameObject Cloud1;
    Vector4[] texCoords;

    float totalTime = 0;

    public Color CloudColor, CloudEmission, RainCloudColor, RainCloudEmission;
    public Color BottomCloudColor, BottomCloudEmission, BottomRainCloudColor, BottomRainCloudEmission;

    public float stormAlpha;

    void OnDestroy(){
        // Ends the TickClouds loop at its next check.
        UpdateThread = null;
    }
}
