// Stand-in for the game's built-in enemy content: a small set of enemy prefabs (inactive GameObjects) with the
// GUIDs the mod names, registered in the EnemyDatabase under the names the console spawns them by.
using System.Collections.Generic;
using UnityEngine;

static class EnemyContent
{
    internal static void Load()
    {
        Material material = new Material(Shader.Find("Brave/LitTk2dCustomFalloffTiltedCutout"));
        material.SetTexture("_MainTex", new Texture2D(16, 16));

        GameObject bullet = NewProjectilePrefab("EnemyBullet", 9f);
        Enemy("bullet_kin", "7729d2432bf144beb9e41bfb92e4e39a", 15f, false, material, bullet, 9f, new ShootBulletBehavior());
        Enemy("gatling_gull", "919e4bb128394d10986b67a1e68b1ff8", 600f, true, material, bullet, 12f, new ShootBulletBehavior { Cooldown = 0.5f });
        Enemy("det", "ac986dabc5a24adab11d48a4bccf4cb1", 20f, false, material, bullet, 9f, new ShootBeamBehavior { BeamPrefab = NewBeamPrefab("DetBeam", 1f, 0.5f, 1.5f, 0.5f) });
        Enemy("x_det", "48d74b9c65f44b888a94f9e093554977", 30f, false, material, bullet, 9f, new ShootBeamBehavior { BeamPrefab = NewBeamPrefab("XDetBeam", 1.5f, 0.75f, 2f, 0.5f) });
        Enemy("gunjurer", "43714eb8dfdc40a1a30d1dfe81d025d0", 25f, false, material, bullet, 8f, new WizardSpinShootBehavior { NumBullets = 6, BulletCircleRadius = 2f, SpinSpeed = 180f, SpinTime = 2f });
        Enemy("skusket", "447bcad81b1e434e8815a5a6a72eaf09", 5f, false, material, bullet, 7f, new SpinBulletsBehavior { NumBullets = 4, BulletCircleRadius = 1.5f, SpinSpeed = 270f, SpinTime = 1.5f });

        ProjectileVolleyData volley = ScriptableObject.CreateInstance<ProjectileVolleyData>();
        volley.projectiles.Add(NewProjectilePrefab("BabyGoodMimicBullet", 20f).GetComponent<Projectile>());
        Enemy("baby_good_mimic", "e456b66ed3664a4cb590eab3a8ff3814", 10f, false, material, bullet, 20f, new BabyGoodMimicAttackBehavior { Volley = volley });
    }

    static AIActor Enemy(string name, string guid, float health, bool boss, Material material, GameObject bullet, float bulletSpeed, BehaviorBase behavior)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        SpeculativeRigidbody body = go.AddComponent<SpeculativeRigidbody>();
        body.PixelColliders.Add(new PixelCollider { ManualOffsetX = -6, ManualOffsetY = -6, ManualDiameter = 12 });
        go.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
        HealthHaver health_ = go.AddComponent<HealthHaver>();
        health_.maximumHP = health;
        health_.IsBoss = boss;
        go.AddComponent<AIAnimator>();
        AIBulletBank bank = go.AddComponent<AIBulletBank>();
        bank.Bullets.Add(new AIBulletBank.Entry { Name = "default", BulletObject = bullet, ProjectileData = new ProjectileData { speed = bulletSpeed } });
        AIActor actor = go.AddComponent<AIActor>();
        actor.EnemyGuid = guid;
        actor.Behaviors.Add(behavior);
        EnemyDatabase.Add(name, actor);
        return actor;
    }

    /// <summary>An inactive projectile prefab (fired through SpawnManager.SpawnProjectile).</summary>
    internal static GameObject NewProjectilePrefab(string name, float speed)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<SpeculativeRigidbody>().PixelColliders.Add(new PixelCollider { ManualOffsetX = -2, ManualOffsetY = -2, ManualDiameter = 4 });
        go.AddComponent<Projectile>().baseData = new ProjectileData { speed = speed };
        return go;
    }

    static BasicBeamController NewBeamPrefab(string name, float charge, float telegraph, float firing, float dissipate)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        BasicBeamController beam = go.AddComponent<BasicBeamController>();
        beam.chargeDelay = charge;
        beam.telegraphTime = telegraph;
        beam.firingTime = firing;
        beam.dissipateTime = dissipate;
        return beam;
    }
}
