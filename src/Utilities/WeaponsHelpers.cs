using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyreRex.Utilities
{
    public static class WeaponsHelpers
    {
        /// <summary>
        /// Fires each projectile of the volley from position along direction, owned by owner, and
        /// returns the fired projectiles.
        /// </summary>
        public static List<Projectile> FireVolleyWithReturn(ProjectileVolleyData volley, Vector2 position, Vector2 direction, PlayerController owner, bool skipChallengeModifiers)
        {
            // Fired as the game's VolleyUtility.FireVolley does, but each projectile is kept.
            List<Projectile> fired = new List<Projectile>();
            Quaternion rotation = Quaternion.Euler(0f, 0f, direction.ToAngle());
            foreach (Projectile prefab in volley.projectiles)
            {
                Projectile projectile = SpawnManager.SpawnProjectile(prefab.gameObject, position, rotation, true).GetComponent<Projectile>();
                projectile.Owner = owner;
                projectile.Shooter = owner ? owner.specRigidbody : null;
                if (skipChallengeModifiers)
                    ChallengeManager.LeaveProjectileAlone(projectile);
                fired.Add(projectile);
            }
            return fired;
        }
    }
}
