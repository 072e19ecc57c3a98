// The player, item and notification options, each switched from the console and
// shown on against off through the game methods they change.
using System;
using System.Collections.Generic;
using System.Linq;
using CyreRex.Utilities;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CyreRex.Tests;

/// <summary>
/// Each test returns its option to the default in finally, so later tests start from the usual
/// setting.
/// </summary>
public class PlayerOptionTests
{
    /// <summary>
    /// The mod is started before the player is read.
    /// </summary>
    static PlayerController Player() { Loader.Start(); return GameManager.Instance.PrimaryPlayer; }

    /// <summary>The player takes a new instance of the item, as the game gives one.</summary>
    static T Give<T>(int id) where T : PickupObject
    {
        // A copy of the database object is picked up, so the database's own object is left
        // unchanged.
        T item = Object.Instantiate(PickupObjectDatabase.GetById(id).gameObject).GetComponent<T>();
        item.Pickup(Player());
        return item;
    }

    static void RemoveGun(Gun gun) { Player().inventory.RemoveGunFromInventory(gun); Object.Destroy(gun.gameObject); }

    static int Shown(int count, Action<UINotificationController> after)
    {
        UINotificationController ui = GameUIRoot.Instance.notificationController;
        string log = Loader.Capture(() =>
        {
            for (int i = 0; i < count; i++) ui.DoCustomNotification("Note" + i, "text", null, 0);
            after(ui);
            Loader.Frames(40 * count);
        });
        return log.Split('\n').Count(l => l.StartsWith("Notification: Note"));
    }

    [Fact]
    public void AllQueuedNotificationsAreShownWhenPruningIsOff()
    {
        try
        {
            Loader.Run("cyrerex change-notifications-dont-prune on");
            // With the option on all 5 queued notes are shown; with it off only 2 of the 5 are
            // shown.
            Assert.Equal(5, Shown(5, ui => { }));
            Loader.Run("cyrerex change-notifications-dont-prune off");
            Assert.Equal(2, Shown(5, ui => { }));
        }
        finally { Loader.Run("cyrerex change-notifications-dont-prune off"); }
    }

    [Fact]
    public void QueuedNotificationsSurviveForceHide()
    {
        try
        {
            Loader.Run("cyrerex change-notifications-dont-clear on");
            // With dont-clear on, both notes queued before ForceHide are still shown; with it off,
            // none are.
            Assert.Equal(2, Shown(2, ui => ui.ForceHide()));
            Loader.Run("cyrerex change-notifications-dont-clear off");
            Assert.Equal(0, Shown(2, ui => ui.ForceHide()));
        }
        finally { Loader.Run("cyrerex change-notifications-dont-clear off"); }
    }

    [Fact]
    public void DestroyingAnActiveWatchRestoresTheTimeScale()
    {
        PlayerController player = Player();
        try
        {
            foreach (bool on in new[] { true, false })
            {
                Loader.Run("cyrerex fix-superhot-watch-time-reset " + (on ? "on" : "off"));
                SuperhotItem watch = Give<SuperhotItem>(44);
                // With the player standing still the watch slows time, so BraveTime runs at 0.25
                // of the frame time.
                player.specRigidbody.Velocity = Vector2.zero;
                Loader.Frames(1);
                Assert.Equal(0.25f, BraveTime.DeltaTime / Time.deltaTime, 3);
                // The watch is removed from the list first, so only its destruction can change the
                // time scale.
                player.passiveItems.Remove(watch);
                string log = Loader.Capture(() => { Object.Destroy(watch.gameObject); Loader.Frames(1); });
                // With the fix on the rate returns to 1 and the clear is logged; with it off it
                // stays at 0.25.
                Assert.Equal(on ? 1f : 0.25f, BraveTime.DeltaTime / Time.deltaTime, 3);
                Assert.Equal(on, log.Contains("FixSuperhotWatchTimeReset: Clearing the time multiplier."));
                // The watch's multiplier is cleared by hand, so the off case does not leave time
                // slowed.
                BraveTime.ClearMultiplier(watch.gameObject);
            }
        }
        finally { Loader.Run("cyrerex fix-superhot-watch-time-reset on"); }
    }

    static int AliveAfterTwelveShots()
    {
        Gun gun = Give<Gun>(599);
        List<Projectile> shots = Enumerable.Range(0, 12).Select(i => gun.Attack()).ToList();
        Loader.Frames(1);
        int alive = shots.Count(p => p);
        shots.ForEach(p => Object.Destroy(p ? p.gameObject : null));
        RemoveGun(gun);
        Loader.Frames(1);
        return alive;
    }

    [Fact]
    public void BubbleBlasterKeepsMoreBulletsAndTakesANewMaximum()
    {
        Player();
        // The limit component is read from the gun's database object, which the option changes.
        MaxNumberAliveModifier limit = ((Gun)Gungeon.Game.Items.Get("bubble_blaster")).GetComponent<MaxNumberAliveModifier>();
        var option = ModOptions.IncreaseBubbleBlasterBulletsOnScreen_Instance;
        try
        {
            // By default the option is on with a maximum of 100, so all 12 shots stay; switching
            // it off brings the limit to 10.
            Assert.Equal(100, limit.MaxNumberAlive);
            Assert.Equal(12, AliveAfterTwelveShots());
            Loader.Run("cyrerex increase-bubble-blaster-bullets-on-screen off");
            Assert.Equal(10, limit.MaxNumberAlive);
            Assert.Equal(10, AliveAfterTwelveShots());
            option.SetMaxNumber(50); // while off it waits for the next enable
            Assert.Equal(10, limit.MaxNumberAlive);
            Loader.Run("cyrerex increase-bubble-blaster-bullets-on-screen on");
            Assert.Equal(50, limit.MaxNumberAlive);
            option.SetMaxNumber(70); // while on it applies at once
            Assert.Equal(70, limit.MaxNumberAlive);
        }
        finally
        {
            Loader.Run("cyrerex increase-bubble-blaster-bullets-on-screen on");
            // The maximum is reset to 100, since SetMaxNumber leaves its value behind.
            option.SetMaxNumber(100);
        }
    }

    [Fact]
    public void ChanceBulletsSpawnsTheRandomProjectileBesidesTheFiredOne()
    {
        PlayerController player = Player();
        Gun gun = player.CurrentGun;
        // ChanceToReplace of 1 makes every shot a candidate for replacement.
        ProjectileRandomizerItem item = Give<ProjectileRandomizerItem>(45);
        item.ChanceToReplace = 1f;
        try
        {
            foreach (bool on in new[] { true, false })
            {
                Loader.Run("cyrerex change-chance-bullets " + (on ? "on" : "off"));
                var before = new HashSet<Projectile>(Object.FindObjectsOfType<Projectile>());
                Projectile fired = gun.Attack();
                // With the change on, the gun's own projectile fires and a random one is spawned
                // beside it (two new shots); off, the fired one is itself replaced (one new shot).
                List<Projectile> spawned = Object.FindObjectsOfType<Projectile>().Where(p => !before.Contains(p)).ToList();
                Assert.Equal(on, fired.name == gun.DefaultModule.projectiles[0].name);
                Assert.Equal(on ? 2 : 1, spawned.Count);
                Assert.All(spawned, p => Assert.Same(player, p.Owner));
                spawned.ForEach(p => Object.Destroy(p.gameObject));
            }
        }
        finally
        {
            Loader.Run("cyrerex change-chance-bullets on");
            item.Drop(player).TriggerDestruction();
            Loader.Frames(1);
        }
    }

    static int Buffered<T>(BraveInput input, string field)
    {
        int n = 0;
        // The private buffer is a linked list; its nodes are counted from First.
        for (var node = ReflectionHelpers.ReflectGetField<PooledLinkedList<T>>(typeof(BraveInput), field, input).First; node != null; node = node.Next) n++;
        return n;
    }

    static (int, int) Buffers(BraveInput input)
    {
        // The pair is (buffered presses, buffered holds).
        return (Buffered<BraveInput.PressAction>(input, "m_pressActions"), Buffered<BraveInput.HoldAction>(input, "m_holdActions"));
    }

    /// <summary>
    /// A frame runs after the state change, so the input is registered.
    /// </summary>
    static void Hold(BraveInput input, bool held) { input.ActiveActions.ShootAction.IsPressed = held; Loader.Frames(1); }

    /// <summary>
    /// Releases shoot, then drops any buffered shoot presses, so each case starts from empty
    /// buffers.
    /// </summary>
    static void ClearInput(BraveInput input)
    {
        Hold(input, false);
        InputHelpers.RemoveControlFromBraveInputPressActions(input, GungeonActions.GungeonActionType.Shoot);
    }

    [Fact]
    public void RaisingTheShieldEmptiesTheShootBufferAndLoweringRequeuesIt()
    {
        PlayerController player = Player();
        BraveInput input = BraveInput.GetInstanceForPlayer(player.PlayerIDX);
        ActiveShieldItem shield = Give<ActiveShieldItem>(57);
        try
        {
            Loader.Run("cyrerex clear-buffered-input-on-shield-of-the-maiden-use off");
            ClearInput(input);
            // With the option off, holding shoot while raising the shield leaves one press and one
            // hold buffered.
            Hold(input, true);
            shield.Use(player);
            Assert.True(shield.IsCurrentlyActive);
            Assert.Equal((1, 1), Buffers(input));
            shield.Use(player);

            Loader.Run("cyrerex clear-buffered-input-on-shield-of-the-maiden-use on");
            // With the option on, raising the shield empties both buffers and logs the removal.
            string log = Loader.Capture(() => shield.Use(player));
            Assert.Equal((0, 0), Buffers(input));
            Assert.Contains("Removed '1' Shoot press actions from buffer.", log);
            // Lowering the shield while shoot is still held queues one press and one hold again.
            shield.Use(player);
            Assert.False(shield.IsCurrentlyActive);
            Assert.Equal((1, 1), Buffers(input));
            // The shield is raised again, which empties the buffers.
            shield.Use(player);
            input.ActiveActions.ShootAction.IsPressed = false; // released: lowering queues nothing
            shield.Use(player);
            Assert.Equal((0, 0), Buffers(input));
        }
        finally
        {
            Loader.Run("cyrerex clear-buffered-input-on-shield-of-the-maiden-use on");
            ClearInput(input);
            player.activeItems.Remove(shield);
            Object.Destroy(shield.gameObject);
            Loader.Frames(1);
        }
    }

    [Fact]
    public void GunChangeWithShootHeldLeavesOneBufferedPress()
    {
        PlayerController player = Player();
        BraveInput input = BraveInput.GetInstanceForPlayer(player.PlayerIDX);
        try
        {
            foreach (bool on in new[] { false, true })
            {
                Loader.Run("cyrerex autofire-beams-in-blessed-mode " + (on ? "on" : "off"));
                ClearInput(input);
                // Press, release, press leaves two presses and one hold buffered.
                Hold(input, true); Hold(input, false); Hold(input, true);
                input.ActiveActions.ShootAction.IsPressed = false; // not held at the change: left alone
                player.ChangeToRandomGun();
                Assert.Equal((2, 1), Buffers(input));
                input.ActiveActions.ShootAction.IsPressed = true;
                player.ChangeToRandomGun();
                // With shoot held at the change the option leaves one press buffered; off, both
                // presses remain.
                Assert.Equal(on ? (1, 1) : (2, 1), Buffers(input));
            }
        }
        finally
        {
            Loader.Run("cyrerex autofire-beams-in-blessed-mode on");
            ClearInput(input);
            // Every gun is removed and the gun with id 10 is given back.
            foreach (Gun g in player.inventory.AllGuns.ToArray()) RemoveGun(g);
            LootEngine.GiveItemToPlayer(PickupObjectDatabase.GetById(10), player);
            Loader.Frames(1);
        }
    }

    [Fact]
    public void AttackPressesDuringATurboGunReloadCount()
    {
        PlayerController player = Player();
        Gun gun = Give<Gun>(577);
        RechargeGunModifier recharge = gun.GetComponent<RechargeGunModifier>();
        int Reload(int attacks)
        {
            player.PressReload();
            Loader.Frames(1);
            for (int i = 0; i < attacks; i++) player.PressAttack();
            int counted = ReflectionHelpers.ReflectGetField<int>(typeof(RechargeGunModifier), "m_counter", recharge);
            Loader.Frames(65);
            return counted;
        }
        try
        {
            Loader.Run("cyrerex allow-turbo-gun-reload-bonus-on-attack off");
            Loader.Frames(1);
            // With the option off, presses during the reload are not counted and the damage
            // multiplier stays 1.
            Assert.Equal(0, Reload(3));
            Assert.Equal(1f, recharge.CurrentDamageMultiplier);

            Loader.Run("cyrerex allow-turbo-gun-reload-bonus-on-attack on");
            Loader.Frames(1);
            // With it on, three presses are counted, the multiplier reaches 1.3 and the recharge
            // sound event plays.
            string log = Loader.Capture(() => Assert.Equal(3, Reload(3)));
            Assert.Equal(1.3f, recharge.CurrentDamageMultiplier, 3);
            Assert.Contains("event 'Play_WPN_RechargeGun_Recharge_01'", log);
            player.PressAttack(); // after the reload: the gun fires, and the next reload counts from zero
            Assert.Equal(1, Reload(1));
        }
        finally
        {
            Loader.Run("cyrerex allow-turbo-gun-reload-bonus-on-attack on");
            RemoveGun(gun);
            Loader.Frames(1);
        }
    }

    [Fact]
    public void BabyGoodMimicBulletsAreLeftAloneByChallengeModifiers()
    {
        PlayerController player = Player();
        AIActor prefab = EnemyDatabase.GetOrLoadByGuid("e456b66ed3664a4cb590eab3a8ff3814");
        Dungeonator.RoomHandler room = GameManager.Instance.Dungeon.data.Entrance;
        // Challenge mode stays on for both cases and is cleared in finally.
        ChallengeManager.SetChallengeMode(ChallengeModeType.ChallengeMode);
        try
        {
            foreach (bool on in new[] { true, false })
            {
                Loader.Run("cyrerex prevent-babygoodmimic-bullets-challenge-modifiers " + (on ? "on" : "off"));
                var before = new HashSet<Projectile>(Object.FindObjectsOfType<Projectile>());
                AIActor mimic = AIActor.Spawn(prefab, room.Center, room);
                // Making the player its companion owner is what makes its shots belong to the
                // player.
                mimic.CompanionOwner = player;
                var attack = (BabyGoodMimicAttackBehavior)mimic.Behaviors[0];
                Loader.Frames(1); // the attack starts
                int frames = 0;
                // Frames are stepped until the mimic has no current behavior, capped at 200.
                while (ReflectionHelpers.ReflectGetField<BehaviorBase>(typeof(AIActor), "m_currentBehavior", mimic) != null && frames < 200) { Loader.Frames(1); frames++; }
                // The attack should last NumberOfAttacks × TimeBetweenAttacks, with up to 2.5
                // frames more allowed.
                float attackTime = attack.NumberOfAttacks * attack.TimeBetweenAttacks;
                Assert.InRange(frames * Time.deltaTime, attackTime, attackTime + 2.5f * Time.deltaTime);

                List<Projectile> shots = Object.FindObjectsOfType<Projectile>().Where(p => !before.Contains(p)).ToList();
                Assert.True(shots.Count >= attack.NumberOfAttacks);
                // With the option off, the challenge modifiers make the bullets 1.5 times the
                // volley's base speed.
                float speed = attack.Volley.projectiles[0].baseData.speed * (on ? 1f : 1.5f);
                Assert.All(shots, p => { Assert.Equal(speed, p.Speed, 3); Assert.Same(player, p.Owner); });
                shots.ForEach(p => Object.Destroy(p.gameObject));
                Object.Destroy(mimic.gameObject);
            }
        }
        finally
        {
            Loader.Run("cyrerex prevent-babygoodmimic-bullets-challenge-modifiers on");
            ChallengeManager.SetChallengeMode(ChallengeModeType.None);
            Loader.Frames(1);
        }
    }
}
