/*
 * Exercises ResourceAmount's per-resource arithmetic, comparisons, all-or-nothing subtraction and
 * cost text, then ResourceStack's claim bookkeeping. The claim test builds a stone prefab, a
 * FreeResourceManager mapping stone to it, a pile of 5 and two villagers, and runs one frame so
 * the components start before any claim. The assembly attribute turns off parallel runs for every
 * test in the assembly.
 */
using Assets;
using Assets.Code;
using UnityEngine;
using Xunit;

// The tests share the game's singletons (World.inst, FreeResourceManager.inst, ...) and the engine's frame loop.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ResourceTests
{
    static ResourceAmount Stone(int n) { return ResourceAmount.Make(FreeResourceType.Stone, n); }
    /// <summary>
    /// Wood amounts use the Tree type.
    /// </summary>
    static ResourceAmount Wood(int n) { return ResourceAmount.Make(FreeResourceType.Tree, n); }

    [Fact]
    public void ArithmeticWorksOnEachResourceApart()
    {
        ResourceAmount a = Stone(5) + ResourceAmount.Make(FreeResourceType.Gold, 3);
        a.Add(FreeResourceType.Stone, 1);
        Assert.Equal(6, a.Get(FreeResourceType.Stone));
        Assert.Equal(3, a.Get(FreeResourceType.Gold));
        // Worked: a holds 6 stone and 3 gold; taking 3 gold and 2 stone leaves 4 stone, and a gold
        // count of zero compares equal to an amount that never had gold.
        Assert.Equal(Stone(4), a - ResourceAmount.Make(FreeResourceType.Gold, 3) - Stone(2));
        // Scaling 6 stone and 3 gold by 0.5 gives 3 stone and 1 gold, so 1.5 becomes 1.
        Assert.Equal(Stone(3) + ResourceAmount.Make(FreeResourceType.Gold, 1), a * 0.5f);
        // Multiplying by an amount goes resource by resource: 6 stone times 2 is 12, and gold
        // times no gold leaves none.
        Assert.Equal(Stone(12), a * Stone(2));
    }

    [Fact]
    public void ComparisonsHoldOnlyWhenEveryResourceDoes()
    {
        ResourceAmount cost = Wood(2) + Stone(2), have = Wood(5) + Stone(1);
        // have holds more wood but less stone than cost, so neither >= nor <= holds: the order is
        // partial.
        Assert.False(have >= cost);
        Assert.False(have <= cost);
        Assert.True(have + Stone(1) >= cost);
        Assert.True(cost <= have + Stone(1));
        Assert.True(Stone(1) > 0);
        // An empty amount is not above 0, while one stone is.
        Assert.False(new ResourceAmount() > 0);
        Assert.True(new ResourceAmount().IsEmpty());
        Assert.False(Stone(1).IsEmpty());
    }

    [Fact]
    public void TrySubtractTakesAllOrNothing()
    {
        ResourceAmount store = Wood(3) + Stone(1);
        // The wood would be covered but stone is one short, so nothing is taken and store is
        // unchanged.
        Assert.False(store.TrySubtract(Wood(1) + Stone(2)));
        Assert.Equal(Wood(3) + Stone(1), store);
        Assert.True(store.TrySubtract(Wood(3)));
        Assert.Equal(Stone(1), store);
        store -= ResourceAmount.Make(FreeResourceType.Wheat, 1); // wheat short (a homemaker's claim on a farm): stone can still be paid
        Assert.True(store.TrySubtract(Stone(1)));
    }

    [Fact]
    public void NeedCostMarksOnlyThePartsNotCovered()
    {
        // 4 wood is covered by 4, but 2 stone against 1 is not, so only the second part is red and
        // names 2 and Stone.
        string[] parts = (Wood(4) + Stone(2)).NeedCost(Wood(4) + Stone(1), "|").Split('|');
        Assert.Equal(2, parts.Length);
        Assert.DoesNotContain("red", parts[0]);
        Assert.StartsWith("<color=red>", parts[1]);
        Assert.Contains("2", parts[1]);
        Assert.Contains("Stone", parts[1]);
    }

    // As FreeResourceGathererJob uses a provider: claim, walk over, take the claimed ones, release.
    [Fact]
    public void StackGivesOutOnlyWhatIsNotClaimedByOthers()
    {
        Engine.Reset();
        ResourceStack pile = null;
        Villager a = null, b = null;
        Engine.Build(() =>
        {
            GameObject prefab = Engine.Prefab(new GameObject("Stone"));
            prefab.AddComponent<MeshRenderer>();
            FreeResource stone = prefab.AddComponent<FreeResource>();
            stone.type = FreeResourceType.Stone;
            FreeResourceManager manager = new GameObject("FreeResourceManager").AddComponent<FreeResourceManager>();
            manager.prefabs = new[] { new FreeResourceManager.ResourceToPrefab { prefab = stone, type = FreeResourceType.Stone } };
            GameObject go = new GameObject("Pile");
            go.transform.position = new Vector3(3, 0, 4);
            Stack stack = go.AddComponent<Stack>();
            stack.InitCount = 5;
            pile = go.AddComponent<ResourceStack>();
            pile.StackType = FreeResourceType.Stone;
            pile.GraphicalStack = stack;
            a = new GameObject("A").AddComponent<Villager>();
            b = new GameObject("B").AddComponent<Villager>();
        });
        Engine.Frame();

        // Of five stones a claims 3; b asks for 4 but gets the 2 left, so nothing is free to
        // claim.
        Assert.Equal(3, pile.MakeClaim(FreeResourceType.Stone, 3, a));
        Assert.Equal(2, pile.MakeClaim(FreeResourceType.Stone, 4, b));
        Assert.False(pile.Available(FreeResourceType.Stone));
        Assert.True(pile.AvailableAmount().IsEmpty());
        for (int i = 0; i < 3; i++)
        {
            // Each stone given out is a FreeResource of the pile's type placed at the pile's
            // position.
            FreeResource taken = pile.ProvideResource(FreeResourceType.Stone);
            Assert.Equal(FreeResourceType.Stone, taken.type);
            Assert.Equal(new Vector3(3, 0, 4), taken.transform.position);
        }
        // Three stones went out, leaving 2, and b's claim still covers both, so releasing a frees
        // nothing.
        pile.ReleaseClaim(FreeResourceType.Stone, a);
        Assert.Equal(2, pile.Count());
        Assert.False(pile.Available(FreeResourceType.Stone));
        pile.ReleaseClaim(FreeResourceType.Stone, b);
        Assert.Equal(Stone(2), pile.AvailableAmount());
        // Both Add's result for 9 and the full count are checked, so a change in capacity shows
        // here.
        Assert.Equal(8, pile.Add(9));
        Assert.Equal(pile.MaxCapacity(), pile.Count());

        FreeResource loose = pile.ProvideResource(FreeResourceType.Stone); // claimed, then put away with the claim on it
        Assert.Equal(1, loose.MakeClaim(FreeResourceType.Stone, 1, a));
        // The stone goes back with a's claim still on it; the next provide must give it out with
        // that claim cleared, so b gets its one unit.
        loose.Release();
        Assert.Same(loose, pile.ProvideResource(FreeResourceType.Stone)); // given out again from the pool: free to claim
        Assert.Equal(1, loose.MakeClaim(FreeResourceType.Stone, 1, b));
    }
}
