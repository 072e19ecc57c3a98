// Stand-in for the game's bullet-script bullet (Brave.BulletScript.Bullet): the script side of a fired bullet,
// whose speed and time scale drive the projectile it spawned.
namespace Brave.BulletScript
{
    public class Bullet
    {
        public float Speed { get; set; }
        public float TimeScale { get; set; } = 1f;
    }
}
