using UnityEngine;
using DG.Tweening;

public class EffectsMan : MonoBehaviour
{
    public OneOffEffect BuildEffect; // when finish
    public OneOffEffect WallHitEffect; // all the time
    public OneOffEffect GroundImpactEffect; //maybe - walls?
    public OneOffEffect LightingStrikeEffect;
    public OneOffEffect BuildingCollapseExplode;

    public OneOffEffect BuildPuff;      // small dust puff by the feet of the staircase
    public OneOffEffect RemoveStonePoof;
    public OneOffEffect UnitAdd;

    public static EffectsMan inst;


    void Awake()
    {
        // Other scripts reach the effect prefabs through inst, which stays null until this Awake
        // runs.
        inst = this;
    }



    // Use this for initialization
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {

    }
}
