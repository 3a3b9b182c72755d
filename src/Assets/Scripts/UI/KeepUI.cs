/*
 * Shows the description of the next upgrade for the bottom building on the selected cell and
 * handles its upgrade button. A failed upgrade turns the cost text red for half a second, and
 * Update then eases it back to white.
 */
using Assets;
using Assets.Code;
using UnityEngine;
using UnityEngine.UI;

public class KeepUI : MonoBehaviour {
    public Text upgradeDesc;
    public Text upgradeCost;

    private float textColorRestoreDelay;

    // Use this for initialization
    void Start() {
		
	}
	
	// Update is called once per frame
	void Update () {
        Cell c = GameUI.inst.GetCellSelected();
        if (c == null)
            return;

        Building s = c.BottomStructure;
        if (s == null)
            return;

        Upgradeable u = s.GetComponent<Upgradeable>(); 

        if(u != null && !u.IsFullyUpgraded()){
            // level + 1 is the next upgrade; the IsFullyUpgraded check keeps that index in range.
            upgradeDesc.text = u.upgrades[u.level+1].description;

        } else {
            upgradeDesc.text = "???";
        }

        // Unscaled time lets the fade run at the same speed whatever the game's time scale.
        float dt = Time.unscaledDeltaTime;
        textColorRestoreDelay -= dt;
        if(textColorRestoreDelay < 0){
            // Each frame covers dt * 5 of the remaining gap; at 60 fps that is about 8% per frame.
            upgradeCost.color = Color.Lerp(upgradeCost.color, Color.white, dt * 5);
        }

    }

    public void ClickedUpgrade() {
        Cell c = GameUI.inst.GetCellSelected();
        if(c == null)
            return;

        Building s = c.BottomStructure;
        if(s == null)
            return;

        Upgradeable u = GameUI.inst.GetCellSelected().BottomStructure.GetComponent<Upgradeable>();
        if(u == null)
            return;

        if(u.TryUpgrade()){
        } else {
            // Starts the half-second hold before Update begins fading back.
            textColorRestoreDelay = .5f;
            upgradeCost.color = Color.red;
        }
        
    }

}
