/// <summary>
/// Spreads periodic work over frames: each instance takes the next shared ID as its offset, and
/// Trigger is true once every spread Update calls.
/// </summary>
public struct FrameUpdater
{
	private int updateFrame;
	private int frameSpread;
	private int frameCount;

	public FrameUpdater(ref int frameID, int spread)
	{
		frameSpread = spread;
		updateFrame = frameID++;
		updateFrame %= frameSpread;
		frameCount = 0;
	}

	public void Update()
	{
		frameCount++;
	}

	public bool Trigger()
	{
		return frameCount % frameSpread == updateFrame;
	}
}
