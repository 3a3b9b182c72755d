/*
 * Checks that a projectile fired from a fixed tower at a sideways-moving target hits it exactly
 * once. Walker moves by its velocity each frame, predicts its position along that line and counts
 * TakeProjectileDamage calls. The test builds the scene, runs one frame, fires, then steps frames
 * until a hit or 150 frames.
 */
using UnityEngine;
using Xunit;

public class ProjectileTests
{
    class Walker : MonoBehaviour, IProjectileHitable
    {
        public Vector3 velocity;
        public int hits;
        void Update() { transform.position += velocity * Time.deltaTime; }
        public float GetRadius() { return 0.5f; }
        public Vector3 GetPosition() { return transform.position; }
        public Vector3 GetPredictedPosition(float time) { return transform.position + velocity * time; }
        public Vector3 GetVelocity() { return velocity; }
        public void TakeProjectileDamage(float dmg, Vector3 incomingVel) { hits++; }
    }

    [Fact]
    public void ProjectileAimedAtAMovingTargetMeetsIt()
    {
        Engine.Reset();
        Transform tower = null;
        Walker raider = null;
        Projectile arrow = null;
        Engine.Build(() =>
        {
            new GameObject("ProjectileSystem").AddComponent<ProjectileSystem>();
            tower = new GameObject("Tower").transform;
            tower.position = new Vector3(0, 2, 0);
            raider = new GameObject("Raider").AddComponent<Walker>();
            raider.transform.position = new Vector3(8, 0.5f, 0);
            raider.velocity = new Vector3(0, 0, 3);
            arrow = Engine.Prefab(new GameObject("Arrow")).AddComponent<Projectile>();
        });
        Engine.Frame();

        ProjectileSystem.inst.FireProjectile(tower, raider, arrow);
        for (int i = 0; i < 150 && raider.hits == 0; i++)
            Engine.Frame();
        Assert.Equal(1, raider.hits);
        // The raider moves at 3 units a second along z from 0, so z above 3 means over a second of
        // game time passed before the hit.
        Assert.True(raider.transform.position.z > 3f);
    }
}
