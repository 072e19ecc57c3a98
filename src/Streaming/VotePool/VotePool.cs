/*
 * Keeps a poll over a fixed set of string options, records each user's chosen options and draws
 * winners from them. AddVote runs an incoming Vote through a pipeline: the open and time check,
 * then splitting "-"-prefixed entries into removals and trimming duplicate and unknown entries,
 * then a comparison with the user's stored vote, then the winner and limit checks, and finally
 * DoAddVote, which changes the stored state. VotesByUser, VotesByOption and TotalVotes describe
 * the same selections and are updated together by every method that changes them.
 * GetNewWinningVotes draws one winner at a time, and each draw takes the won selection out of the
 * pool, so later draws see fewer votes. VoteResult reports the flags and option lists for one
 * call, and WinningVoteResult records one draw.
 */
using System;
using System.Collections.Generic;
using CyreRex.Utilities;
using static CyreRex.Streaming.VotePool.WinningVoteResult;
using static CyreRex.Streaming.VotePool.VoteResult;

namespace CyreRex.Streaming.VotePool
{
    /// <summary>
    /// Behaviour is set by the VotePoolType flags in TypeOfVotePool. HighestVoteWins or
    /// RandomVoteWins picks the draw method. Other flags decide whether voters may change their
    /// votes, whether new votes add to old ones or replace them, whether winners may vote again and
    /// whether an option can win more than once.
    /// </summary>
    public class VotePool
    {
        /// <summary>
        /// These are the options that still count as valid. Incoming entries are checked against
        /// this list, and an option leaves it when RemoveOption removes it or when it wins and
        /// duplicate winners are not allowed.
        /// </summary>
        private List<string> VoteOptions;
        /// <summary>
        /// The same Vote instance is listed under every option in its VoteOptions, so each list's
        /// Count is that option's current tally.
        /// </summary>
        private Dictionary<string, List<Vote>> VotesByOption;

        /// <summary>
        /// Only CloseVoting changes this, and only to false.
        /// </summary>
        private bool VotingIsOpen = true;
        /// <summary>
        /// Keyed by UserName, with at most one stored Vote per user. The stored Vote is a clone
        /// that the pool owns and edits in place.
        /// </summary>
        private Dictionary<string, Vote> VotesByUser = new Dictionary<string, Vote>();
        /// <summary>
        /// Counts option selections, not users. For example, two users holding 2 and 1 options give
        /// 3. RandomVoteWins draws from this range, so it has to equal the sum of the VotesByOption
        /// list counts.
        /// </summary>
        private int TotalVotes = 0;
        /// <summary>
        /// One generator for every draw: new ones made within the same clock tick can share a
        /// time-based seed and give correlated picks.
        /// </summary>
        private static readonly Random WinnerRandom = new Random();

        /// <summary>
        /// Holds every drawn winner in draw order. AddVote reads it to find a user's past wins.
        /// </summary>
        private List<WinningVoteResult> WinningOptionVotes = new List<WinningVoteResult>();

        public readonly string Name;
        public readonly string Description;

        public readonly int MaxVotesPerUser;
        public readonly DateTime? TimeVotingWillEnd;
        /// <summary>
        /// Local time taken when the pool is built. It is compared directly with the times passed
        /// to AddVote and CancelVotesByUser, with no time-zone conversion.
        /// </summary>
        public readonly DateTime TimeVotingStarted = DateTime.Now;
        /// <summary>
        /// Zero means there is no time limit, and TimeVotingWillEnd then stays null.
        /// </summary>
        public readonly int SecondsForVoting;

        public readonly VotePoolType TypeOfVotePool;

        /// <summary>
        /// A timeForVoting of zero or less becomes 0 and sets no end time; a value of 30 ends
        /// voting 30 seconds after TimeVotingStarted. A maxVotesPerUser of zero or less turns off
        /// the limit check in AddVote. The caller's option list is copied into the pool.
        /// </summary>
        public VotePool(List<string> voteOptions, string name, string description, int maxVotesPerUser = 1, int timeForVoting = 0, VotePoolType typeOfVotePool = VotePoolType.HighestVoteWins)
        {
            Name = name;
            Description = description;

            MaxVotesPerUser = maxVotesPerUser;
            if (timeForVoting > 0) TimeVotingWillEnd = (TimeVotingStarted + TimeSpan.FromSeconds(timeForVoting));
            else timeForVoting = 0;
            SecondsForVoting = timeForVoting;
            TypeOfVotePool = typeOfVotePool;

            VoteOptions = new List<string>(voteOptions.Count);
            VotesByOption = new Dictionary<string, List<Vote>>(voteOptions.Count);
            foreach (string option in voteOptions)
            {
                VoteOptions.Add(option);
                // Dictionary.Add throws ArgumentException on a repeated key, so the option strings
                // must be distinct.
                VotesByOption.Add(option, new List<Vote>());
            }
        }

        // Just return a clone of the string options list.
        public List<string> GetOptions() { return new List<string>(VoteOptions); }
        // Remove all votes related to an option
        public bool RemoveOption(string option, bool removeExistingWinners = false)
        {
            // An unknown option returns false and changes nothing. For each vote holding the
            // option, the option is dropped and TotalVotes goes down by one. A vote left with no
            // options leaves VotesByUser.
            if (VotesByOption.TryGetValue(option, out List<Vote> votesByOption))
            {
                foreach (Vote vote in votesByOption)
                {
                    if (vote.VoteOptions.Remove(option)) TotalVotes--;
                    if (vote.VoteOptions.Count == 0) { VotesByUser.Remove(vote.UserName); }
                }
                VotesByOption.Remove(option);
                // Runs backwards so RemoveAt does not shift entries that are still to be checked.
                // Dropping these records means that users who won only this option no longer count
                // as past winners in AddVote.
                if (removeExistingWinners) { for (int i = WinningOptionVotes.Count - 1; i >= 0; i--) { if (WinningOptionVotes[i].WinningOption.Equals(option)) { WinningOptionVotes.RemoveAt(i); } } }
                VoteOptions.Remove(option);
                return true;
            }
            else return false;
        }
        // Main voting logic
        public ResultReason VoteIsOpenAndWithinTime(DateTime time)
        {
            // Both flags can be set at once. The end is exclusive: a time equal to
            // TimeVotingWillEnd already counts as expired.
            ResultReason returnValue = ResultReason.None;
            if (!VotingIsOpen) { returnValue |= ResultReason.VoteClosed; }
            if (TimeVotingWillEnd != null && TimeVotingWillEnd <= time) { returnValue |= ResultReason.VotePeriodExpired; }
            return returnValue;
        }

        // The processor is just for this function.
        public class VoteProcessing
        {
            public string UserName { get; }
            public List<string> VotesToTryToAdd { get; }
            public List<string> VotesToTryToRemove { get; }
            public VoteResult Result { get; }

            /// <summary>
            /// With adds [a,b] and removes [c], the first property gives 3 and the second gives 1.
            /// DoAddVote uses the second to adjust TotalVotes in append mode.
            /// </summary>
            public int CountVotesToTryToAddOrRemove { get => (VotesToTryToAdd.Count + VotesToTryToRemove.Count); }
            public int CountVotesToTryToAddMinusRemove { get => (VotesToTryToAdd.Count - VotesToTryToRemove.Count); }

            public VoteProcessing(string name)
            {
                UserName = name;
                VotesToTryToAdd = new List<string>();
                VotesToTryToRemove = new List<string>();
                Result = new VoteResult(name);
            }
        }
        public VoteResult AddVote(Vote vote)
        {
            // Reason starts as None and gains flags at each step. A rejected call can therefore
            // carry trim flags next to the flag that rejected it.
            VoteProcessing processing = new VoteProcessing(vote.UserName);
            processing.Result.Reason |= VoteIsOpenAndWithinTime(vote.Time);
            // A closed or expired pool returns before the vote's entries are looked at.
            if (processing.Result.Reason != ResultReason.None) return processing.Result;

            // Trim off duplicates and invalid votes
            InitializeVoteProcessorAndRemoveDuplicateAndInvalidVotes(processing, vote);
            if (processing.CountVotesToTryToAddOrRemove == 0) { processing.Result.Reason |= ResultReason.NoValidVoteOptions; return processing.Result; /* No Valid Options To Process! */ }

            // First get previous votes if applicable.
            if (VotesByUser.TryGetValue(processing.UserName, out Vote existingVote))
            {
                // This runs before the permission check, so even a CantChangeExistingVote result
                // reports the options the user already holds.
                VoteProcessorInitializePreviousExistingVotesInResult(processing, existingVote);
                // Without AllowVotersToChangeVotes, any second vote from a user who has a stored
                // vote is rejected, even an identical one.
                if (!EnumHelpers.HasFlag(TypeOfVotePool, VotePoolType.AllowVotersToChangeVotes)) { processing.Result.Reason |= ResultReason.CantChangeExistingVote; return processing.Result; }
                if (EnumHelpers.HasFlag(TypeOfVotePool, VotePoolType.IncomingVotesAppendOldVotes))
                {
                    // In append mode, adds the user already holds and removals of options they
                    // don't hold are trimmed. What remains is a change to apply to the stored
                    // vote.
                    VoteProcessorRemoveExistingOptionsFromVote(processing, existingVote);
                    if (processing.CountVotesToTryToAddOrRemove == 0) { processing.Result.Reason |= ResultReason.NoNewVoteOptions; return processing.Result; }
                }
                else
                {
                    // In replace mode, passing null drops every removal, because the new options
                    // replace the old ones as a whole.
                    VoteProcessorRemoveExistingOptionsFromVote(processing, null);
                    if (processing.CountVotesToTryToAddOrRemove == 0) { processing.Result.Reason |= ResultReason.NoNewVoteOptions; return processing.Result; }
                    // Compares the two as sets; earlier trimming leaves no duplicates in
                    // VotesToTryToAdd. For example, stored [a,b] with incoming [b,a] gives
                    // NoNewVoteOptions, while incoming [a] has a different count and goes on to
                    // replace.
                    if (existingVote.VoteOptions.Count == processing.VotesToTryToAdd.Count)
                    {
                        bool votesDiffer = false;
                        foreach (string voteOption in existingVote.VoteOptions) { if (!processing.VotesToTryToAdd.Contains(voteOption)) { votesDiffer = true; break; } }
                        if (!votesDiffer) { processing.Result.Reason |= ResultReason.NoNewVoteOptions; return processing.Result; }
                    }
                }
            }
            else
            {
                // A user with no stored vote has nothing to remove. If the incoming vote held only
                // removals, nothing is left and the result is NoExistingVote.
                VoteProcessorRemoveExistingOptionsFromVote(processing, null);
                if (processing.CountVotesToTryToAddOrRemove == 0) { processing.Result.Reason |= ResultReason.NoExistingVote; return processing.Result; }
            }

            // See if they've previously been a winner and see if they're allowed to vote otherwise.
            List<WinningVoteResult> previouslyWon = new List<WinningVoteResult>();
            // Past wins are reported in PreviousWonOptions whether or not winners may vote again.
            foreach (WinningVoteResult won in WinningOptionVotes)
            {
                if (won.UserName == processing.UserName)
                {
                    previouslyWon.Add(won);
                    processing.Result.PreviousWonOptions.Add(won.WinningOption);
                }
            }
            if (!EnumHelpers.HasFlag(TypeOfVotePool, VotePoolType.AllowWinnersToVoteAgain)) { if (previouslyWon.Count > 0) { processing.Result.Reason |= ResultReason.WinnersNotAllowedToVote; return processing.Result; } }

            // Check against vote limits.
            if (MaxVotesPerUser > 0)
            {
                // In replace mode and for new users the removals were cleared earlier, so this is
                // just the new option count. Example in append mode: stored [a,b], adding c and
                // removing a gives 1-1+2 = 2. With one past win and WinnerVotesCountAgainstLimits
                // this becomes 3, which fails when MaxVotesPerUser is 2.
                int totalVotesToCheckAgainstLimits = processing.VotesToTryToAdd.Count - processing.VotesToTryToRemove.Count;
                if (EnumHelpers.HasFlag(TypeOfVotePool, VotePoolType.IncomingVotesAppendOldVotes)) { if (existingVote != null) { totalVotesToCheckAgainstLimits += existingVote.VoteOptions.Count; } }
                if (EnumHelpers.HasFlag(TypeOfVotePool, VotePoolType.WinnerVotesCountAgainstLimits)) { totalVotesToCheckAgainstLimits += previouslyWon.Count; }
                if (totalVotesToCheckAgainstLimits > MaxVotesPerUser) { processing.Result.Reason |= ResultReason.VoteLimitReached; return processing.Result; }
            }

            // The pool stores a clone, so later changes to the caller's Vote list do not reach the
            // stored vote. existingVote is null here for a new user.
            DoAddVote(processing, vote.Clone(), existingVote);
            processing.Result.Reason |= ResultReason.VotesChanged;
            return processing.Result;
        }
        private void VoteProcessorInitializePreviousExistingVotesInResult(VoteProcessing processing, Vote existingVote)
        {
            processing.Result.PreviousVoteOptions.AddRange(existingVote.VoteOptions);
        }
        /// <summary>
        /// A leading "-" marks a removal. Matching against VoteOptions uses exact string equality.
        /// Example with options a and b: ["a","-b","a","x"] gives add [a] and remove [b], and sets
        /// DuplicateVotesTrimmed for the second a and InvalidVotesTrimmed for x. An option sent in
        /// both forms keeps whichever form came first.
        /// </summary>
        private void InitializeVoteProcessorAndRemoveDuplicateAndInvalidVotes(VoteProcessing processing, Vote vote)
        {
            for (int i = 0; i < vote.VoteOptions.Count; i++)
            {
                string voteOption = vote.VoteOptions[i];
                if (voteOption.StartsWith("-"))
                {
                    voteOption = voteOption.Substring(1);
                    if (processing.VotesToTryToRemove.Contains(voteOption)) { processing.Result.Reason |= ResultReason.DuplicateVotesTrimmed; }
                    else if (processing.VotesToTryToAdd.Contains(voteOption)) { processing.Result.Reason |= ResultReason.DuplicateVotesTrimmed; }
                    else
                    {
                        if (!VoteOptions.Contains(voteOption)) { processing.Result.Reason |= ResultReason.InvalidVotesTrimmed; }
                        else { processing.VotesToTryToRemove.Add(voteOption); }
                    }
                }
                else
                {
                    if (processing.VotesToTryToAdd.Contains(voteOption)) { processing.Result.Reason |= ResultReason.DuplicateVotesTrimmed; }
                    else if (processing.VotesToTryToRemove.Contains(voteOption)) { processing.Result.Reason |= ResultReason.DuplicateVotesTrimmed; }
                    else
                    {
                        if (!VoteOptions.Contains(voteOption)) { processing.Result.Reason |= ResultReason.InvalidVotesTrimmed; }
                        else { processing.VotesToTryToAdd.Add(voteOption); }
                    }
                }
            }
        }
        /// <summary>
        /// With null, only the removals are dropped. With a stored vote, adds it already holds and
        /// removals it doesn't hold are dropped, and each kind sets its own flag. Both loops run
        /// backwards so RemoveAt does not skip entries.
        /// </summary>
        private void VoteProcessorRemoveExistingOptionsFromVote(VoteProcessing processing, Vote existingVote)
        {
            if (existingVote == null)
            {
                // Votes that remove votes are harmless in this circumstance but we tell the voters their adding votes are moot
                if (processing.VotesToTryToRemove.Count > 0) { processing.Result.Reason |= ResultReason.UnnecessaryRemoveVotesTrimmed; processing.VotesToTryToRemove.Clear(); }
            }
            else
            {
                for (int i = processing.VotesToTryToAdd.Count - 1; i >= 0; i--)
                {
                    if (existingVote.VoteOptions.Contains(processing.VotesToTryToAdd[i]))
                    {
                        processing.Result.Reason |= ResultReason.UnnecessaryAddVotesTrimmed;
                        processing.VotesToTryToAdd.RemoveAt(i);
                    }
                }
                for (int i = processing.VotesToTryToRemove.Count - 1; i >= 0; i--)
                {
                    if (!existingVote.VoteOptions.Contains(processing.VotesToTryToRemove[i]))
                    {
                        processing.Result.Reason |= ResultReason.UnnecessaryRemoveVotesTrimmed;
                        processing.VotesToTryToRemove.RemoveAt(i);
                    }
                }
            }
        }
        private void DoAddVote(VoteProcessing processing, Vote vote, Vote previousVote)
        {
            // The append path edits the stored vote in place. That object is already listed under
            // its other options, so those lists stay correct without being rebuilt.
            if (EnumHelpers.HasFlag(TypeOfVotePool, VotePoolType.IncomingVotesAppendOldVotes) && previousVote != null)
            {
                TotalVotes += (processing.CountVotesToTryToAddMinusRemove);
                foreach (string removeVote in processing.VotesToTryToRemove)
                {
                    if (VotesByOption.TryGetValue(removeVote, out List<Vote> option))
                    {
                        option.Remove(previousVote);
                        previousVote.VoteOptions.Remove(removeVote);
                        processing.Result.RemovedVoteOptions.Add(removeVote);
                    }
                }
                // After the removals, PreviousVoteOptions is reset to what the stored vote still
                // holds, so the result's CurrentVotes matches the final stored options. Example:
                // stored [a,b], remove a and add c gives Previous [b], Added [c], Removed [a] and
                // CurrentVotes [c,b].
                processing.Result.PreviousVoteOptions.Clear();
                processing.Result.PreviousVoteOptions.AddRange(previousVote.VoteOptions);
                foreach (string addVote in processing.VotesToTryToAdd)
                {
                    if (VotesByOption.TryGetValue(addVote, out List<Vote> option))
                    {
                        option.Add(previousVote);
                        previousVote.VoteOptions.Add(addVote);
                        processing.Result.AddedVoteOptions.Add(addVote);
                    }
                }
                // A vote left with no options leaves VotesByUser, as after a win.
                if (previousVote.VoteOptions.Count == 0) { VotesByUser.Remove(previousVote.UserName); }
            }
            else
            {
                // The replace path also covers new users in append mode. The old vote is first
                // taken out of all three structures, so the VotesByUser.Add below cannot meet an
                // existing key. Previous is then cleared, so CurrentVotes lists only the new
                // options.
                if (previousVote != null) { DoRemoveUserVotes(previousVote); processing.Result.PreviousVoteOptions.Clear(); }
                TotalVotes += processing.VotesToTryToAdd.Count;
                VotesByUser.Add(processing.UserName, vote); // If this is a replacement or changing vote, the vote options are already cleared when doing DoRemoveUserVotes();
                // The clone still holds the raw entries, including "-" entries, trimmed duplicates
                // and invalid entries. It is refilled only from the validated add list.
                vote.VoteOptions.Clear();
                foreach (string addVote in processing.VotesToTryToAdd)
                {
                    if (VotesByOption.TryGetValue(addVote, out List<Vote> option))
                    {
                        option.Add(vote);
                        vote.VoteOptions.Add(addVote);
                        processing.Result.AddedVoteOptions.Add(addVote);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same gates as AddVote: closed or expired first, then permission to change. It
        /// returns None when a vote was removed and NoExistingVote when the user had none.
        /// </summary>
        public ResultReason CancelVotesByUser(string userName, DateTime time)
        {
            ResultReason reason = VoteIsOpenAndWithinTime(time);
            if (reason != ResultReason.None) return reason;
            if (!EnumHelpers.HasFlag(TypeOfVotePool, VotePoolType.AllowVotersToChangeVotes)) { return ResultReason.CantChangeExistingVote; }
            return DoRemoveUserVotes(userName);
        }

        private ResultReason DoRemoveUserVotes(string userName)
        {
            if (VotesByUser.TryGetValue(userName, out Vote previousVote))
            {
                DoRemoveUserVotes(previousVote);
                return ResultReason.None;
            }
            else return ResultReason.NoExistingVote;
        }

        private void DoRemoveUserVotes(Vote previousVote)
        {
            // TotalVotes is reduced before the lists are touched. Options that no longer exist are
            // skipped by the TryGetValue below, and the vote's own VoteOptions list is left as it
            // is.
            TotalVotes -= previousVote.VoteOptions.Count;
            VotesByUser.Remove(previousVote.UserName);
            foreach (string removeVote in previousVote.VoteOptions)
            {
                if (VotesByOption.TryGetValue(removeVote, out List<Vote> option))
                {
                    option.Remove(previousVote);
                }
            }
        }

        // Main part of the VotePool Library
        public void CloseVoting()
        {
            // This affects only AddVote and CancelVotesByUser. Winners can still be drawn after
            // voting closes.
            VotingIsOpen = false;
        }

        public List<WinningVoteResult> GetCurrentWinningVotes()
        {
            // Returns a new list of copies in draw order, so changing the returned list does not
            // change the pool's history.
            List<WinningVoteResult> returnValue = new List<WinningVoteResult>(WinningOptionVotes.Count);
            foreach (WinningVoteResult vote in WinningOptionVotes)
            {
                returnValue.Add(vote.Clone());
            }
            return returnValue;
        }

        /// <summary>
        /// Each draw changes the pool, so the same selection cannot be drawn twice. The loop stops
        /// early once a draw returns null, which happens when no active votes are left. A
        /// winnersToGet of 0 returns an empty list.
        /// </summary>
        public List<WinningVoteResult> GetNewWinningVotes(int winnersToGet = 1)
        {
            List<WinningVoteResult> returnValue = new List<WinningVoteResult>(winnersToGet);
            for (int i = 0; i < winnersToGet; i++)
            {
                WinningVoteResult winner = GetOneNewWinningVote();
                if (winner == null) { break; } // No more winners
                else { returnValue.Add(winner); }
            }
            return returnValue;
        }

        /// <summary>
        /// Returns null when TotalVotes is 0 or when neither draw flag is set. HighestVoteWins is
        /// checked first, so it takes precedence when both are set.
        /// </summary>
        private WinningVoteResult GetOneNewWinningVote()
        {
            Console.WriteLine($"VotePool: Getting one new vote winner in vote pool with type {TypeOfVotePool}. {TotalVotes} current total active votes. {VotesByOption.Count} options. {VotesByUser.Count} users.");
            if (TotalVotes > 0)
            {
                if (EnumHelpers.HasFlag(TypeOfVotePool, VotePoolType.HighestVoteWins))
                {
                    // Collects every option tied at the highest count. For example, with a:3, b:3
                    // and c:1 the candidates are [a,b]. One candidate is then picked uniformly,
                    // and then one of its voters is picked uniformly.
                    List<Tuple<string, List<Vote>>> mostVoted = new List<Tuple<string, List<Vote>>>();
                    foreach (KeyValuePair<string, List<Vote>> option in VotesByOption)
                    {
                        if (mostVoted.Count == 0) { Console.WriteLine($"Option {option.Key} added to consideration with {option.Value.Count} votes."); mostVoted.Add(new Tuple<string, List<Vote>>(option.Key, option.Value)); }
                        else if (mostVoted[0].Item2.Count < option.Value.Count) { Console.WriteLine($"Option {option.Key} superceeded previous consideration with {option.Value.Count} votes."); mostVoted.Clear(); mostVoted.Add(new Tuple<string, List<Vote>>(option.Key, option.Value)); }
                        else if (mostVoted[0].Item2.Count == option.Value.Count) { Console.WriteLine($"Option {option.Key} added to consideration with {option.Value.Count} votes."); mostVoted.Add(new Tuple<string, List<Vote>>(option.Key, option.Value)); }
                    }
                    if (mostVoted.Count == 0) { Console.WriteLine("VotePool: This could should never be reached! No winner in HighestVoteWins! Please let the mod maintainer know about this and attach this log file!"); return null; } // Something must have gone wrong if this becomes true
                    // Random.Next(n) returns a value from 0 to n-1.
                    int highestRandomOption = WinnerRandom.Next(mostVoted.Count);
                    int highestRandomNumberRandomVote = WinnerRandom.Next(mostVoted[highestRandomOption].Item2.Count); // Vote doesn't have a value so there's no need to check what's in that list
                    string highestWinOption = mostVoted[highestRandomOption].Item1;
                    int totalVotesForOption = mostVoted[highestRandomOption].Item2.Count;
                    Vote winningVote = mostVoted[highestRandomOption].Item2[highestRandomNumberRandomVote];
                    Console.WriteLine($"Chosen winner: #{highestRandomOption} {highestWinOption} and vote #{highestRandomNumberRandomVote} {winningVote.UserName}");
                    return HandleSelectedWinningVote(highestWinOption, totalVotesForOption, winningVote);
                }
                else if (EnumHelpers.HasFlag(TypeOfVotePool, VotePoolType.RandomVoteWins))
                {
                    // Gives every selection an equal chance. An index in [0, TotalVotes) is
                    // picked, and the options are walked in dictionary order while their counts
                    // are added up.
                    int randomVote = WinnerRandom.Next(TotalVotes);
                    Console.WriteLine($"Selecting random winning vote: {TotalVotes} total votes, random vote selected: {randomVote}.");
                    int n = 0;
                    foreach (KeyValuePair<string, List<Vote>> option in VotesByOption)
                    {
                        Console.WriteLine($"Searching option {option.Key} for the vote: Currently on {n}, option has {option.Value.Count} votes.");
                        if (n + option.Value.Count > randomVote)
                        {
                            string winOption = option.Key;
                            int totalVotesForOption = option.Value.Count;
                            // Counts from the end of the matching option's list. Example: a has 2,
                            // b has 3 and randomVote is 3. For a, 0+2 is not greater than 3, so n
                            // becomes 2. For b, 2+3 is greater than 3, and the index is
                            // (3-1)-(3-2) = 1.
                            Vote winVote = option.Value[(option.Value.Count - 1) - (randomVote - n)];
                            Console.WriteLine($"Chosen winner: {winOption} and vote {winVote.UserName}");
                            return HandleSelectedWinningVote(winOption, totalVotesForOption, winVote);
                        }
                        n += option.Value.Count;
                    }
                    Console.WriteLine($"VotePool: This code should never be reached! No winner in RandomVoteWins vote type! Please let the mod maintainer know about this and attach this log file!"); return null; // Something must have gone wrong if this becomes true
                }
            }
            return null;
        }

        private WinningVoteResult HandleSelectedWinningVote(string winningOptionString, int totalVotesForOption, Vote winningVote)
        {
            // The record takes the counts from before anything is removed, so TotalVotesWhenWon
            // includes the winning selection.
            WinningVoteResult returnValue = new WinningVoteResult(winningOptionString, winningVote.UserName, totalVotesForOption, TotalVotes);
            WinningOptionVotes.Add(returnValue);
            TotalVotes--;
            winningVote.VoteOptions.Remove(winningOptionString);
            VotesByOption[winningOptionString].Remove(winningVote);
            // Without AllowDuplicateOptionWinners, every other vote for the option is dropped too,
            // and the option is removed from the pool so it cannot win again. Users left with no
            // options leave VotesByUser.
            if (!EnumHelpers.HasFlag(TypeOfVotePool, VotePoolType.AllowDuplicateOptionWinners))
            {
                foreach (Vote removeVote in VotesByOption[winningOptionString])
                {
                    TotalVotes--;
                    removeVote.VoteOptions.Remove(winningOptionString);
                    if (removeVote.VoteOptions.Count <= 0) { VotesByUser.Remove(removeVote.UserName); }
                }
                VotesByOption.Remove(winningOptionString); VoteOptions.Remove(winningOptionString);
            }
            // The winner's remaining selections are cleared when winners may not vote again, or
            // when ClearWinnersVotesWhenWinning is set.
            if (!EnumHelpers.HasFlag(TypeOfVotePool, VotePoolType.AllowWinnersToVoteAgain) || EnumHelpers.HasFlag(TypeOfVotePool, VotePoolType.ClearWinnersVotesWhenWinning))
            {
                TotalVotes -= winningVote.VoteOptions.Count;
                foreach (string optionString in winningVote.VoteOptions) { VotesByOption[optionString].Remove(winningVote); }
                winningVote.VoteOptions.Clear();
            }
            // A winner left with no options leaves VotesByUser, so a later AddVote treats them as
            // a new voter, subject to the past-winner check.
            if (winningVote.VoteOptions.Count <= 0) { VotesByUser.Remove(winningVote.UserName); }
            // The stored record stays in WinningOptionVotes, and the caller gets a copy.
            return returnValue.Clone();
        }
    }

    public class Vote
    {
        public string UserName { get; }

        public List<string> VoteOptions { get; }
        public DateTime Time { get; }
        public Vote(string userName, List<string> voteOptions, DateTime time)
        {
            UserName = userName;
            // Keeps a reference to the caller's list rather than a copy. AddVote stores a Clone so
            // the pool never shares this list.
            VoteOptions = voteOptions;
            Time = time;
        }

        public Vote(Vote vote)
        {
            UserName = vote.UserName;
            // The copy gets its own options list, so changes to one vote's options don't affect
            // the other.
            VoteOptions = new List<string>(vote.VoteOptions);
            Time = vote.Time;
        }

        public Vote Clone()
        {
            return new Vote(this);
        }
    }

    public class VoteResult
    {
        public string UserName { get; }

        public List<string> AddedVoteOptions { get; }
        public List<string> PreviousVoteOptions { get; }
        public List<string> RemovedVoteOptions { get; }

        public List<string> PreviousWonOptions { get; }

        /// <summary>
        /// After a successful change, DoAddVote leaves in Previous only the options that remain, so
        /// this gives the final option count. On a rejected call, Previous holds the stored options
        /// and Added is empty.
        /// </summary>
        public int TotalCurrentVotes { get => (AddedVoteOptions.Count + PreviousVoteOptions.Count); }
        public int CurrentVotesCountDiff { get => (AddedVoteOptions.Count - RemovedVoteOptions.Count); }
        /// <summary>
        /// Builds a new list on each read, with the added options first and then the previous ones.
        /// </summary>
        public List<string> CurrentVotes
        {
            get
            {
                List<string> returnValue = new List<string>(TotalCurrentVotes);
                returnValue.AddRange(AddedVoteOptions);
                returnValue.AddRange(PreviousVoteOptions);
                return returnValue;
            }
        }

        /// <summary>
        /// A set of flags that AddVote ORs together at each step. VotesChanged is set only when the
        /// change was applied.
        /// </summary>
        public ResultReason Reason = ResultReason.None;

        public VoteResult(string name)
        {
            UserName = name;
            AddedVoteOptions = new List<string>();
            PreviousVoteOptions = new List<string>();
            RemovedVoteOptions = new List<string>();
            PreviousWonOptions = new List<string>();
        }
    }

    /// <summary>
    /// One winning draw. VotesForOption and TotalVotesWhenWon are the counts at draw time; for
    /// example, an option with 3 of 10 total selections gives 3 and 10.
    /// </summary>
    public class WinningVoteResult
    {
        public string WinningOption { get; }
        public string UserName { get; }
        public int VotesForOption { get; }
        public int TotalVotesWhenWon { get; }

        public WinningVoteResult(string option, string user, int votes, int totalVotes)
        {
            WinningOption = option;
            UserName = user;
            VotesForOption = votes;
            TotalVotesWhenWon = totalVotes;
        }

        public WinningVoteResult(WinningVoteResult vote)
        {
            WinningOption = vote.WinningOption;
            UserName = vote.UserName;
            VotesForOption = vote.VotesForOption;
            TotalVotesWhenWon = vote.TotalVotesWhenWon;
        }

        /// <summary>
        /// The copy holds the same four values; HandleSelectedWinningVote and
        /// GetCurrentWinningVotes hand these out instead of the stored records.
        /// </summary>
        public WinningVoteResult Clone()
        {
            return new WinningVoteResult(this);
        }
    }
}
