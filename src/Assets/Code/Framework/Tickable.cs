using System.Collections.Generic;
using UnityEngine;

// Base of the game's components that Player ticks once a frame with its own time scale (Tickable.TickAll),
// instead of each having an Update. An enabled Tickable is ticked unless it set disableBuiltInTickable (in Awake).
public class Tickable : MonoBehaviour {
    static List<Tickable> tickables = new List<Tickable>();
    static List<Tickable> deferredRemovals = new List<Tickable>();

    [HideInInspector]
    public bool disableBuiltInTickable;
    bool ticking;

    protected void OnEnable() {
        ticking = !disableBuiltInTickable;
        if (ticking)
            tickables.Add(this);
        OnEnableInternal();
    }

    protected void OnDisable() {
        if (ticking)
            tickables.Remove(this);
        ticking = false;
        OnDisableInternal();
    }

    public virtual void OnEnableInternal() {
    }

    public virtual void OnDisableInternal() {
    }

    public virtual void Tick(float dt) {
    }

    // stops the ticking after this frame's ticks (it may be called from within a Tick)
    public void RemoveFromTickablesDeferred() {
        deferredRemovals.Add(this);
    }

    public static void TickAll(float dt) {
        foreach (Tickable t in tickables.ToArray())
            if (t.ticking)
                t.Tick(dt);
        foreach (Tickable t in deferredRemovals)
            if (tickables.Remove(t))
                t.ticking = false;
        deferredRemovals.Clear();
    }
}
