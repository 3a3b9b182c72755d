/*
 * Ties three toggle buttons to Player's tool-use flags in both directions. Awake subscribes each
 * toggle so that a change copies its State into the matching flag, and SetTogglesFromPlayerData
 * copies the flags back into the buttons.
 */
using UnityEngine;

// Toggles whether quarries, foresters and mines may use tools.
public class ToolInfo : MonoBehaviour
{
    public static ToolInfo inst;
    public ResourceToggleButton quarryToggle;
    public ResourceToggleButton foresterToggle;
    public ResourceToggleButton mineToggle;

    void Awake()
    {
        inst = this;
        // Player.inst is read when a toggle fires, not here.
        quarryToggle.OnToggle.AddListener(() => Player.inst.quarriesCanUseTools = quarryToggle.State);
        foresterToggle.OnToggle.AddListener(() => Player.inst.forestersCanUseTools = foresterToggle.State);
        mineToggle.OnToggle.AddListener(() => Player.inst.minesCanUseTools = mineToggle.State);
    }

    public void SetTogglesFromPlayerData()
    {
        quarryToggle.InitTo(Player.inst.quarriesCanUseTools);
        foresterToggle.InitTo(Player.inst.forestersCanUseTools);
        mineToggle.InitTo(Player.inst.minesCanUseTools);
    }
}
