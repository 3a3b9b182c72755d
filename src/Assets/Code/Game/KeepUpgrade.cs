using System;

// What one level of the keep holds.
[Serializable]
public class KeepUpgrade
{
    public int foodStorage;
}
