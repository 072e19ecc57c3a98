// Stand-in for NetIrc2.Events: the arguments of IrcClient's events (only a chat message's sender and text, and who joined, are read).
using System;

namespace NetIrc2.Events
{
    /// <summary>
    /// Every argument class here is either empty or holds only a sender and text or an identity,
    /// unlike NetIrc2's, which carry the received statement's details.
    /// </summary>
    public class ChannelListEntryEventArgs : EventArgs { }

    public class ChannelTopicChangeEventArgs : EventArgs { }

    public class ChatMessageEventArgs(IrcIdentity sender, IrcString message) : EventArgs
    {
        public IrcIdentity Sender { get; } = sender;
        public IrcString Message { get; } = message;
    }

    public class InvitationEventArgs : EventArgs { }

    public class IrcErrorEventArgs : EventArgs { }

    public class JoinLeaveEventArgs(IrcIdentity identity) : EventArgs
    {
        public IrcIdentity Identity { get; } = identity;
    }

    public class KickEventArgs : EventArgs { }

    public class ModeEventArgs : EventArgs { }

    public class NameChangeEventArgs : EventArgs { }

    public class NameListEndEventArgs : EventArgs { }

    public class NameListReplyEventArgs : EventArgs { }

    public class PingReplyEventArgs : EventArgs { }

    public class QuitEventArgs : EventArgs { }

    public class SimpleMessageEventArgs : EventArgs { }
}
