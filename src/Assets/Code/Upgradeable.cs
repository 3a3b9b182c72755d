/*
 * Tracks a building's upgrade level as an index into upgrades, showing that level's model and
 * sending UpgradeTo to the object's components whenever the level changes.
 */
using UnityEngine;

public class Upgradeable : MonoBehaviour
{
    public int level;
    public Upgrade[] upgrades;

    public void OnInit()
    {
        level = 0;
    }

    internal bool TryUpgrade()
    {
        if (IsFullyUpgraded()) return false;
        base.SendMessage("UpgradeTo", level + 1, SendMessageOptions.DontRequireReceiver);
        // The animation gets the outgoing level's model, and the next model is switched on before
        // the level is raised.
        base.StartCoroutine(base.GetComponent<Building>().AnimateUpgrade(
            6f, upgrades[level].model));
        this.upgrades[this.level + 1].model.SetActive(true);
        this.level++;
        return true;
    }

    [System.Serializable]
    public class UpgradeableSaveData : SaveClass<Upgradeable, UpgradeableSaveData>
    {
        public override Upgradeable.UpgradeableSaveData Pack(Upgradeable obj)
        {
            this.level = obj.level;
            return this;
        }

        public override Upgradeable Unpack(Upgradeable obj)
        {
            obj.SetUpgrade(this.level);
            return obj;
        }

        public int level;
    }

    public void SetUpgrade(int _level)
    {
        level = _level;
        // Hides every model and shows only the one for the given level, which must be a valid
        // index.
        for (int i = 0; i < this.upgrades.Length; i++)
        {
            upgrades[i].model.SetActive(false);
        }
        base.SendMessage("UpgradeTo", level, SendMessageOptions.DontRequireReceiver);
        upgrades[level].model.SetActive(true);
    }

    internal bool IsFullyUpgraded()
    {
        // The last entry of upgrades is the top level.
        return this.level == this.upgrades.Length - 1;
    }

    private void OnShutdown()
    {
        for (int i = 0; i < this.upgrades.Length; i++)
        {
            // Leaves only the base model visible.
            this.upgrades[i].model.SetActive(i == 0);
        }
    }
}
