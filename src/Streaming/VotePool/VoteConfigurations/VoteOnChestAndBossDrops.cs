/*
 * Lets stream chat vote on which items the game hands out. Enabling installs MonoMod hooks on the
 * boss-reward and chest-content methods, subscribes to chest opening, and starts a "drop" vote
 * pool on the first VoteChatHandler found. After the game fills boss pedestals or generates chest
 * contents, item slots are overwritten in order with the next winning votes until the winners run
 * out. Boss drops are announced at once; chest swaps are recorded and announced when that chest
 * opens. Disabling undoes each step, and all state is static.
 */
using System;
using System.Collections.Generic;

using MonoMod.RuntimeDetour;
using Dungeonator;
using Gungeon;

namespace CyreRex.Streaming.VotePool.VoteConfigurations
{
    public class VoteOnChestAndBossDrops
    {
        /// <summary>
        /// Non-null only while enabled. Disposing a hook removes its detour.
        /// </summary>
        private static Hook Hook_RoomHandler_HandleBossClearReward = null;

        private static Hook Hook_Chest_GenerateContents = null;

        /// <summary>
        /// Guards Enable and Disable, so repeated calls neither stack a second set of hooks nor
        /// dispose hooks that are already null.
        /// </summary>
        private static ModOptions.EnableOption Enabled = ModOptions.EnableOption.Off;

        /// <summary>
        /// One entry per replaced chest slot, pairing the chest with the vote and pickup put in it.
        /// A chest with two swapped items gets two entries and two notices when opened.
        /// </summary>
        private static List<Tuple<Chest, Tuple<WinningVoteResult, PickupObject>>> ChestsYetToBeOpened = new List<Tuple<Chest, Tuple<WinningVoteResult, PickupObject>>>();

        public static ModOptions.EnableOption GetEnabled() =>
            Enabled;

        /// <summary>
        /// Any option other than On or Off leaves the current state unchanged.
        /// </summary>
        public static void SetEnabled(ModOptions.EnableOption option)
        {
            if (option == ModOptions.EnableOption.On)
            {
                Enable();
            }
            else if (option == ModOptions.EnableOption.Off)
            {
                Disable();
            }
        }

        public static void Enable()
        {
            if (Enabled == ModOptions.EnableOption.Off)
            {
                Enabled = ModOptions.EnableOption.On;

                // Both methods are found by name through reflection. The hook targets are looked
                // up as private static methods of this class, so renaming a HookCall_ method makes
                // GetMethod return null.
                Hook_RoomHandler_HandleBossClearReward = new Hook(
                    typeof(RoomHandler).GetMethod("HandleBossClearReward",
                        System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Instance),
                    typeof(VoteOnChestAndBossDrops).GetMethod("HookCall_RoomHandler_HandleBossClearReward",
                        System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Static)
                    );

                Hook_Chest_GenerateContents = new Hook(
                    typeof(Chest).GetMethod("GenerateContents",
                        System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Instance),
                    typeof(VoteOnChestAndBossDrops).GetMethod("HookCall_Chest_GenerateContents",
                        System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Static)
                    );

                ETGMod.Chest.OnPostOpen += EtgMod_OnPostOpen;

                // The pool starts after the hooks are in place.
                CreateAddVotePool();
            }
        }

        public static void Disable()
        {
            if (Enabled == ModOptions.EnableOption.On)
            {
                Enabled = ModOptions.EnableOption.Off;

                Hook_RoomHandler_HandleBossClearReward.Dispose();
                Hook_RoomHandler_HandleBossClearReward = null;

                Hook_Chest_GenerateContents.Dispose();
                Hook_Chest_GenerateContents = null;

                ETGMod.Chest.OnPostOpen -= EtgMod_OnPostOpen;

                CloseAndRemoveVotePool();
            }
        }

        /// <summary>
        /// Builds the vote options from every registered item and starts the pool on the first
        /// VoteChatHandler only. Entries are skipped when the key or value is null, the trimmed key
        /// is empty, or the quality is EXCLUDED. SPECIAL and COMMON items are filtered further by
        /// ID.
        /// </summary>
        private static void CreateAddVotePool()
        {
            foreach (AStreamChatHandler chatHandler in StreamIntegration.GetInstance().GetAllChatHandlers())
            {
                if (chatHandler is VoteChatHandler votingChatHandler)
                {
                    List<string> itemList = new List<string>(Game.Items.Count);
                    foreach (KeyValuePair<string, PickupObject> pair in Game.Items.Pairs)
                    {
                        string key = pair.Key;
                        PickupObject value = pair.Value;

                        if (key == null)
                        {
                            continue;
                        }

                        if (value == null)
                        {
                            continue;
                        }

                        // Options are offered without the "gungeon:" prefix; GetNewWinningPickups
                        // adds it back when looking a winner up.
                        key = ETGMod.RemovePrefix(key, "gungeon:");
                        key = key.Trim();
                        if (key == "")
                        {
                            continue;
                        }

                        if (value.quality == PickupObject.ItemQuality.EXCLUDED)
                        {
                            continue;
                        }

                        // Inside the switch, break only leaves the switch and reaches
                        // itemList.Add, while continue skips the item. So only the listed SPECIAL
                        // IDs are kept.
                        if (value.quality == PickupObject.ItemQuality.SPECIAL)
                        {
                            // It's debatable what specifically should be removed in this list, so allow some items through.
                            switch (value.PickupObjectId)
                            {
                                case 24:
                                case 80:
                                case 86:
                                case 88:
                                case 89:
                                case 99:

                                case 127:
                                case 148:
                                case 243:
                                case 244:
                                case 245:
                                case 246:
                                case 247:
                                case 248:

                                case 316:
                                case 409:
                                case 411:
                                case 412:
                                case 414:
                                case 473:

                                case 574:
                                    break;

                                default:
                                    continue;
                            }
                        }
                        else if (value.quality == PickupObject.ItemQuality.COMMON)
                        {
                            // The reverse of the SPECIAL case: the listed COMMON IDs are skipped
                            // and all other COMMON items are kept. Items of any other quality pass
                            // straight through.
                            switch (value.PickupObjectId)
                            {
                                case 72:
                                case 76:
                                case 147:
                                case 392:
                                case 415:
                                case 654:
                                case 727:
                                    continue;
                            }
                        }

                        itemList.Add(key);
                    }

                    VotePoolType votePoolType = VotePoolType.None;
                    votePoolType |= VotePoolType.RandomVoteWins;
                    votePoolType |= VotePoolType.AllowVotersToChangeVotes;
                    votePoolType |= VotePoolType.AllowWinnersToVoteAgain;
                    votePoolType |= VotePoolType.AllowDuplicateOptionWinners;
                    votePoolType |= VotePoolType.EnableVoteCommandShortcut;
                    votingChatHandler.StartVotePool("drop", itemList,
                        "Which Gungeon item do you want to see next? Enter with any MtG-style item or gun name!",
                        1, 0, votePoolType);
                    // Stops after the first voting handler, matching the handlers that
                    // CloseAndRemoveVotePool and GetNewWinningVotes use.
                    break;
                }
            }
        }

        private static void CloseAndRemoveVotePool()
        {
            // The pool is closed on the first voting chat handler found, the one that
            // CreateAddVotePool started it on.
            foreach (AStreamChatHandler chatHandler in StreamIntegration.GetInstance().GetAllChatHandlers())
            {
                if (chatHandler is VoteChatHandler votingChatHandler)
                {
                    votingChatHandler.CloseAndRemoveVotePool("drop");
                    break;
                }
            }
        }

        private static List<WinningVoteResult> GetNewWinningVotes(int winnersToGet = 1)
        {
            // Asks the first voting chat handler found, the one that CreateAddVotePool started the
            // pool on. With no voting handler, an empty list comes back.
            foreach (AStreamChatHandler chatHandler in StreamIntegration.GetInstance().GetAllChatHandlers())
            {
                if (chatHandler is VoteChatHandler votingChatHandler)
                {
                    return votingChatHandler.GetNewWinningVotes("drop", winnersToGet);
                }
            }

            return new List<WinningVoteResult>();
        }

        /// <summary>
        /// Asks for up to winnersToGet winners but can return fewer. A winning option that doesn't
        /// resolve to an item is dropped and not replaced. Example: asking for 3 with one unknown
        /// name returns 2. Zero or a negative count returns an empty list without querying the
        /// pool.
        /// </summary>
        private static List<Tuple<WinningVoteResult, PickupObject>> GetNewWinningPickups(int winnersToGet = 1)
        {
            if (winnersToGet <= 0)
                return new List<Tuple<WinningVoteResult, PickupObject>>();

            List<Tuple<WinningVoteResult, PickupObject>> pickupsWon = new List<Tuple<WinningVoteResult, PickupObject>>(winnersToGet);
            foreach (WinningVoteResult win in GetNewWinningVotes(winnersToGet))
            {
                string id = win.WinningOption;
                // A name without a namespace, such as "abc", becomes "gungeon:abc". A name that
                // already contains ':' is looked up as it is.
                if (!id.Contains(":"))
                    id = "gungeon:" + id;

                PickupObject pickup = Game.Items.Get(id);
                if (pickup == null)
                    continue;

                pickupsWon.Add(new Tuple<WinningVoteResult, PickupObject>(win, pickup));
            }

            return pickupsWon;
        }

        /// <summary>
        /// The wording depends on the pickup type, checked as Gun, then PassiveItem, then
        /// PlayerItem; anything else falls to the last message.
        /// </summary>
        private static string GetNotificationMessageFromVote(Tuple<WinningVoteResult, PickupObject> winningPickup)
        {
            if (winningPickup.Item2 is Gun)
            {
                return $"'{winningPickup.Item1.UserName}'s favorite gun!";
            }
            else if (winningPickup.Item2 is PassiveItem)
            {
                return $"'{winningPickup.Item1.UserName}' thinks this makes things better.";
            }
            else if (winningPickup.Item2 is PlayerItem)
            {
                return $"'{winningPickup.Item1.UserName}' wants you to carry their burden.";
            }
            else
            {
                return $"'{winningPickup.Item1.UserName}' must hate you.";
            }
        }

        /// <summary>
        /// A notice is shown only when the pickup has a sprite and both the UI root and its
        /// notification controller exist. Otherwise the reason is logged and nothing is displayed.
        /// </summary>
        private static void DoNotificationOfVotedItem(Tuple<WinningVoteResult, PickupObject> winningPickup)
        {
            Console.WriteLine($"VoteOnChestAndBossDrop: Attempting to do notification!");
            if (winningPickup.Item2.sprite == null)
            {
                Console.WriteLine($"VoteOnChestAndBossDrop: PickupObject sprite is null! Notification will not have a sprite!");
            }
            else if (GameUIRoot.Instance == null)
            {
                Console.WriteLine($"VoteOnChestAndBossDrop: GameUIRoot instance is null! Cannot display notification!");
            }
            else if (GameUIRoot.Instance.notificationController == null)
            {
                Console.WriteLine($"VoteOnChestAndBossDrop: UINotificationController is null! Cannot display notification!");
            }
            else
            {
                GameUIRoot.Instance.notificationController.DoCustomNotification(
                    "Powered by Twitch!",
                    GetNotificationMessageFromVote(winningPickup),
                    winningPickup.Item2.sprite.Collection,
                    winningPickup.Item2.sprite.spriteId,
                    UINotificationController.NotificationColor.PURPLE,
                    true,
                    false
                    );
            }
        }

        // Boss reward hook.
        private static void HookCall_RoomHandler_HandleBossClearReward(Action<RoomHandler> orig, RoomHandler self)
        {
            // The original runs first, so the game has already spawned and filled the pedestals.
            // This code then searches the whole scene and overwrites only the boss reward
            // pedestals.
            orig(self);

            Console.WriteLine($"VoteOnChestAndBossDrop: RoomHandler.HandleBossClearReward called. Building boss drop rewards from voting results.");
            try
            {
                RewardPedestal[] pedestals = UnityEngine.Object.FindObjectsOfType<RewardPedestal>();
                List<RewardPedestal> pedestalsForVote = new List<RewardPedestal>(pedestals.Length);
                foreach (RewardPedestal pedestal in pedestals)
                {
                    if (!pedestal.IsBossRewardPedestal)
                    {
                        continue;
                    }

                    pedestalsForVote.Add(pedestal);
                }

                if (pedestalsForVote.Count == 0)
                {
                    Console.WriteLine($"VoteOnChestAndBossDrop: Did not find any reward pedestals that meet criteria!");
                    return;
                }

                // Pedestals are filled in the order found until winners run out; the rest keep the
                // game's reward. Example: 2 pedestals and 1 valid winner replaces only the first.
                List<Tuple<WinningVoteResult, PickupObject>> winningPickups = GetNewWinningPickups(pedestalsForVote.Count);
                foreach (RewardPedestal pedestal in pedestalsForVote)
                {
                    if (winningPickups.Count == 0)
                    {
                        Console.WriteLine($"VoteOnChestAndBossDrop: Not enough winning votes to fill all the reward pedestals!");
                        return;
                    }

                    Console.WriteLine($"VoteOnChestAndBossDrop: Filling reward pedestal with item: {winningPickups[0].Item2.PickupObjectId} '{winningPickups[0].Item2.name}'.");
                    pedestal.contents = winningPickups[0].Item2;
                    DoNotificationOfVotedItem(winningPickups[0]);
                    winningPickups.RemoveAt(0);
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and swallowed, so pedestals not yet overwritten keep the
                // game's contents.
                Console.WriteLine(e.ToString());
            }
        }

        // Chest hook.
        private static List<PickupObject> HookCall_Chest_GenerateContents(
            Func<Chest, PlayerController, int, Random, List<PickupObject>> orig,
            Chest self, PlayerController player, int tierShift, Random safeRandom)
        {
            Console.WriteLine($"VoteOnChestAndBossDrops: Chest.GenerateContents() called. Building chest contents from voting results.");

            // Only Gun, PassiveItem and PlayerItem entries are replaced; other pickups in the
            // chest keep their slots.
            List<PickupObject> chestContents = orig(self, player, tierShift, safeRandom);
            try
            {
                List<int> itemIndices = new List<int>(chestContents.Count);
                for (int i = 0; i < chestContents.Count; i++)
                {
                    PickupObject content = chestContents[i];
                    if (!(content is Gun) && !(content is PassiveItem) && !(content is PlayerItem))
                    {
                        continue;
                    }

                    itemIndices.Add(i);
                }

                if (itemIndices.Count == 0)
                {
                    Console.WriteLine($"VoteOnChestAndBossDrops: Chest doesn't contain any items or guns!");
                    return chestContents;
                }

                // Example: contents [gun, other pickup, passive] give indices 0 and 2, so two
                // winners are requested.
                List<Tuple<WinningVoteResult, PickupObject>> winningPickups = GetNewWinningPickups(itemIndices.Count);

                foreach (int idx in itemIndices)
                {
                    if (winningPickups.Count == 0)
                    {
                        Console.WriteLine($"VoteOnChestAndBossDrop: Not enough winning votes to fill all chest contents!");
                        return chestContents;
                    }

                    Console.WriteLine($"VoteOnChestAndBossDrop: Replacing chest contents {(chestContents[idx].PickupObjectId)} '{chestContents[idx].name}' with {winningPickups[0].Item2.PickupObjectId} '{winningPickups[0].Item2.name}'.");
                    chestContents[idx] = winningPickups[0].Item2;

                    // Recorded so that EtgMod_OnPostOpen can announce the vote when this chest is
                    // opened.
                    ChestsYetToBeOpened.Add(new Tuple<Chest, Tuple<WinningVoteResult, PickupObject>>(self, winningPickups[0]));
                    winningPickups.RemoveAt(0);
                }

                return chestContents;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return chestContents;
            }
        }

        /// <summary>
        /// Announces and removes every entry for the opened chest, and prunes entries whose chest
        /// reads as null. After each RemoveAt, i-- keeps the loop on the element that shifted into
        /// that index.
        /// </summary>
        private static void EtgMod_OnPostOpen(Chest chest, PlayerController pc)
        {
            if (chest == null)
                return;

            for (int i = 0; i < ChestsYetToBeOpened.Count; i++)
            {
                if (ChestsYetToBeOpened[i].Item1 == null)
                {
                    ChestsYetToBeOpened.RemoveAt(i);
                    i--;
                    continue;
                }

                if (ChestsYetToBeOpened[i].Item1 == chest)
                {
                    DoNotificationOfVotedItem(ChestsYetToBeOpened[i].Item2);
                    ChestsYetToBeOpened.RemoveAt(i);
                    i--;
                }
            }
        }
    }
}
