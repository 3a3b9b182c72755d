using Assets;

// The platform the game runs on (achievements); IntegrationManager picks GOG when a GalaxyManager is present.
public interface IPlatformIntegration
{
	void Init();
	void Update();
	void Shutdown();
	/// <summary>
	/// NoopIntegration always returns false here, so achievement calls have no effect without a
	/// platform.
	/// </summary>
	bool UseAchievements();
	void SetAchievement(string achievement);
	void ClearAchievement(string achievement);
}

// GOG Galaxy: the GalaxyManager component starts, runs and shuts down the Galaxy peer itself.
public class GogIntegration : IPlatformIntegration
{
	GalaxyManager galaxy;

	public GogIntegration(GalaxyManager galaxy)
	{
		this.galaxy = galaxy;
	}

	public void Init() { }
	public void Update() { }
	public void Shutdown() { }
	/// <summary>
	/// False until Galaxy has started successfully and a user is signed in.
	/// </summary>
	public bool UseAchievements() { return galaxy.InitSuccess && galaxy.SignedIn(); }
	public void SetAchievement(string achievement) { galaxy.SetAchievement(achievement); }
	public void ClearAchievement(string achievement) { galaxy.ClearAchievement(achievement); }
}

// No platform: no achievements.
public class NoopIntegration : IPlatformIntegration
{
	public void Init() { }
	public void Update() { }
	public void Shutdown() { }
	public bool UseAchievements() { return false; }
	public void SetAchievement(string achievement) { }
	public void ClearAchievement(string achievement) { }
}
