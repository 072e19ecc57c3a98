using System;

namespace CyreRex.Streaming.VotePool
{
    /// <summary>
    /// Each value is a single bit, so any options can be combined.
    /// </summary>
    [Flags]
    public enum VotePoolType
    {
        None                             = 0,
        /// <summary>
        /// Exactly one selection rule is meant to be set. RandomVoteWins wins if both are set.
        /// </summary>
        HighestVoteWins                  = 1 << 0, // how winners are selected when the vote is closed
        RandomVoteWins                   = 1 << 1, // cannot be combined with HighestVoteWins (RandomVoteWins overrides HighestVoteWins), but something needs to always deny a true for none

        /// <summary>
        /// When this is set, tied options all win, so the winner count can exceed maxWinners.
        /// </summary>
        AllowDuplicateOptionWinners      = 1 << 2, // Other options cannot win if they have the same number of votes as the winner. THIS ONLY APPLIES TO HIGHEST VOTES!!! The high-vote array length can be larger than maxWinners!

        AllowWinnersToVoteAgain          = 1 << 3, // Past winners who voted are allowed to vote for other options
        ClearWinnersVotesWhenWinning     = 1 << 4, // when selected as a winner, the vote count for the winner is cleared, this is useful if AllowWinnersToVoteAgain is true
        WinnerVotesCountAgainstLimits    = 1 << 5, // This will cause previous winners' votes to be counted against this vote pool for the chatter's provided limit

        AllowVotersToChangeVotes         = 1 << 6, // when true, voters can change votes
        /// <summary>
        /// This only matters when voters can change their votes. It decides whether new votes add
        /// to the old ones or replace them.
        /// </summary>
        IncomingVotesAppendOldVotes      = 1 << 7, // when true, incoming votes are added to the old votes, else, old votes are replaced

        EnableVoteCommandShortcut        = 1 << 8, // if true, !vote <number> is an aliased command to the VotePool's VoteCommandName and <number> is the vote option (only if AllowVotersToChangeVotes also enabled, or only one vote allowed)
        
    }

    /// <summary>
    /// Several reasons can be OR'd into one result.
    /// </summary>
    [Flags]
    public enum ResultReason
    {
        None                          = 0,
        VotesChanged                  = 1 << 0,
        VoteClosed                    = 1 << 1,
        VotePeriodExpired             = 1 << 2,
        NoValidVoteOptions            = 1 << 3,
        CantChangeExistingVote        = 1 << 4, // AllowVotersToChangeVotes off, voter is attempting to change vote
        /// <summary>
        /// Removing when no vote exists, or adding when changes aren't allowed, both report this.
        /// </summary>
        NoExistingVote                = 1 << 5, // no votes to remove, or no votes to add (only if AllowVotersToChangeVotes is false)
        VoteLimitReached              = 1 << 6,
        WinnersNotAllowedToVote       = 1 << 7, // only if AllowWinnersToVoteAgain false
        NoNewVoteOptions              = 1 << 8,
        DuplicateVotesTrimmed         = 1 << 9,
        InvalidVotesTrimmed           = 1 << 10,
        UnnecessaryAddVotesTrimmed    = 1 << 11, // if user has a vote, don't give it more votes unless the option winner is the same as their vote (set/chance/increases their odds)
        UnnecessaryRemoveVotesTrimmed = 1 << 12, // if user doesn't have 3 votes to remove, user can't remove 3 votes
    }
}
