// Cursed and hallowed enemies spawned in the game, the hallow stat, and the fixes and
// changes that act on hallowed enemies, each with its option on against off.
using System;
using System.Collections.Generic;
using System.Linq;
using CyreRex.ExtraStats;
using UnityEngine;
using Xunit;

namespace CyreRex.Tests;

public class EnemyTests : IDisposable
{
    readonly List<AIActor> spawned = new List<AIActor>();
    readonly List<PassiveItem> given = new List<PassiveItem>();
    static PlayerController Player => GameManager.Instance.PrimaryPlayer;

    /// <summary>Spawns an enemy through the loader console, in the player's room.</summary>
    AIActor Spawn(string name)
    {
        AIActor made = null;
        Action<AIActor> grab = a => made = a;
        ETGMod.AIActor.OnPostStart += grab;
        try { Loader.Run("spawn " + name); }
        finally { ETGMod.AIActor.OnPostStart -= grab; }
        spawned.Add(made);
        return made;
    }

    void Give(string item, int count)
    {
        for (int i = 0; i < count; i++)
        {
            Loader.Run("give " + item);
            given.Add(Player.passiveItems.Last());
        }
    }

    static Material[] Materials(AIActor a) => a.GetComponent<MeshRenderer>().sharedMaterials;

    static Component JamHallow(AIActor a) => a.GetComponent(typeof(CyreRexMain).Assembly.GetType("CyreRex.Components.AIActor_JamHallow"));

    public void Dispose()
    {
        foreach (PassiveItem p in given) UnityEngine.Object.Destroy(Player.DropPassiveItem(p).gameObject);
        foreach (Projectile p in UnityEngine.Object.FindObjectsOfType<Projectile>()) if (p.Owner is AIActor o && spawned.Contains(o)) UnityEngine.Object.Destroy(p.gameObject);
        foreach (BasicBeamController b in UnityEngine.Object.FindObjectsOfType<BasicBeamController>()) if (b.Owner is AIActor o && spawned.Contains(o)) UnityEngine.Object.Destroy(b.gameObject);
        foreach (AIActor a in spawned) if (a) UnityEngine.Object.Destroy(a.gameObject);
        foreach (string line in new[] { "all-cursed On", "all-hallowed On", "hallowed-enemy-movement-speed-scale 1.75", "component-aiactor-jam-hallow On",
            "fix-skusket-spin-attack-at-high-speed on", "fix-gunjurer-spin-attack-at-high-speed on", "fix-enemy-lasers-at-high-speed on", "change-transmogrifications on" })
            Loader.Run("cyrerex " + line);
        Loader.Frames(1);
    }

    [Fact]
    public void EnemySpawnedWithEnoughCurseAndHallowIsCursedAndHallowedAndForceOffGivesNeither()
    {
        // The movement scale is set to 3.5, apart from the 1.75 bullet speed and time scale
        // multiple, so the assertions at the end of this block can tell the two values apart.
        Loader.Run("cyrerex hallowed-enemy-movement-speed-scale 3.5");
        // Ten copies each of these items push the player's curse and hallow high enough that a
        // plain spawn comes out both cursed and hallowed while the options are at On.
        Give("cursed_bullets", 10);
        Give("golden_heart", 10);

        AIActor a = Spawn("bullet_kin");
        Assert.True(a.IsBlackPhantom);
        // A hallowed enemy carries a second material, named with _Hallowed, drawn with the same
        // texture as its first one.
        Assert.Equal(2, Materials(a).Length);
        Assert.Contains("_Hallowed", Materials(a)[1].name);
        Assert.Same(Materials(a)[0].mainTexture, Materials(a)[1].mainTexture);
        // Hallowed max health is 0.6 of the plain 15 shown in the ForceOff case below: 15 × 0.6 =
        // 9.
        Assert.Equal(15f * 0.6f, a.healthHaver.GetMaxHealth(), 3);
        // Right after the spawn the local time scale is still 1; it reads 1.75 only after a frame
        // has run.
        Assert.Equal(1f, a.LocalTimeScale);
        // One bullet is fired from the bank's "default" entry at angle 0; the expected speed after
        // a frame is 9 × 1.75 = 15.75.
        Projectile shot = a.bulletBank.Fire("default", a.CenterPosition, 0f);
        Loader.Frames(1);
        Assert.Equal(9f * 1.75f, shot.Speed, 3);
        Assert.Equal(1.75f, a.LocalTimeScale, 3);
        // The stored movement speed is divided by the time scale: 2 × 3.5 / 1.75 = 4, and 4 × 1.75
        // = 7 = 2 × 3.5, so the enemy ends up moving at the configured scale.
        Assert.Equal(2f * 3.5f / 1.75f, a.MovementSpeed, 3);

        // ForceOff overrides the curse and hallow the player still holds, so the same items now
        // yield a plain enemy.
        Loader.Run("cyrerex all-cursed ForceOff");
        Loader.Run("cyrerex all-hallowed ForceOff");
        AIActor b = Spawn("bullet_kin");
        Loader.Frames(1);
        Assert.False(b.IsBlackPhantom);
        Assert.Single(Materials(b));
        Assert.Equal(15f, b.healthHaver.GetMaxHealth());
        Assert.Equal(1f, b.LocalTimeScale);
    }

    [Fact]
    public void BossTakesBossMultipliersUnmakeHallowedRestoresAndTheComponentSwitches()
    {
        // ForceOn hallows the boss with no items held.
        Loader.Run("cyrerex all-hallowed ForceOn");
        AIActor g = Spawn("gatling_gull");
        Loader.Frames(1);
        // The boss multiples differ from the bullet_kin ones: health × 0.8 (600 to 480), bank
        // bullet speed × 1.3 (12 to 15.6) and a time scale of 1.3.
        Assert.Equal(600f * 0.8f, g.healthHaver.GetMaxHealth(), 3);
        Assert.Equal(12f * 1.3f, g.bulletBank.Bullets[0].ProjectileData.speed, 3);
        Assert.Equal(1.3f, g.LocalTimeScale, 3);

        // The component type is only found by name, so UnmakeHallowed is reached by reflection;
        // every value changed above must return to its plain value.
        Component c = JamHallow(g);
        c.GetType().GetMethod("UnmakeHallowed").Invoke(c, null);
        Assert.Single(Materials(g));
        Assert.Equal(600f, g.healthHaver.GetMaxHealth(), 3);
        Assert.Equal(12f, g.bulletBank.Bullets[0].ProjectileData.speed, 3);
        Assert.Equal(1f, g.LocalTimeScale, 3);
        Assert.Equal(2f, g.MovementSpeed, 3);

        // With the component switched off, even a forced curse gives neither the component nor a
        // cursed enemy.
        Loader.Run("cyrerex all-cursed ForceOn");
        Loader.Run("cyrerex component-aiactor-jam-hallow Off");
        AIActor plain = Spawn("bullet_kin");
        Assert.Null(JamHallow(plain));
        Assert.False(plain.IsBlackPhantom);
        Assert.Single(Materials(plain));
    }

    [Fact]
    public void ExtraBulletSpeedLocationsComeFromTheDataFileAndEachIsUsed()
    {
        // The options are read directly, with no console line run first, so the mod is started
        // here.
        Loader.Start();
        ConsoleOptions options = CyreRexMain.Instance.ConsoleOptions;
        string[] guids = { "7729d2432bf144beb9e41bfb92e4e39a", "919e4bb128394d10986b67a1e68b1ff8", "ac986dabc5a24adab11d48a4bccf4cb1", "48d74b9c65f44b888a94f9e093554977" };
        // Each location value must match exactly one of the four listed ids, and must reject both
        // an enemy outside the list and a null id.
        foreach (ConsoleOptions.ExtraBulletSpeedAlterationLocation l in Enum.GetValues(typeof(ConsoleOptions.ExtraBulletSpeedAlterationLocation)))
        {
            Assert.Single(guids, g => options.IsExtraEnemyBulletSpeedAlterationLocation(g, l));
            Assert.False(options.IsExtraEnemyBulletSpeedAlterationLocation(EnemyDatabase.GetByName("gunjurer").EnemyGuid, l));
            Assert.False(options.IsExtraEnemyBulletSpeedAlterationLocation(null, l));
        }
    }

    [Fact]
    public void ListedItemsCarryTheHallowStatAndAPlayerHoldingOneHasIt()
    {
        Loader.Start();
        // Each entry pairs an item name with the hallow amount that item should grant.
        var listed = CyreRexMain.Instance.ResourceLoader.GetTextObject<List<CyreRex.Tuple<string, float>>>("hallowed:HallowedItems");
        Assert.NotEmpty(listed);
        foreach (var item in listed)
        {
            PickupObject po = PickupObjectDatabase.GetByName(item.Item1);
            // passiveStatModifiers is declared separately on each pickup kind, so the object is
            // cast to its kind; anything that is neither a Gun nor a PassiveItem is taken as a
            // PlayerItem.
            StatModifier[] mods = po is Gun g ? g.passiveStatModifiers : po is PassiveItem p ? p.passiveStatModifiers : ((PlayerItem)po).passiveStatModifiers;
            Assert.Contains(mods, m => m.statToBoost == PlayerStatHallow.HallowStat && m.amount == item.Item2);
        }

        // The stat is compared against a value read before the give, so hallow left over from
        // earlier tests does not matter; one golden_heart adds 2.
        float before = ExtraPlayerStat.GetStatPlayers(PlayerStatHallow.HallowStat);
        Give("golden_heart", 1);
        Assert.Equal(before + 2f, ExtraPlayerStat.GetStatPlayers(PlayerStatHallow.HallowStat));

        // A player created apart from the primary one shows the stat is read per player, starting
        // at 0.
        PlayerController fresh = PlayerController.Create("HallowTestPlayer", PlayableCharacters.Convict, 0);
        try
        {
            Assert.Equal(0f, ExtraPlayerStat.GetStatPlayer(fresh, PlayerStatHallow.HallowStat));
            LootEngine.GiveItemToPlayer(PickupObjectDatabase.GetByName("golden_heart"), fresh);
            Assert.Equal(2f, ExtraPlayerStat.GetStatPlayer(fresh, PlayerStatHallow.HallowStat));
        }
        finally
        {
            // The created player's own items and guns are destroyed along with it.
            foreach (PassiveItem p in fresh.passiveItems) UnityEngine.Object.Destroy(p.gameObject);
            foreach (Gun gun in fresh.inventory.AllGuns) UnityEngine.Object.Destroy(gun.gameObject);
            foreach (PlayerItem item in fresh.activeItems) UnityEngine.Object.Destroy(item.gameObject);
            UnityEngine.Object.Destroy(fresh.gameObject);
        }
    }

    /// <summary>Spawns a hallowed enemy that starts its spin attack on its first frame; answers the greatest
    /// distance of its bullets from the orbit while they spin and their speed once released.</summary>
    (float orbitError, float releasedSpeed) SpinAttack(string enemy, string option, string value)
    {
        // The option and ForceOn are set before the spawn, so the enemy already has them when it
        // starts its attack.
        Loader.Run("cyrerex " + option + " " + value);
        Loader.Run("cyrerex all-hallowed ForceOn");
        AIActor a = Spawn(enemy);
        var bullets = new List<Projectile>();
        // Bullets are recorded in the order the bank spawns them, so bullets[0] is the first one.
        a.bulletBank.OnBulletSpawned += (b, p) => bullets.Add(p);
        // The expected orbit radius is 1.5 for skusket and 2 for any other enemy.
        float radius = enemy == "skusket" ? 1.5f : 2f, error = 0f;
        // The loop steps frames until a bullet exists and the first one has left manual control,
        // meaning it has been released, with a cap of 300 frames.
        for (int i = 0; i < 300 && (bullets.Count == 0 || bullets[0].ManualControl); i++)
        {
            Loader.Frames(1);
            // The error is the largest gap, across all frames and every bullet still held, between
            // a bullet's distance from the enemy centre and the radius.
            foreach (Projectile p in bullets) if (p.ManualControl) error = Math.Max(error, Math.Abs(Vector2.Distance(p.transform.position, a.CenterPosition) - radius));
        }
        // The released speed is the distance covered in one frame divided by that frame's
        // deltaTime.
        Vector3 from = bullets[0].transform.position;
        Loader.Frames(1);
        return (error, Vector3.Distance(from, bullets[0].transform.position) / Time.deltaTime);
    }

    [Fact]
    public void HallowedSkusketSpinningBulletsKeepTheirOrbitAndFireAtTheHallowedSpeedOnlyWithTheFix()
    {
        var on = SpinAttack("skusket", "fix-skusket-spin-attack-at-high-speed", "on");
        var off = SpinAttack("skusket", "fix-skusket-spin-attack-at-high-speed", "off");
        Assert.True(on.orbitError < 0.001f, "orbit error " + on.orbitError);
        // With the fix the released bullet flies at 7 × 1.75 = 12.25; without it, it flies at the
        // plain 7.
        Assert.Equal(7f * 1.75f, on.releasedSpeed, 2);
        Assert.Equal(7f, off.releasedSpeed, 2);
    }

    [Fact]
    public void HallowedGunjurerSpinningBulletsKeepTheirOrbitAndFireAtTheHallowedSpeedOnlyWithTheFix()
    {
        var on = SpinAttack("gunjurer", "fix-gunjurer-spin-attack-at-high-speed", "on");
        var off = SpinAttack("gunjurer", "fix-gunjurer-spin-attack-at-high-speed", "off");
        Assert.True(on.orbitError < 0.001f, "orbit error " + on.orbitError);
        Assert.Equal(8f * 1.75f, on.releasedSpeed, 2);
        Assert.Equal(8f, off.releasedSpeed, 2);
    }

    /// <summary>Frames a hallowed enemy's beam spends charging.</summary>
    int ChargeFrames(string enemy, string value)
    {
        Loader.Run("cyrerex fix-enemy-lasers-at-high-speed " + value);
        Loader.Run("cyrerex all-hallowed ForceOn");
        AIActor a = Spawn(enemy);
        BasicBeamController beam = null;
        // The beam is searched for over at most 10 frames, picking the one owned by this enemy;
        // !beam uses Unity's null check.
        for (int i = 0; i < 10 && !beam; i++)
        {
            Loader.Frames(1);
            beam = UnityEngine.Object.FindObjectsOfType<BasicBeamController>().FirstOrDefault(b => b.Owner == a);
        }
        int frames = 0;
        // Frames are counted while the beam is Charging, capped at 500.
        while (beam.State == BasicBeamController.BeamState.Charging && frames < 500) { Loader.Frames(1); frames++; }
        return frames;
    }

    [Fact]
    public void HallowedDetBeamLeavesChargingFasterByTheSpeedMultipleOnlyWithTheFix()
    {
        int on = ChargeFrames("det", "on"), off = ChargeFrames("det", "off");
        // Without the fix the det charges for about 60 frames.
        Assert.InRange(off, 59, 61);
        // With the fix the charge time is divided by 1.75, give or take a frame: for 60 frames,
        // (int)(60 / 1.75) = 34, so 33 to 35 passes.
        Assert.InRange(on, (int)(off / 1.75f) - 1, (int)(off / 1.75f) + 1);
        // The x_det is checked against a fixed 90 frames: (int)(90 / 1.75) = 51, so 50 to 52
        // passes.
        Assert.InRange(ChargeFrames("x_det", "on"), (int)(90 / 1.75f) - 1, (int)(90 / 1.75f) + 1);
    }

    [Fact]
    public void TransmogrifiedCursedHallowedEnemyKeepsItsStatusOnlyWithTheChange()
    {
        // The same steps run once with the change on and once with it off.
        foreach (string value in new[] { "on", "off" })
        {
            Loader.Run("cyrerex change-transmogrifications " + value);
            Loader.Run("cyrerex all-cursed ForceOn");
            Loader.Run("cyrerex all-hallowed ForceOn");
            AIActor old = Spawn("bullet_kin");
            // Forcing is switched off before the transmogrify, so any cursed or hallowed status on
            // the new enemy can only come from the old enemy.
            Loader.Run("cyrerex all-cursed ForceOff");
            Loader.Run("cyrerex all-hallowed ForceOff");
            AIActor made = null;
            // The new actor is captured through the post-start event, the same way Spawn captures
            // it.
            Action<AIActor> grab = x => made = x;
            ETGMod.AIActor.OnPostStart += grab;
            try { old.Transmogrify(EnemyDatabase.GetByName("skusket"), null); }
            finally { ETGMod.AIActor.OnPostStart -= grab; }
            spawned.Add(made);
            bool kept = value == "on";
            Assert.Equal(kept, made.IsBlackPhantom);
            Assert.Equal(kept ? 2 : 1, Materials(made).Length);
            // The skusket's plain health is 5; when the status is kept it becomes 5 × 0.6 = 3.
            Assert.Equal(kept ? 5f * 0.6f : 5f, made.healthHaver.GetMaxHealth(), 3);
        }
    }

    [Fact]
    public void DefaultJamChanceFollowsItsCurveAtTheBreakpointsForBossAndNonBoss()
    {
        // Inputs sit at the breakpoints and between them: 6.5 gives 0.075, halfway between 0.05 at
        // 6 and 0.1 at 7, and for a boss 8.5 gives 0.25, halfway between 0.2 and 0.3; inputs below
        // 0 and above 10 are held at the end values.
        float[] at = { -1f, 0f, 1f, 2f, 3f, 4f, 5f, 6f, 6.5f, 7f, 8f, 8.5f, 9f, 10f, 12f };
        float[] enemy = { 0f, 0f, 0.01f, 0.01f, 0.02f, 0.02f, 0.05f, 0.05f, 0.075f, 0.1f, 0.1f, 0.175f, 0.25f, 0.5f, 0.5f };
        // A boss has no chance up to 6, then 0.1 at 6.5, which lies halfway toward the 0.2 at 7.
        float[] boss = { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.1f, 0.2f, 0.2f, 0.25f, 0.3f, 0.5f, 0.5f };
        for (int i = 0; i < at.Length; i++)
        {
            Assert.Equal(enemy[i], OtherUtilities.DefaultJamChanceOfEnemy(at[i], false), 4);
            Assert.Equal(boss[i], OtherUtilities.DefaultJamChanceOfEnemy(at[i], true), 4);
        }
    }
}
