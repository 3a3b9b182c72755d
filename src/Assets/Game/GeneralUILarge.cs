/*
 * Panel for the army given by SetSelectedArmy. Each frame it shows the general's name, his life
 * rounded up, his status and the soldiers summed over all groups.
 */
using UnityEngine;
using UnityEngine.UI;

// Shows the selected army; its button calls the ready soldiers of every barracks near the general to join it.
public class GeneralUILarge : MonoBehaviour
{
    public Text nameText;
    public Text desc;

    UnitSystem.Army army;

    public void SetSelectedArmy(UnitSystem.Army a)
    {
        army = a;
    }

    void Update()
    {
        // Closes the panel as soon as the army has no general.
        if (army.general == null)
        {
            gameObject.SetActive(false);
            return;
        }
        int soldiers = 0;
        for (int i = 0; i < army.groups.Count; i++)
            soldiers += army.groups.data[i].units.Count;
        nameText.text = army.generalName;
        desc.text = "Life: " + Mathf.CeilToInt(army.generalLife) + "\nSoldiers: " + soldiers + "\n" + army.generalStatus;
    }

    public void OnClickedGatherTroops()
    {
        for (int i = 0; i < Player.inst.Buildings.Count; i++)
        {
            // Every building of the player is checked, and only those with a Barracks are asked to
            // send troops.
            Barracks barracks = Player.inst.Buildings[i].GetComponent<Barracks>();
            if (barracks != null)
                barracks.SendTroopsTo(army);
        }
    }
}
