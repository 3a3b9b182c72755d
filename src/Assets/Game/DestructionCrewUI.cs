/*
 * Panel logic for a destruction crew. UpdateForNewSelection keeps the crew of the selected cell's
 * topmost structure, ShouldShow checks that one is there, and Update refreshes the title each
 * frame.
 */
using UnityEngine;
using UnityEngine.UI;

// The selected destruction crew: its button blows up the rock it stands on.
public class DestructionCrewUI : MonoBehaviour
{
    public Text title;

    DestructionCrew selected;

    public void UpdateForNewSelection()
    {
        Cell cell = GameUI.inst.GetCellSelected();
        if (cell != null && cell.TopMostStructure != null)
            selected = cell.TopMostStructure.GetComponent<DestructionCrew>();
    }

    public bool ShouldShow()
    {
        Cell cell = GameUI.inst.GetCellSelected();
        return cell != null && cell.TopMostStructure != null && cell.TopMostStructure.GetComponent<DestructionCrew>() != null;
    }

    void Update()
    {
        title.text = selected.GetTitle();
    }

    public void OnClickedStartDemo()
    {
        selected.StartDemo();
        // Hides the panel once the demolition has started.
        gameObject.SetActive(false);
    }
}
