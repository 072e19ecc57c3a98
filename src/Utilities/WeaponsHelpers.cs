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
            throw new NotImplementedException("WeaponsHelpers.FireVolleyWithReturn()");
        }
    }
}
