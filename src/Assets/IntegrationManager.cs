/*
 * Picks GogIntegration when a GalaxyManager sits on the same GameObject and NoopIntegration
 * otherwise, then drives its Init, per-FixedUpdate Update and Shutdown.
 */
using Assets;
using UnityEngine;

public class IntegrationManager : MonoBehaviour 
{
	public static IPlatformIntegration inst;

	void Awake () 
	{
		var gogManager = GetComponent<GalaxyManager> ();
		if (gogManager != null)
			inst = new GogIntegration (gogManager);
		else
			inst = new NoopIntegration ();

		inst.Init();
	}

	void FixedUpdate () 
	{
		inst.Update ();
	}

	void OnDestroy () 
	{
		inst.Shutdown();
	}
}
