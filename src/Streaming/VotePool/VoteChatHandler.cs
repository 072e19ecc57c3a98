/*
 * Turns chat vote commands into votes on named vote pools and answers each one in chat, while game
 * code opens, reads and closes those pools. Pools live in a dictionary keyed by name, and every
 * access, from chat handling or from the game-facing methods, happens under VotePoolLockObject.
 * During each StreamIntegration message pass, commands such as '!g vote <pool> <options>' or, for
 * pools with the shortcut flag, '!<pool> <options>' are removed from the shared list and sent to
 * HandleVoteCommand, which builds a Vote and maps the pool's result to a reply. Replies are
 * collected locally and queued and sent only after the pool lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyreRex.Streaming.VotePool;
using CyreRex.Utilities;

namespace CyreRex.Streaming.VotePool
{
    /// <summary>
    /// An example chat handler that handles voting with chat's commands. 
    /// </summary>
    public class VoteChatHandler : AStreamChatHandler
    {
        /// <summary>
        /// Both callbacks only write to the console; they run from RegisterChatHandler and
        /// DeregisterChatHandler after the integration lock is released.
        /// </summary>
        protected override void Registered()
        {
            Console.WriteLine("VoteChatHandler registered with StreamIntegration instance!");
        }

        protected override void Deregistering()
        {
            Console.WriteLine("VoteChatHandler deregistering from StreamIntegration instance!");
        }

        /// <summary>
        /// Walks the list StreamIntegration shares with all handlers and removes each message it
        /// answers, so it neither reaches later handlers nor gets the 'couldn't be processed'
        /// reply. '!g' commands other than 'vote' stay in the list.
        /// </summary>
        protected override void HandleGungeonCommandsInternal(LinkedList<IncomingChatMessage> incomingMessages)
        {
            LinkedList<OutgoingChatMessage> outgoingChatMessages = new LinkedList<OutgoingChatMessage>();
            lock(VotePoolLockObject)
            {
                var node = incomingMessages.First;
                while (node != null)
                {
                    var message = node.Value;
                    // Only messages starting with '!' are examined; SplitMsgParts splits on single
                    // spaces, so two spaces in a row give an empty part.
                    if (message.Msg.StartsWith("!"))
                    {
                        var parts = message.SplitMsgParts;
                        string whatToDo = "";
                        if (parts[0] == "!g" || parts[0] == "!gungeon")
                        {
                            // For example '!g vote' gives 2 parts and lists the pools; '!g vote
                            // weapon a,b' names pool 'weapon' at parts[2], with options from
                            // parts[3] on.
                            if (parts.Length > 1 && parts[1] == "vote")
                            {
                                if (parts.Length == 2)
                                {
                                    //Gungeon-wide vote ask
                                    outgoingChatMessages.AddLast(new OutgoingChatMessage(message.Service, null, "@" + message.From + ": Current active voting pools: " + string.Join(", ", VotePools.Keys.ToArray()), OutgoingChatMessage.MessagePriority.LowPriority, true));
                                }
                                else
                                {
                                    whatToDo = parts[2];
                                    if (!VotePools.TryGetValue(whatToDo, out VotePool pool))
                                    {
                                        //No such vote pool!
                                        outgoingChatMessages.AddLast(new OutgoingChatMessage(message.Service, null, "@" + message.From + ": Not an active voting pool! Current active voting pools: " + string.Join(", ", VotePools.Keys.ToArray()), OutgoingChatMessage.MessagePriority.LowPriority, true));
                                    }
                                    else
                                    {
                                        HandleVoteCommand(message, parts, whatToDo, 3, pool, outgoingChatMessages);
                                    }
                                }
                                // Removed whether or not the pool existed, so a wrong pool name
                                // gets only this handler's reply.
                                node = incomingMessages.RemoveAndGetNextNode(node);
                                continue;
                            }
                        }
                        else
                        {
                            // Shortcut form: '!weapon a,b' matches a pool whose Name is 'weapon'
                            // and whose type has EnableVoteCommandShortcut, with options starting
                            // at parts[1]. The first matching pool in dictionary order is used;
                            // break leaves the loop because the node has already moved on.
                            bool handledShortcut = false;
                            foreach (var votePool in VotePools)
                            {
                                if (votePool.Value.TypeOfVotePool.HasFlag(VotePoolType.EnableVoteCommandShortcut) && "!"+votePool.Value.Name == parts[0])
                                {
                                    HandleVoteCommand(message, parts, parts[0].RemovePrefix("!"), 1, votePool.Value, outgoingChatMessages);
                                    node = incomingMessages.RemoveAndGetNextNode(node);
                                    handledShortcut = true;
                                    break;
                                }
                            }
                            // Without this continue, node.Next below would skip the message after
                            // the removed one.
                            if (handledShortcut)
                                continue;
                        }
                    }
                    node = node.Next;
                }
            }
            // Sending goes through StreamIntegration.SendMessages, which takes the integration
            // lock; doing it after the pool lock is released keeps the two locks from being held
            // together here.
            QueueOutgoingMessages(outgoingChatMessages);
            SendQueuedOutgoingMessages();
        }

        /// <summary>
        /// partsCommandOffset is the index of the first option token: 3 for the '!g vote
        /// &lt;pool&gt;' form and 1 for the shortcut form. When there are no option tokens the pool
        /// description is returned instead of a vote.
        /// </summary>
        private void HandleVoteCommand(IncomingChatMessage message, string[] parts, string votePoolName, int partsCommandOffset, VotePool votePool, LinkedList<OutgoingChatMessage> outgoingChatMessages)
        {
            if (parts.Length == partsCommandOffset)
            {
                //Vote pool "what" ask
                outgoingChatMessages.AddLast(new OutgoingChatMessage(message.Service, null, "@" + message.From + ": " + BuildVotePoolMessageString(votePoolName), OutgoingChatMessage.MessagePriority.LowPriority, true));
            }
            else
            {
                // Each token may hold several options joined by commas: parts
                // '!g','vote','weapon','a,b','c' with offset 3 give options a, b, c. The capacity
                // is only an initial size, as commas add entries, and 'a,,b' adds an empty string
                // that is left to the pool to judge.
                List<string> votingOptions = new List<string>(parts.Length - partsCommandOffset);
                for (int i = partsCommandOffset; i < parts.Length; i++)
                {
                    string votePart = parts[i];
                    string[] orParts = votePart.Split(',');
                    foreach (string orPart in orParts)
                    {
                        votingOptions.Add(orPart);
                    }
                }
                // The vote is stamped with the chat message's time, not the time it is processed.
                VoteResult result = votePool.AddVote(new Vote(message.From, votingOptions, message.Time));
                Console.WriteLine(string.Format("Vote result: {0} {1} {2} {3} {4}", result.Reason, result.UserName, result.AddedVoteOptions.Count, result.RemovedVoteOptions.Count, result.PreviousVoteOptions.Count));
                // Reason is a flag set tested branch by branch in this order, so when several
                // flags are set the earliest matching branch picks the reply and VotesChanged wins
                // over all others. For pools with IncomingVotesAppendOldVotes the reply shows the
                // count change with its sign: a diff of 2 prints '+2', 0 prints '+0' and -1 prints
                // '-1'.
                if (result.Reason.HasFlag(ResultReason.VotesChanged))
                {
                    //Successful voting of some kind
                    if(votePool.TypeOfVotePool.HasFlag(VotePoolType.IncomingVotesAppendOldVotes))
                        outgoingChatMessages.AddLast(new OutgoingChatMessage(message.Service, null, string.Format("@{0}: Vote successful! You're now voted for {1} options ({2}{3} change). Votes: {4}", message.From, result.TotalCurrentVotes, result.CurrentVotesCountDiff >= 0 ? "+" : "", result.CurrentVotesCountDiff, string.Join(", ", result.CurrentVotes.ToArray())), OutgoingChatMessage.MessagePriority.LowestPriority, true));
                    else
                        outgoingChatMessages.AddLast(new OutgoingChatMessage(message.Service, null, string.Format("@{0}: Vote successful! You're now voted for {1} options. Votes: {2}", message.From, result.TotalCurrentVotes, string.Join(", ", result.CurrentVotes.ToArray())), OutgoingChatMessage.MessagePriority.LowestPriority, true));
                }
                else if (result.Reason.HasFlag(ResultReason.VoteClosed) || result.Reason.HasFlag(ResultReason.VotePeriodExpired))
                {
                    //Vote early close or vote time limit expired
                    outgoingChatMessages.AddLast(new OutgoingChatMessage(message.Service, null, "@" + message.From + ": Voting is closed! Sorry!", OutgoingChatMessage.MessagePriority.LowestPriority, true));
                }
                else if (result.Reason.HasFlag(ResultReason.NoValidVoteOptions))
                {
                    //No vote options
                    outgoingChatMessages.AddLast(new OutgoingChatMessage(message.Service, null, "@" + message.From + ": No valid vote options detected! Are you sure you're voting for the right thing, with the right spelling?", OutgoingChatMessage.MessagePriority.LowestPriority, true));
                }
                else if (result.Reason.HasFlag(ResultReason.CantChangeExistingVote))
                {
                    //Vote pool type is set to don't allow users to change their votes
                    outgoingChatMessages.AddLast(new OutgoingChatMessage(message.Service, null, "@" + message.From + ": You can't change your vote in this vote pool!", OutgoingChatMessage.MessagePriority.LowestPriority, true));
                }
                else if (result.Reason.HasFlag(ResultReason.VoteLimitReached))
                {
                    //User tried to vote too widely
                    outgoingChatMessages.AddLast(new OutgoingChatMessage(message.Service, null, string.Format("@{0}: You've voted for too many options! The max number of votes is {1}. Your current votes: {2}", message.From, votePool.MaxVotesPerUser, string.Join(", ", result.CurrentVotes.ToArray())), OutgoingChatMessage.MessagePriority.LowestPriority, true));
                }
                else if (result.Reason.HasFlag(ResultReason.WinnersNotAllowedToVote))
                {
                    //User already won this vote pool
                    outgoingChatMessages.AddLast(new OutgoingChatMessage(message.Service, null, "@" + message.From + ": You've already won this vote pool and can't win again!", OutgoingChatMessage.MessagePriority.LowestPriority, true));
                }
                else if (result.Reason.HasFlag(ResultReason.NoNewVoteOptions))
                {
                    // Within NoNewVoteOptions the trimming flags are checked in this order:
                    // unnecessary adds, unnecessary removes, invalid options, duplicates; the
                    // first one set decides the reply.
                    if (result.Reason.HasFlag(ResultReason.UnnecessaryAddVotesTrimmed))
                    {
                        //Duplicate vote / tried to add vote for something when already voted for it
                        outgoingChatMessages.AddLast(new OutgoingChatMessage(message.Service, null, "@" + message.From + ": Vote ignored: No meaningful change would happen! You're already voted (or not voted) for those things! Your current votes: " + string.Join(", ", result.CurrentVotes.ToArray()), OutgoingChatMessage.MessagePriority.LowestPriority, true));
                    }
                    else if (result.Reason.HasFlag(ResultReason.UnnecessaryRemoveVotesTrimmed))
                    {
                        //Tried to remove a vote for something not voted for
                        outgoingChatMessages.AddLast(new OutgoingChatMessage(message.Service, null, "@" + message.From + ": Vote ignored: No meaningful change would happen! You've already voted (or not voted) for those things! Your current votes: " + string.Join(", ", result.CurrentVotes.ToArray()), OutgoingChatMessage.MessagePriority.LowestPriority, true));
                    }
                    else if (result.Reason.HasFlag(ResultReason.InvalidVotesTrimmed))
                    {
                        //Mixed valid/invalid votes
                        outgoingChatMessages.AddLast(new OutgoingChatMessage(message.Service, null, "@" + message.From + ": Your vote was not processed: Some of your vote options were invalid! Your current votes: " + string.Join(", ", result.CurrentVotes.ToArray()), OutgoingChatMessage.MessagePriority.LowestPriority, true));
                    }
                    else if (result.Reason.HasFlag(ResultReason.DuplicateVotesTrimmed))
                    {
                        //Mixed valid and duplicate votes
                        outgoingChatMessages.AddLast(new OutgoingChatMessage(message.Service, null, "@" + message.From + ": Your vote was not processed: Some of your vote options were duplicates! Your current votes: " + string.Join(", ", result.CurrentVotes.ToArray()), OutgoingChatMessage.MessagePriority.LowestPriority, true));
                    }
                    else
                    {
                        //Total no result
                        outgoingChatMessages.AddLast(new OutgoingChatMessage(message.Service, null, "@" + message.From + ": Your vote was not processed: No valid options or changes were detected! Your current votes: " + string.Join(", ", result.CurrentVotes.ToArray()), OutgoingChatMessage.MessagePriority.LowestPriority, true));
                    }
                }
                else
                {
                    //Some other unhandled result. Really should not happen ever!
                    outgoingChatMessages.AddLast(new OutgoingChatMessage(message.Service, null, "@" + message.From + ": There was a vote problem, but I don't know what it was! Sorry!", OutgoingChatMessage.MessagePriority.LowestPriority, true));
                }
            }
        }

        /// <summary>
        /// Reads the pool through the indexer, so the name must be a current key or
        /// KeyNotFoundException is thrown; callers use it under the pool lock. The multi-option
        /// sentence is added only when MaxVotesPerUser is above 1.
        /// </summary>
        private string BuildVotePoolMessageString(string name, bool poolWasJustOpened = false)
        {
            var pool = VotePools[name];
            return (poolWasJustOpened ? "A new voting pool is open! " : "") + "Use '!gungeon vote " + name + "' to vote in this pool! " + pool.Description + (pool.MaxVotesPerUser > 1 ? " Your vote can contain more than one option!" : "");
        }

        /// <summary>
        /// Pool names to pools; string keys compare case-sensitively, so '!g vote Weapon' does not
        /// find a pool named 'weapon'.
        /// </summary>
        private Dictionary<string, VotePool> VotePools = new Dictionary<string, VotePool>();

        /// <summary>
        /// Guards VotePools and each call into a pool, for chat handling and for the game-facing
        /// methods below.
        /// </summary>
        readonly object VotePoolLockObject = new object();

        /// <summary>
        /// Reusing a name closes the old pool and replaces it with a fresh one, so existing votes
        /// are not carried over. The announcement goes to ChatService.All with canDropMessage
        /// false, which every integrator queues, and is sent after the lock is released.
        /// </summary>
        public void StartVotePool(string name, List<string> options, string description, int maxVotesPerUser = 1, int timeForVoting = 0, VotePoolType typeOfVote = VotePoolType.HighestVoteWins)
        {
            lock (VotePoolLockObject)
            {
                if(VotePools.TryGetValue(name, out VotePool pool))
                {
                    pool.CloseVoting();
                }
                VotePools[name] = new VotePool(options, name, description, maxVotesPerUser, timeForVoting, typeOfVote);
                QueueOutgoingMessage(new OutgoingChatMessage(ChatService.All, null, BuildVotePoolMessageString(name, true), OutgoingChatMessage.MessagePriority.MediumPriority, false));
                Console.WriteLine("Starting pool " + name + ": " + string.Join(",", options.ToArray()));
            }
            SendQueuedOutgoingMessages();
        }

        /// <summary>
        /// Call this outside a VotePoolLockObject to avoid deadlocks!
        /// </summary>
        public List<WinningVoteResult> GetNewWinningVotes(string name, int winnersToGet = 1)
        {
            // Returns an empty list, not null, when no pool has that name.
            lock(VotePoolLockObject)
            {
                if(VotePools.TryGetValue(name, out VotePool pool))
                {
                    return pool.GetNewWinningVotes(winnersToGet);
                }
            }
            return new List<WinningVoteResult>();
        }

        /// <summary>
        /// Does nothing if no pool has that name.
        /// </summary>
        public void RemoveOptionFromPool(string name, string option, bool removeExistingWinners = false)
        {
            lock (VotePoolLockObject)
            {
                if (VotePools.TryGetValue(name, out VotePool pool))
                {
                    pool.RemoveOption(option, removeExistingWinners);
                }
            }
        }

        /// <summary>
        /// Returns the closed pool so the caller can still read it, or null if no pool has that
        /// name.
        /// </summary>
        public VotePool CloseAndRemoveVotePool(string name)
        {
            lock (VotePoolLockObject)
            {
                if (VotePools.TryGetValue(name, out VotePool pool))
                {
                    pool.CloseVoting();
                    VotePools.Remove(name);
                    return pool;
                }
            }
            return null;
        }
    }
}
