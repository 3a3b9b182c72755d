using System;

// A difficulty's settings; the player keeps one per difficulty.
[Serializable]
public class DifficultySettings
{
}
