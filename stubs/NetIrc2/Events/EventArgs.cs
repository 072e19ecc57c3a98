// Stand-in for NetIrc2.Events: the arguments of IrcClient's events, carrying what the statement said.
using System;

namespace NetIrc2.Events
{
    public class ChannelListEntryEventArgs(IrcString channel, int userCount, IrcString topic) : EventArgs
    {
        public IrcString Channel { get; } = channel;
        public int UserCount { get; } = userCount;
        public IrcString Topic { get; } = topic;
    }

    public class ChannelTopicChangeEventArgs(IrcIdentity sender, IrcString channel, IrcString newTopic) : EventArgs
    {
        public IrcIdentity Sender { get; } = sender;
        public IrcString Channel { get; } = channel;
        public IrcString NewTopic { get; } = newTopic;
    }

    public class ChatMessageEventArgs(IrcIdentity sender, IrcString recipient, IrcString message) : EventArgs
    {
        public IrcIdentity Sender { get; } = sender;
        public IrcString Recipient { get; } = recipient;
        public IrcString Message { get; } = message;
    }

    public class InvitationEventArgs(IrcIdentity sender, IrcString recipient, IrcString channel) : EventArgs
    {
        public IrcIdentity Sender { get; } = sender;
        public IrcString Recipient { get; } = recipient;
        public IrcString Channel { get; } = channel;
    }

    public class IrcErrorEventArgs(int error, Parsing.IrcStatement statement) : EventArgs
    {
        public int Error { get; } = error;
        public Parsing.IrcStatement Data { get; } = statement;
    }

    public class JoinLeaveEventArgs(IrcIdentity identity, IrcString[] channels) : EventArgs
    {
        public IrcIdentity Identity { get; } = identity;
        public IrcString[] Channels { get; } = channels;
    }

    public class KickEventArgs(IrcIdentity sender, IrcString channel, IrcString recipient, IrcString reason) : EventArgs
    {
        public IrcIdentity Sender { get; } = sender;
        public IrcString Channel { get; } = channel;
        public IrcString Recipient { get; } = recipient;
        public IrcString Reason { get; } = reason;
    }

    public class ModeEventArgs(IrcIdentity sender, IrcString recipient, IrcString command, IrcString[] parameters) : EventArgs
    {
        public IrcIdentity Sender { get; } = sender;
        public IrcString Recipient { get; } = recipient;
        public IrcString Command { get; } = command;
        public IrcString[] Parameters { get; } = parameters;
    }

    public class NameChangeEventArgs(IrcIdentity identity, IrcString newName) : EventArgs
    {
        public IrcIdentity Identity { get; } = identity;
        public IrcString NewName { get; } = newName;
    }

    public class NameListEndEventArgs(IrcString channel) : EventArgs
    {
        public IrcString Channel { get; } = channel;
    }

    public class NameListReplyEventArgs(IrcString channel, IrcString[] names) : EventArgs
    {
        public IrcString Channel { get; } = channel;
        public IrcString[] Names { get; } = names;
    }

    public class PingReplyEventArgs(IrcIdentity identity, IrcString token) : EventArgs
    {
        public IrcIdentity Identity { get; } = identity;
        public IrcString Token { get; } = token;
    }

    public class QuitEventArgs(IrcIdentity identity, IrcString quitMessage) : EventArgs
    {
        public IrcIdentity Identity { get; } = identity;
        public IrcString QuitMessage { get; } = quitMessage;
    }

    public class SimpleMessageEventArgs(IrcString message) : EventArgs
    {
        public IrcString Message { get; } = message;
    }
}
