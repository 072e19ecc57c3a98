/*
 * Tests chat voting in two ways. Some tests drive a live chat connection and the game loop: they
 * post viewer lines, then wait for the channel replies and the printed log. The others call
 * VotePool directly and check the ResultReason flags, vote lists and winners it returns. The chat
 * tests share the one VoteChatHandler registered with StreamIntegration, so each one closes its
 * pools, disconnects and restores the handler list in finally blocks, leaving a clean state for
 * the next test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChatServer;
using CyreRex.Streaming;
using CyreRex.Streaming.VotePool;
using Dungeonator;
using Xunit;
using Object = UnityEngine.Object;
using T = CyreRex.Streaming.VotePool.VotePoolType;
using R = CyreRex.Streaming.VotePool.ResultReason;

namespace CyreRex.Tests
{
    /// <summary>A chat handler that handles nothing.</summary>
    sealed class IdleHandler : AStreamChatHandler
    {
        protected override void Registered() { }
        protected override void Deregistering() { }
        /// <summary>
        /// All three overrides are empty, so registering this handler only changes the order of
        /// handlers the hub holds.
        /// </summary>
        protected override void HandleGungeonCommandsInternal(LinkedList<IncomingChatMessage> incomingMessages) { }
    }

    public class VoteTests
    {
        /// <summary>
        /// Single throws unless exactly one VoteChatHandler is registered, so the reward test's
        /// deregister and re-register must leave one in place.
        /// </summary>
        static VoteChatHandler Handler { get { return StreamIntegration.GetInstance().GetAllChatHandlers().OfType<VoteChatHandler>().Single(); } }

        /// <summary>
        /// Matches a prefix against every line the server has ever received, so a reply sent during
        /// an earlier call also counts here.
        /// </summary>
        static bool Sent(IrcChatServer server, string reply) { return server.ReceivedLines.Any(l => l.StartsWith("PRIVMSG #chan :" + reply)); }

        /// <summary>Posts the "viewer: text" lines and runs frames until every reply is in the channel; returns what was printed.
        /// The chat account's send window lets a priority fill only part of it, so each call's replies share a priority.</summary>
        static string Chat_(IrcChatServer server, string[] lines, params string[] replies)
        {
            // The wait predicate ignores the printed output and polls the server's received lines;
            // the action posts the viewer lines.
            string log = Chat.FramesUntil(_ => replies.All(r => Sent(server, r)), () =>
            {
                // Splits at the first colon and skips the following colon and space, so "alice:
                // !fruit apple" posts "!fruit apple" as user alice; a line with no colon makes
                // Substring throw.
                foreach (string l in lines) server.Post(l.Substring(0, l.IndexOf(':')), l.Substring(l.IndexOf(':') + 2));
            });
            // Checked again after the wait so that a timeout names the missing reply.
            foreach (string r in replies) Assert.True(Sent(server, r), "no reply: " + r);
            return log;
        }

        /// <summary>
        /// Stamps the vote with DateTime.Now, so the deadline test builds its votes by hand with
        /// chosen times.
        /// </summary>
        static VoteResult V(VotePool pool, string user, params string[] options) { return pool.AddVote(new Vote(user, options.ToList(), DateTime.Now)); }

        /// <summary>
        /// Gives "option/user" pairs joined by spaces, or an empty string when there are no new
        /// winners.
        /// </summary>
        static string Winners(VotePool pool, int count) { return string.Join(" ", pool.GetNewWinningVotes(count).Select(w => w.WinningOption + "/" + w.UserName)); }

        [Fact]
        public void ViewersCommandsGetTheirRepliesInChat()
        {
            Loader.Start();
            Handler.StartVotePool("pick", new List<string> { "a", "b" }, "Pick.", 2, 0, T.RandomVoteWins | T.AllowVotersToChangeVotes | T.IncomingVotesAppendOldVotes | T.EnableVoteCommandShortcut);
            // Given 1 as its time argument, so its deadline has passed by the reconnect and
            // carol's vote there gets the closed reply.
            Handler.StartVotePool("late", new List<string> { "x" }, "Late.", 1, 1, T.HighestVoteWins | T.EnableVoteCommandShortcut);
            IrcChatServer server = Chat.Connect();
            try
            {
                // Started after connecting, so its announcement is waited for in the channel.
                Handler.StartVotePool("fruit", new List<string> { "apple", "pear" }, "Pick a fruit!", 1, 0, T.HighestVoteWins | T.EnableVoteCommandShortcut);
                Assert.NotNull(server.WaitForLine(l => l == "PRIVMSG #chan :A new voting pool is open! Use '!gungeon vote fruit' to vote in this pool! Pick a fruit!"));
                // In order: alice's first vote is accepted; her second is refused because this
                // pool doesn't allow changes; "apple,pear" exceeds the limit of 1; kiwi isn't an
                // option.
                Chat_(server, new[] { "alice: !fruit apple", "alice: !g vote fruit pear", "bob: !fruit apple,pear", "bob: !gungeon vote fruit kiwi" },
                    "@alice: Vote successful! You're now voted for 1 options. Votes: apple",
                    "@alice: You can't change your vote in this vote pool!",
                    "@bob: You've voted for too many options! The max number of votes is 1.",
                    "@bob: No valid vote options detected!");
                // Covers a bare prefix, an unknown command, vote with no pool, an unknown pool,
                // and a shortcut with no options; pools are listed in the order they were started.
                Chat_(server, new[] { "carol: !g", "carol: !gungeon dance", "carol: !g vote", "carol: !g vote nope", "carol: !fruit" },
                    "@carol: Use '!gungeon/!g' to send commands to the game!",
                    "@carol: That command couldn't be processed!",
                    "@carol: Current active voting pools: pick, late, fruit",
                    "@carol: Not an active voting pool! Current active voting pools: pick, late, fruit",
                    "@carol: Use '!gungeon vote fruit' to vote in this pool! Pick a fruit!");
                // Alice is the only voter, so asking for 2 winners returns one.
                Assert.Equal("apple/alice", string.Join(" ", Handler.GetNewWinningVotes("fruit", 2).Select(w => w.WinningOption + "/" + w.UserName)));

                // A new connection has a new send window.
                Chat.Disconnect(server);
                server = Chat.Connect();
                // Alice has already won fruit. Dave's repeated "a" changes nothing, and "b,-a"
                // swaps a for b, which is a net change of 0. Erin's plain text is logged, but
                // command lines are not.
                string log = Chat_(server, new[] { "alice: !fruit pear", "carol: !late x", "dave: !pick a", "dave: !pick a", "dave: !pick b,-a", "erin: hello" },
                    "@alice: You've already won this vote pool and can't win again!",
                    "@carol: Voting is closed! Sorry!",
                    "@dave: Vote successful! You're now voted for 1 options (+1 change). Votes: a",
                    "@dave: Vote ignored: No meaningful change would happen!",
                    "@dave: Vote successful! You're now voted for 1 options (+0 change). Votes: b");
                Assert.Contains("StreamIntegration: Message from chat: erin: hello", log);
                Assert.DoesNotContain("Message from chat: dave", log);
            }
            finally
            {
                // Closes all three pools so that the shared handler holds none when the next test
                // runs.
                foreach (string pool in new[] { "pick", "late", "fruit" }) Handler.CloseAndRemoveVotePool(pool);
                Chat.Disconnect(server);
            }
        }

        [Fact]
        public void VotesAppendOrReplaceTrimDuplicatesAndInvalidsAndRemoveWithMinus()
        {
            // Without the append flag, each accepted vote replaces the voter's earlier options.
            VotePool replace = new VotePool(new List<string> { "a", "b", "c" }, "r", "", 2, 0, T.HighestVoteWins | T.AllowVotersToChangeVotes);
            // The second "a" is dropped as a duplicate and "x" as invalid, leaving only a.
            VoteResult r = V(replace, "u", "a", "a", "x");
            Assert.Equal(R.VotesChanged | R.DuplicateVotesTrimmed | R.InvalidVotesTrimmed, r.Reason);
            Assert.Equal(new[] { "a" }, r.CurrentVotes);
            Assert.Equal(new[] { "b" }, V(replace, "u", "b").CurrentVotes);
            Assert.Equal(R.NoNewVoteOptions, V(replace, "u", "b").Reason);
            // Removing c, which u doesn't hold, is trimmed, and nothing else changes.
            Assert.Equal(R.NoNewVoteOptions | R.UnnecessaryRemoveVotesTrimmed, V(replace, "u", "-c").Reason);
            Assert.Equal(R.NoExistingVote | R.UnnecessaryRemoveVotesTrimmed, V(replace, "w", "-a").Reason);
            // An unknown option with a minus sign also counts as invalid.
            Assert.Equal(R.NoValidVoteOptions | R.InvalidVotesTrimmed, V(replace, "w", "x", "-y").Reason);
            Assert.Equal("b/u", Winners(replace, 2)); // the replaced vote for a is gone

            VotePool append = new VotePool(new List<string> { "a", "b", "c" }, "p", "", 2, 0, T.HighestVoteWins | T.AllowVotersToChangeVotes | T.IncomingVotesAppendOldVotes);
            V(append, "u", "a");
            // New options are placed ahead of the ones already held.
            Assert.Equal(new[] { "b", "a" }, V(append, "u", "b").CurrentVotes);
            // u already holds 2 options, the pool's limit.
            Assert.Equal(R.VoteLimitReached, V(append, "u", "c").Reason);
            // Removing a in the same vote frees a slot, so c is accepted and placed first.
            r = V(append, "u", "c", "-a");
            Assert.Equal(R.VotesChanged, r.Reason);
            Assert.Equal(new[] { "c", "b" }, r.CurrentVotes);
            Assert.Equal(new[] { "a" }, r.RemovedVoteOptions);
            // b is already held and a is no longer held, so both parts are trimmed.
            Assert.Equal(R.NoNewVoteOptions | R.UnnecessaryAddVotesTrimmed | R.UnnecessaryRemoveVotesTrimmed, V(append, "u", "b", "-a").Reason);
            // "-b" and "b" name the same option and are reported as a duplicate.
            Assert.Equal(R.VotesChanged | R.DuplicateVotesTrimmed, V(append, "u", "-b", "b").Reason);
            Assert.Equal("c/u", Winners(append, 2));

            // With no type given, votes can't be changed, and cancelling is refused for the same
            // reason.
            VotePool fixedVotes = new VotePool(new List<string> { "a", "b" }, "f", "", 1);
            V(fixedVotes, "u", "a");
            Assert.Equal(R.CantChangeExistingVote, V(fixedVotes, "u", "b").Reason);
            Assert.Equal(R.CantChangeExistingVote, fixedVotes.CancelVotesByUser("u", DateTime.Now));
        }

        [Fact]
        public void PastWinnersVoteAgainOnlyWhenAllowedAndCountAgainstLimitsWhenSet()
        {
            VotePool once = new VotePool(new List<string> { "a", "b", "c" }, "o", "", 2);
            V(once, "u", "a", "b");
            Winners(once, 1);
            // The first win also removed u's vote for b, so nothing is left to win.
            Assert.Equal("", Winners(once, 1)); // the winner's other vote went with the win
            Assert.Equal(R.WinnersNotAllowedToVote, V(once, "u", "c").Reason);

            VotePool again = new VotePool(new List<string> { "a", "b" }, "g", "", 1, 0, T.HighestVoteWins | T.AllowWinnersToVoteAgain);
            V(again, "u", "a");
            Winners(again, 1);
            Assert.Equal(R.VotesChanged, V(again, "u", "b").Reason);

            VotePool counted = new VotePool(new List<string> { "a", "b" }, "c", "", 1, 0, T.HighestVoteWins | T.AllowWinnersToVoteAgain | T.WinnerVotesCountAgainstLimits);
            V(counted, "u", "a");
            Winners(counted, 1);
            // The won option still counts toward the limit of 1, so b is refused and a is reported
            // as already won.
            VoteResult r = V(counted, "u", "b");
            Assert.Equal(R.VoteLimitReached, r.Reason);
            Assert.Equal(new[] { "a" }, r.PreviousWonOptions);
        }

        [Fact]
        public void WinnersAreHighestOrRandomAndRepeatOnlyWhenDuplicatesAllowed()
        {
            // Builds a pool where a has three single votes and b has one.
            Func<T, VotePool> pool = type =>
            {
                VotePool p = new VotePool(new List<string> { "a", "b", "c" }, "w", "", 1, 0, type);
                foreach (string u in new[] { "u1", "u2", "u3" }) V(p, u, "a");
                V(p, "u4", "b");
                return p;
            };
            VotePool once = pool(T.HighestVoteWins);
            // a wins first with 3 votes and then leaves the pool, so five requests yield only two
            // winners.
            Assert.Equal(new[] { "a", "b" }, once.GetNewWinningVotes(5).Select(w => w.WinningOption));
            Assert.Equal(R.NoValidVoteOptions | R.InvalidVotesTrimmed, V(once, "u5", "a").Reason); // a won: no longer an option
            Assert.Empty(once.GetNewWinningVotes(1));
            // With duplicate winners allowed, each win takes one vote: a wins with 3 votes, then
            // with the 2 left, and the two wins come from different voters.
            List<WinningVoteResult> twice = pool(T.HighestVoteWins | T.AllowDuplicateOptionWinners).GetNewWinningVotes(2);
            Assert.Equal(new[] { "a", "a" }, twice.Select(w => w.WinningOption));
            Assert.Equal(new[] { 3, 2 }, twice.Select(w => w.VotesForOption));
            Assert.Equal(2, twice.Select(w => w.UserName).Distinct().Count());

            // Random: every vote is drawn once, from its own voter, whatever the order.
            List<WinningVoteResult> random = pool(T.RandomVoteWins | T.AllowDuplicateOptionWinners).GetNewWinningVotes(9);
            Assert.Equal(new[] { "a/u1", "a/u2", "a/u3", "b/u4" }, random.Select(w => w.WinningOption + "/" + w.UserName).OrderBy(s => s));
            // Every draw removes one vote, so the totals fall 4, 3, 2, 1.
            Assert.Equal(new[] { 4, 3, 2, 1 }, random.Select(w => w.TotalVotesWhenWon));
            // Without duplicates, a's first win removes its other two votes, leaving a and b.
            Assert.Equal(2, pool(T.RandomVoteWins).GetNewWinningVotes(9).Count); // a's other votes go with its win
        }

        [Fact]
        public void VotingEndsAtTheDeadlineOrWhenClosed()
        {
            VotePool timed = new VotePool(new List<string> { "a" }, "t", "", 1, 60);
            // A vote one second before the deadline counts; a vote at the deadline itself is
            // expired.
            Assert.Equal(R.VotesChanged, timed.AddVote(new Vote("u", new List<string> { "a" }, timed.TimeVotingWillEnd.Value.AddSeconds(-1))).Reason);
            Assert.Equal(R.VotePeriodExpired, timed.AddVote(new Vote("w", new List<string> { "a" }, timed.TimeVotingWillEnd.Value)).Reason);
            timed.CloseVoting();
            // Once closed, both flags are reported.
            Assert.Equal(R.VoteClosed | R.VotePeriodExpired, timed.AddVote(new Vote("w", new List<string> { "a" }, DateTime.MaxValue)).Reason);

            // A time argument of 0 gives no deadline, so even DateTime.MaxValue is accepted.
            VotePool open = new VotePool(new List<string> { "a" }, "n", "", 1, 0);
            Assert.Null(open.TimeVotingWillEnd);
            Assert.Equal(R.VotesChanged, open.AddVote(new Vote("u", new List<string> { "a" }, DateTime.MaxValue)).Reason);
        }

        [Fact]
        public void ViewersVoteTheNextChestAndBossReward()
        {
            Loader.Start();
            RewardManager rm = GameManager.Instance.RewardManager;
            PlayerController player = GameManager.Instance.PrimaryPlayer;
            Func<Chest> chest = () =>
            {
                // Spawns a chest at this room's reward spot and unlocks it before it is opened.
                Chest c = Chest.Spawn(rm.A_Chest, player.CurrentRoom.GetBestRewardLocation(new IntVector2(2, 1)));
                c.ForceUnlock();
                return c;
            };
            // Snapshot used to destroy only the debris this test creates.
            List<DebrisObject> debrisBefore = StaticReferenceManager.AllDebris.ToList();
            // Another chat handler comes before the voting one.
            StreamIntegration hub = StreamIntegration.GetInstance();
            VoteChatHandler votes = Handler;
            IdleHandler idle = new IdleHandler();
            // Re-registering after the idle handler puts it first in the order.
            hub.DeregisterChatHandler(votes); hub.RegisterChatHandler(idle); hub.RegisterChatHandler(votes);
            IrcChatServer server = Chat.Connect();
            try
            {
                // Turning the setting on opens the "drop" pool, which the next line waits for.
                Assert.Contains("'vote-on-chest-and-boss-drops' set to: On", Loader.Run("cyrerex vote-on-chest-and-boss-drops on"));
                Assert.NotNull(server.WaitForLine(l => l.StartsWith("PRIVMSG #chan :A new voting pool is open! Use '!gungeon vote drop'")));
                Chat_(server, new[] { "alice: !drop scope" }, "@alice: Vote successful! You're now voted for 1 options. Votes: scope");
                Chest voted = chest();
                // Opening the chest uses alice's vote and prints the credit notification.
                string log = Chat.FramesUntil(o => o.Contains("Notification: Powered"), () => voted.Open(player));
                Assert.Equal(new[] { "scope" }, voted.contents.Select(c => c.name)); // an item in a gun chest
                Assert.Contains("Notification: Powered by Twitch! 'alice' thinks this makes things better.", log);

                Chat_(server, new[] { "bob: !drop railgun" }, "@bob: Vote successful! You're now voted for 1 options. Votes: railgun");
                // Clears the existing pedestals so that only the one from the boss clear remains
                // to be found.
                foreach (RewardPedestal p in Object.FindObjectsOfType<RewardPedestal>()) Object.DestroyImmediate(p.gameObject);
                RoomHandler boss = GameManager.Instance.Dungeon.data.rooms.First(r => r.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS);
                // Clearing the boss room spawns the reward from bob's vote.
                log = Chat.FramesUntil(o => o.Contains("Notification: Powered"), boss.OnEnemiesCleared);
                Assert.Equal("railgun", Object.FindObjectsOfType<RewardPedestal>().Single(p => p.IsBossRewardPedestal).contents.name);
                Assert.Contains("Notification: Powered by Twitch! 'bob's favorite gun!", log);

                // Off: the pool closes (a vote still in it is gone) and chests keep what they rolled.
                Chat_(server, new[] { "alice: !drop scope" }, "@alice: Vote successful! You're now voted for 1 options. Votes: scope");
                Loader.Run("cyrerex vote-on-chest-and-boss-drops off");
                Chest rolled = chest();
                // Posts carol's vote in the same action; waiting for it in the log shows that chat
                // was processed after the pool closed.
                log = Chat.FramesUntil(o => o.Contains("Message from chat: carol"), () => { rolled.Open(player); server.Post("carol", "!drop scope"); });
                // The chest holds the one gun it rolled, not the scope alice voted for.
                Assert.IsAssignableFrom<Gun>(Assert.Single(rolled.contents));
                Assert.DoesNotContain("GenerateContents", log);
                Assert.DoesNotContain("Notification: Powered", log);
                Assert.Contains("StreamIntegration: Message from chat: carol: !drop scope", log);
            }
            finally
            {
                // Turned off again here in case the test stopped before the earlier off command.
                Loader.Run("cyrerex vote-on-chest-and-boss-drops off");
                hub.DeregisterChatHandler(idle);
                Chat.Disconnect(server);
                // Destroys only the debris that appeared during the test.
                foreach (DebrisObject d in StaticReferenceManager.AllDebris.Except(debrisBefore).ToArray()) Object.DestroyImmediate(d.gameObject);
            }
        }
    }
}
