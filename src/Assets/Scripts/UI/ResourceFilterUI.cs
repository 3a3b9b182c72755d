/*
 * Links six resource toggle buttons to the resource filter of the topmost structure on the
 * selected cell. Any toggle change rebuilds the whole filter from the current button states, one
 * unit for each enabled resource, and assigns it to the building's IResourceFilterable.
 * UpdateForNewSelection goes the other way, setting each button from whether the filter holds a
 * positive amount of its resource. ShouldShow reports whether the selection has such a building.
 */
using Assets.Code;
using Assets.Code.Interface;
using UnityEngine;

public class ResourceFilterUI : MonoBehaviour {
    public ResourceToggleButton WoodToggleButton;
    public ResourceToggleButton StoneToggleButton;
    public ResourceToggleButton CharcoalToggleButton;
    public ResourceToggleButton IronToggleButton;
    public ResourceToggleButton ToolsToggleButton;
    public ResourceToggleButton ArmamentToggleButton;

    // Use this for initialization
    void Start () {
        // All six buttons share one handler, so any change rewrites the full filter from every
        // button's state.
        WoodToggleButton.OnToggle.AddListener(UpdateFilter);
        StoneToggleButton.OnToggle.AddListener(UpdateFilter);
        CharcoalToggleButton.OnToggle.AddListener(UpdateFilter);
        IronToggleButton.OnToggle.AddListener(UpdateFilter);
        ToolsToggleButton.OnToggle.AddListener(UpdateFilter);
        ArmamentToggleButton.OnToggle.AddListener(UpdateFilter);
    }
	
    /// <summary>
    /// Example: with only Wood and Iron on, the filter becomes Tree 1 and IronOre 1, and the other
    /// four resources are absent. Nothing happens without a selected cell or a filterable building.
    /// </summary>
    void UpdateFilter()
    {
        var selected = GameUI.inst.GetCellSelected();
        if (selected == null)
            return;

        Building s = selected.TopMostStructure;
        if (s != null)
        {
            IResourceFilterable filterable = s.GetComponent<IResourceFilterable>();
            if (filterable != null)
            {
                // A new filter is built each time rather than editing the current one, so
                // resources whose buttons are off drop out.
                ResourceAmount newFilter = new ResourceAmount();
                if (WoodToggleButton.State)
                    newFilter.Add(FreeResourceType.Tree, 1);
                if (StoneToggleButton.State)
                    newFilter.Add(FreeResourceType.Stone, 1);
                if (CharcoalToggleButton.State)
                    newFilter.Add(FreeResourceType.Charcoal, 1);
                if (IronToggleButton.State)
                    newFilter.Add(FreeResourceType.IronOre, 1);
                if (ToolsToggleButton.State)
                    newFilter.Add(FreeResourceType.Tools, 1);
                if (ArmamentToggleButton.State)
                    newFilter.Add(FreeResourceType.Armament, 1);

                filterable.ResourceFilter = newFilter;
            }
        }
    }

    public void UpdateForNewSelection()
    {
        var selected = GameUI.inst.GetCellSelected();
        if (selected == null)
            return;

        Building s = selected.TopMostStructure;
        if (s != null)
        {
            IResourceFilterable filterable = s.GetComponent<IResourceFilterable>();
            if (filterable != null)
            {
                ResourceAmount filter = filterable.ResourceFilter;
                // Any amount above zero counts as on, so the 1 written by UpdateFilter reads back
                // as on, and a missing resource reads as off.
                WoodToggleButton.InitTo(filter.Get(FreeResourceType.Tree) > 0);
                StoneToggleButton.InitTo(filter.Get(FreeResourceType.Stone) > 0);
                CharcoalToggleButton.InitTo(filter.Get(FreeResourceType.Charcoal) > 0);
                IronToggleButton.InitTo(filter.Get(FreeResourceType.IronOre) > 0);
                ToolsToggleButton.InitTo(filter.Get(FreeResourceType.Tools) > 0);
                ArmamentToggleButton.InitTo(filter.Get(FreeResourceType.Armament) > 0);
            }
        }
    }

    public bool ShouldShow()
    {
        var selected = GameUI.inst.GetCellSelected();
        if (selected == null)
            return false;

        Building s = selected.TopMostStructure;
        if (s != null)
        {
            IResourceFilterable filterable = s.GetComponent<IResourceFilterable>();
            if (filterable != null)
            {
                return true;
            }
        }

        return false;
    }

}
