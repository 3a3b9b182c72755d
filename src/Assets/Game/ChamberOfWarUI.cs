/*
 * Panel logic for a chamber of war. UpdateForNewSelection keeps the ChamberOfWar of the selected
 * cell's topmost structure, and ShouldShow checks that one is there. Both train buttons go through
 * Train with that hero's cost, and Update redraws the progress and both costs each frame.
 */
using Assets.Code;
using Assets.Interface;
using UnityEngine;
using UnityEngine.UI;

// The selected chamber of war: pays for a hero and trains him into a free slot.
public class ChamberOfWarUI : MonoBehaviour
{
    public Text status;
    public Text swordCost;
    public Text arrowCost;

    ChamberOfWar selected;

    public void UpdateForNewSelection()
    {
        Cell cell = GameUI.inst.GetCellSelected();
        if (cell != null && cell.TopMostStructure != null)
            selected = cell.TopMostStructure.GetComponent<ChamberOfWar>();
    }

    public bool ShouldShow()
    {
        Cell cell = GameUI.inst.GetCellSelected();
        return cell != null && cell.TopMostStructure != null && cell.TopMostStructure.GetComponent<ChamberOfWar>() != null;
    }

    public void OnTrainSwordHero()
    {
        Train(selected.swordHeroCost);
    }

    public void OnTrainArrowHero()
    {
        Train(selected.arrowHeroCost);
    }

    void Train(ResourceAmount cost)
    {
        // Index of the first empty hero slot, or -1 when every slot is taken.
        int idx = System.Array.IndexOf(selected.heros, null);
        ResourceAmount rest = cost - ResourceAmount.Make(FreeResourceType.Gold, cost.Gold); // armament or tools, from a store that holds them
        IResourceStorage store = Player.inst.ResourceStorage.Find(s => s.HasResources(rest));
        // TrySubtract is the last check, so the player is charged only when no training is
        // running, a free slot has a spawn point and a store holds the rest.
        if (!selected.training && idx >= 0 && idx < selected.spawnPoints.Length && store != null && Player.inst.Resources.TrySubtract(cost))
        {
            store.Remove(rest);
            selected.TrainHero(idx);
        }
    }

    void Update()
    {
        // trainPercent runs from 0 to 1; e.g. 0.456 shows 45%.
        status.text = selected.training ? "Training hero: " + Mathf.FloorToInt(selected.trainPercent * 100) + "%" : "Ready to train a hero";
        swordCost.text = selected.swordHeroCost.ToString(" ");
        arrowCost.text = selected.arrowHeroCost.ToString(" ");
    }
}
