// The villagers standing on one cell (World rebuilds these each frame).
public class VillagerGrid
{
    public ArrayExt<Villager> villagers = new ArrayExt<Villager>(4);
}
