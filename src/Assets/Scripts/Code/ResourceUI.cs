/*
 * Refreshes the resource counters from Player.inst every frame and slides the panel in once. When
 * a cost can't be met, it briefly turns the wood, stone, food or gold text red, then fades it back
 * to white.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Assets.Code;
using System.Linq;

public class ResourceUI : MonoBehaviour
{
    public TextMeshProUGUI woodTextUI;
    public TextMeshProUGUI stoneTextUI;
    public TextMeshProUGUI foodTextUI;
    public TextMeshProUGUI goldTextUI;
    public TextMeshProUGUI charcoalTextUI;
    public TextMeshProUGUI ironTextUI;
    public TextMeshProUGUI toolsTextUI;
    public TextMeshProUGUI armamentTextUI;
    SlideAnim animator;
    private bool Visible;
    /// <summary>
    /// Seconds left before flashed text starts fading back; FlashResourcesUIRed sets it.
    /// </summary>
    float resourceTextColorRestoreDelay;

    // Use this for initialization
    void Start()
    {
        animator = GetComponent<SlideAnim>();
    }
    
    void Update()
    {
        // Unscaled time keeps the fade running while the game is paused.
        var dt = Time.unscaledDeltaTime;

        // visible is always true and Visible starts false, so the slide toward B plays once on the
        // first Update and never again.
        bool visible = true;
        if (visible != Visible)
        {
            Visible = visible;
            animator.Play(Visible ? SlideAnim.PlayMode.TowardsB : SlideAnim.PlayMode.TowardsA);
        }

        woodTextUI.SetText("{0}", Player.inst.Resources.Get(FreeResourceType.Tree));
        stoneTextUI.SetText("{0}", Player.inst.Resources.Get(FreeResourceType.Stone));
        goldTextUI.SetText("{0}/{1}", Player.inst.Resources.Get(FreeResourceType.Gold), Player.inst.MaxGoldStorage);
        // The food shown is capped at MaxFoodStorage: 130 wheat with storage 100 reads 100/100.
        foodTextUI.SetText("{0}/{1}", Mathf.Min(Player.inst.Resources.Get(FreeResourceType.Wheat), Player.inst.MaxFoodStorage), Player.inst.MaxFoodStorage);
        charcoalTextUI.SetText("{0}", Player.inst.Resources.Get(FreeResourceType.Charcoal));
        ironTextUI.SetText("{0}", Player.inst.Resources.Get(FreeResourceType.IronOre));
        toolsTextUI.SetText("{0}", Player.inst.Resources.Get(FreeResourceType.Tools));
        armamentTextUI.SetText("{0}", Player.inst.Resources.Get(FreeResourceType.Armament));

        resourceTextColorRestoreDelay -= dt;
        // Fades by dt*5 per frame, and only for the four counters that can flash.
        if (resourceTextColorRestoreDelay < 0)
        {
            woodTextUI.color = Color.Lerp(woodTextUI.color, Color.white, dt * 5);
            stoneTextUI.color = Color.Lerp(stoneTextUI.color, Color.white, dt * 5);
            foodTextUI.color = Color.Lerp(foodTextUI.color, Color.white, dt * 5);
            goldTextUI.color = Color.Lerp(goldTextUI.color, Color.white, dt * 5);
        }
    }
    
    public void FlashResourcesUIRed(ResourceAmount R)
    {
        // Each of the four counters turns red where the player holds less than R asks, for example
        // 10 wood against a cost of 15. The 0.5 s delay restarts on every call.
        resourceTextColorRestoreDelay = .5f;
        Player p = Player.inst;
        if (p.Resources.Get(FreeResourceType.Wheat) < R.Get(FreeResourceType.Wheat))
        {
            foodTextUI.color = Color.red;
        }
        if (p.Resources.Get(FreeResourceType.Tree) < R.Get(FreeResourceType.Tree))
        {
            woodTextUI.color = Color.red;
        }
        if (p.Resources.Get(FreeResourceType.Stone) < R.Get(FreeResourceType.Stone))
        {
            stoneTextUI.color = Color.red;
        }
        if (p.Resources.Get(FreeResourceType.Gold) < R.Get(FreeResourceType.Gold))
        {
            goldTextUI.color = Color.red;
        }
    }
}
