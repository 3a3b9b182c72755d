/*
 * Shows a gather circle scaled to gatherRadius. FlashCircle tints it green and holds it for one
 * second; Update eases its color back toward white and then fades its alpha. Pressing F triggers
 * the flash.
 */
using UnityEngine;

public class General : MonoBehaviour 
{
	//=================================
	// More specifc info that should be
	// migrated into different categories into the future
	//=================================

	public GameObject gatherCircle;
	public static float gatherRadius = 3f;
	
	Material circleMat;

	float showCircleTime;


	public void Start()
	{
		gatherCircle.transform.localScale = new Vector3(gatherRadius, 1f, gatherRadius);
	}

	public void FlashCircle()
	{
		showCircleTime = 1f;

		circleMat.color = new Color(0.3f, 1f, 0f, 1f);
	}

	void Update ()
	{


		float dt = Time.unscaledDeltaTime;

		if (!circleMat)
		{
			// The renderer's material property gives this object its own material instance, so
			// tinting affects only this circle.
			circleMat = gatherCircle.GetComponent<MeshRenderer>().material;
		}

		Color c = circleMat.color;

		float r = Mathff.Lerp(c.r, 1f, dt);
		float g = Mathff.Lerp(c.g, 1f, dt);
		float b = Mathff.Lerp(c.b, 1f, dt);

		c = new Color(r, g, b, c.a);

		showCircleTime -= dt;

		// Alpha drops by dt per frame only after the hold ends, so it fades out fully in about a
		// second.
		if (showCircleTime < 0f)
		{
			var alpha = c.a;
			alpha -= dt;
			c.a = Mathff.Clamp01(alpha);
		}

		circleMat.color = c;


		if (Input.GetKeyDown(KeyCode.F))
		{
			FlashCircle();

		}
	}
}
