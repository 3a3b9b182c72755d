/*
 * Each frame fills the panel with the chosen villager's name, age, job type, home, sickness and
 * current thought.
 */
using UnityEngine.UI;

// Shows the villager picked with the mouse.
public class PersonUI : UIWindowBase
{
    public Text nameText;
    public Text desc;

    internal Villager villager;

    public void SetSelectedPerson(Villager v)
    {
        villager = v;
    }

    public override void UpdateInternal(float dt)
    {
        // While no villager is set, the texts keep what they last showed.
        if (villager == null)
            return;
        nameText.text = villager.name;
        // Age in whole years is time alive over the length of a year; e.g. 250 over 100 gives 2.
        desc.text = "Age: " + (int)(villager.timeAlive / Weather.inst.TimeInYear())
            + "\nJob: " + (villager.job != null ? villager.job.GetType().Name : "None")
            + "\nHome: " + (villager.Residence != null ? "Yes" : "Homeless")
            + (villager.sick ? "\nSick" : string.Empty)
            + "\n" + villager.textThought;
    }
}
