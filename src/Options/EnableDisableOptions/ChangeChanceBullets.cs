/*
 * Turns the Chance Bullets randomizer from a replacement into an addition. The hook wraps
 * ProjectileRandomizerItem.HandlePreFireProjectileModification, and the original still chooses a
 * projectile. The hook, however, always returns the source projectile, so the gun fires its own
 * shot. When the original picked a different projectile, that one is spawned separately from the
 * owner's hitbox center along the current gun angle. Enabling installs the hook and disabling
 * disposes it.
 */
using MonoMod.RuntimeDetour;
using System;
using System.Reflection;
using UnityEngine;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class ChangeChanceBullets : AEnableDisableOption
    {
        public override string GetOptionName()
        {
            return "change-chance-bullets";
        }

        public override string GetOptionDescriptionBasic()
        {
            return "Change the Chance Bullets item so that instead of replacing a projectile, a new projectile is created instead.";
        }

        public override string GetHelpOptionDescription()
        {
            return "Chance Bullets is one of the worst items in the game. Have a Makeshift Cannon but didn't drop Chance Bullets? I certainly hope you don't fire " +
                "a single grenade! Using the Railgun? Have a Sawed-Off Shotgun pellet instead! As a result, I basically never take Chance Bullets anymore. This " +
                "option changes the behavior of the item so that instead of REPLACING a projectile, an ADDITIONAL projectile is created. This means that Chance " +
                "Bullets will never cannibalize any of your weapon projectiles, and is purely beneficial (as long as the spawned projectile doesn't have any " +
                "other effects on its own, like a Black Hole sucking in money. Note that this does not change any behaviors of the Portable Turret. " +
                "(Addendum: Interestingly, when Chance Bullets fires a beam, it already fires it as an 'extra' projectile.)\n" +
                "Possible values: on (default), off";
        }

        protected override void EnableInternal()
        {
            Hook_ProjectileRandomizerItem_HandlePreFireProjectileModification = new Hook(
                typeof(ProjectileRandomizerItem).GetMethod(
                    "HandlePreFireProjectileModification",
                    BindingFlags.Instance | BindingFlags.NonPublic),
                typeof(ChangeChanceBullets).GetMethod(
                    "HookCall_ProjectileRandomizerItem_HandlePreFireProjectileModification",
                    BindingFlags.Instance | BindingFlags.NonPublic),
                this);
        }

        protected override void DisableInternal()
        {
            if (Hook_ProjectileRandomizerItem_HandlePreFireProjectileModification != null)
            {
                Hook_ProjectileRandomizerItem_HandlePreFireProjectileModification.Dispose();
                Hook_ProjectileRandomizerItem_HandlePreFireProjectileModification = null;
            }
        }

        private Projectile HookCall_ProjectileRandomizerItem_HandlePreFireProjectileModification(Func<ProjectileRandomizerItem, Gun, Projectile, Projectile> orig, ProjectileRandomizerItem self, Gun sourceGun, Projectile sourceProjectile)
        {
            Projectile newProjectile = orig.Invoke(self, sourceGun, sourceProjectile);
            // This is a reference comparison: when the original returned its input unchanged, no
            // extra projectile is made.
            if (newProjectile != sourceProjectile)
                this.SpawnExtraProjectile(self.Owner, sourceProjectile, newProjectile);  // Call our additional handler

            return sourceProjectile;  // Return the original projectile instead
        }

        private void SpawnExtraProjectile(PlayerController player, Projectile originalProjectile, Projectile newProjectile)
        {
            // Unity truthiness rejects a null or destroyed projectile, so nothing spawns unless
            // both projectiles exist.
            if (!originalProjectile)
                return;

            if (!newProjectile)
                return;

            // The spawn point is the player's hitbox center, not the gun muzzle. The facing comes
            // from the current gun angle; for example, a gun angle of 90 gives a rotation of 90
            // degrees about z.
            Vector3 position = (Vector3)player.specRigidbody.HitboxPixelCollider.UnitCenter;
            Quaternion rotation = Quaternion.Euler(0f, 0f, player.CurrentGun.CurrentAngle);

            // A new instance of the chosen projectile's GameObject is spawned, while the source
            // projectile returned by the hook is still the one the gun fires.
            GameObject projectile = SpawnManager.SpawnProjectile(newProjectile.gameObject, position, rotation, true);
            Projectile component = projectile.GetComponent<Projectile>();
            // Owner and Shooter are assigned from the same player whose hitbox and gun set the
            // spawn point.
            component.Owner = player;
            component.Shooter = player.specRigidbody;
        }

        /// <summary>
        /// Null whenever the option is disabled.
        /// </summary>
        private Hook Hook_ProjectileRandomizerItem_HandlePreFireProjectileModification = null;
    }
}
