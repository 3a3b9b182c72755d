/*
 * Drives the tools and weapons toggle panel for whichever blacksmith sits on the selected cell.
 * Button changes are written onto that building, UpdateForNewSelection loads the building's
 * settings back into the buttons, and ShouldShow tells whether the panel applies to the current
 * selection.
 */
using UnityEngine;
using UnityEngine.UI;
using Assets.Code;

public class BlacksmithFilterUI : MonoBehaviour
{
    public ResourceToggleButton ToolToggleButton;
    public ResourceToggleButton WeaponToggleButton;

    // Use this for initialization
    void Start()
    {
        // Any change to either button pushes both states to the selected blacksmith. Setting a
        // button's State in code fires this too.
        ToolToggleButton.OnToggle.AddListener(UpdateFilter);
        WeaponToggleButton.OnToggle.AddListener(UpdateFilter);
    }

    void UpdateFilter()
    {
        Cell c = GameUI.inst.GetCellSelected();
        if (c == null)
        {
            return;
        }

        // Only the top-most structure on the selected cell is checked for a Blacksmith. Other
        // selections are ignored.
        Building building = c.TopMostStructure;

        if (building != null)
        {
            Blacksmith smith = building.GetComponent<Blacksmith>();

            if (smith != null)
            {
                smith.MakeTools = ToolToggleButton.State;
                smith.MakeWeapons = WeaponToggleButton.State;
            }
        }
    }

    public void UpdateForNewSelection()
    {
        Cell c = GameUI.inst.GetCellSelected();
        if (c == null)
        {
            return;
        }

        Building building = c.TopMostStructure;

        if (building != null)
        {
            Blacksmith smith = building.GetComponent<Blacksmith>();

            if (smith != null)
            {
                // InitTo updates the buttons without firing OnToggle, so loading a building's
                // settings does not write them straight back to it.
                ToolToggleButton.InitTo(smith.MakeTools);
                WeaponToggleButton.InitTo(smith.MakeWeapons);
            }
        }
    }

    /// <summary>
    /// True only when a cell is selected and its top-most structure has a Blacksmith component.
    /// </summary>
    public bool ShouldShow()
    {
        Cell selection = GameUI.inst.GetCellSelected();
        if (selection == null) return false;

        Building cellStructure = selection.TopMostStructure;

        if (cellStructure != null)
        {
            Blacksmith smith = cellStructure.GetComponent<Blacksmith>();

            if (smith != null)
            {
                return true;
            }
        }

        return false;
    }
}
