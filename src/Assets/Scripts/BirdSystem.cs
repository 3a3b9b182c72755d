/*
 * Spawns numBirds copies of a bird prefab, scatters them over the world grid and steps each bird
 * every frame. Each bird receives the whole flock and this component, so it can read its
 * neighbours and the shared tuning fields such as radii, weights and speed limits. The Birds
 * setting is polled every frame to show or hide the flock.
 */
using UnityEngine;

public class BirdSystem : MonoBehaviour
{
    public GameObject BirdPrefab;
    private Bird[] birds;
    public Transform Bounds;
    public float drag = 1;
    public float attractRadius = 15;
    public float attract = 1;
    public float repelRadius = 5;
    public float repel = 2;
    public float alignRadius = 10;
    public float align = 1;
    public float maxSpeed = 5;
    public float rotDrag = 10;
    public float rotAlign = 10;
    public float unroll = 1f;
    public int numBirds = 10;
    private bool birdsOn = true;
    void Start()
    {
        birds = new Bird[numBirds];
        for (int i = 0; i < numBirds; ++i)
        {
            GameObject birdObj = Instantiate(BirdPrefab);
            birds[i] = birdObj.GetComponent<Bird>();
        }
        // The prefab is deactivated only after all clones exist, so the clones keep their active
        // state.
        BirdPrefab.SetActive(false);
        Reset();
    }


    public void Reset()
    {
        for (int i = 0; i < numBirds; ++i)
        {
            birds[i].SetPosition(new Vector3(Random.Range(0, World.inst.GridWidth), 1, Random.Range(0, World.inst.GridHeight)));
            birds[i].Reset();
        }
    }


    void Update()
    {
        if (birdsOn != Assets.Settings.inst.Birds)
        {
            birdsOn = Assets.Settings.inst.Birds;
            for (int i = 0; i < numBirds; ++i)
            {
                birds[i].gameObject.SetActive(birdsOn);
            }
        }
        if (!birdsOn)
            return;
        float deltaTime = Time.deltaTime;
        // A hitch such as a 0.5 s frame is integrated as one 0.1 s step, and the 0.001 s floor
        // keeps dt above zero.
        deltaTime = Mathf.Clamp(deltaTime, 0.001f, 0.1f);
        for (int i = 0; i < numBirds; ++i)
        {
            birds[i].UpdateBird(deltaTime, birds, this, Bounds);
        }
    }
}
