using UnityEngine;

public class ProjectileSystem : MonoBehaviour
{
	public static ProjectileSystem inst;

	public float projectileSpeed = 5f;

	void Awake ()
	{
		inst = this;
	}

	// Aims so the projectile's arc under its gravity meets where the target will be when it arrives.
	public void FireProjectile(Transform from, IProjectileHitable target, Projectile prefab)
	{
		Projectile p = (Projectile)prefab.Alloc(from.position);
		p.target = target;
		p.initPos = from.position;

		float time = 0f;
		Vector3 aim = target.GetPosition();
		for (int i = 0; i < 4; i++)
		{
			time = Vector3.Distance(aim, p.initPos) / projectileSpeed;
			aim = target.GetPredictedPosition(time);
		}
		p.initVel = (aim - p.initPos) / time - 0.5f * p.gravity * time;
	}
}
