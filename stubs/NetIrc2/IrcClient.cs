// Stand-in for NetIrc2's IrcClient: an IRC client over TCP (optionally TLS) with a receive thread.
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using NetIrc2.Events;
using NetIrc2.Parsing;

namespace NetIrc2
{
    public class IrcClient
    {
        /// <summary>What the receive thread is started with.</summary>
        private sealed class ThreadContext
        {
            public Stream Stream;
            public ManualResetEvent StartEvent;
        }

        private readonly object _sync = new object();
        private TcpClient _tcp;
        private Stream _stream;
        private IrcClientConnectionOptions _options;
        private bool _closed;

        public event EventHandler Closed;
        public event EventHandler Connected;
        public event EventHandler GotChannelListBegin;
        public event EventHandler GotChannelListEnd;
        public event EventHandler<ChannelListEntryEventArgs> GotChannelListEntry;
        public event EventHandler<ChannelTopicChangeEventArgs> GotChannelTopicChange;
        public event EventHandler<ChatMessageEventArgs> GotChatAction;
        public event EventHandler<InvitationEventArgs> GotInvitation;
        public event EventHandler<IrcErrorEventArgs> GotIrcError;
        public event EventHandler<JoinLeaveEventArgs> GotJoinChannel;
        public event EventHandler<JoinLeaveEventArgs> GotLeaveChannel;
        public event EventHandler<ChatMessageEventArgs> GotMessage;
        public event EventHandler<ModeEventArgs> GotMode;
        public event EventHandler GotMotdBegin;
        public event EventHandler GotMotdEnd;
        public event EventHandler<SimpleMessageEventArgs> GotMotdText;
        public event EventHandler<NameChangeEventArgs> GotNameChange;
        public event EventHandler<NameListEndEventArgs> GotNameListEnd;
        public event EventHandler<NameListReplyEventArgs> GotNameListReply;
        public event EventHandler<ChatMessageEventArgs> GotNotice;
        public event EventHandler<PingReplyEventArgs> GotPingReply;
        public event EventHandler<KickEventArgs> GotUserKicked;
        public event EventHandler<QuitEventArgs> GotUserQuit;
        public event EventHandler<SimpleMessageEventArgs> GotWelcomeMessage;

        public bool IsConnected { get; private set; }

        /// <summary>
        /// Opens the connection (TLS when options.Ssl, the server's certificate checked as usual against
        /// SslHostname), starts the receive thread, then raises Connected.
        /// </summary>
        public void Connect(string hostname, int port = 6667, IrcClientConnectionOptions options = null)
        {
            if (hostname == null) throw new ArgumentNullException("hostname");
            options = options ?? new IrcClientConnectionOptions();
            lock (_sync)
            {
                if (_tcp != null) throw new InvalidOperationException("Already connected.");
                _options = options;
                _tcp = new TcpClient();
                try
                {
                    _tcp.Connect(hostname, port);
                    _stream = _tcp.GetStream();
                    if (options.Ssl)
                    {
                        SslStream ssl = new SslStream(_stream);
                        ssl.AuthenticateAsClient(options.SslHostname ?? hostname);
                        _stream = ssl;
                    }
                }
                catch
                {
                    _tcp.Dispose();
                    _tcp = null;
                    _stream = null;
                    throw;
                }
                _closed = false;
                IsConnected = true;
            }
            ThreadContext context = new ThreadContext { Stream = _stream, StartEvent = new ManualResetEvent(false) };
            new Thread(ThreadReceiver) { IsBackground = true, Name = "IrcClient receiver" }.Start(context);
            context.StartEvent.WaitOne();
            Raise(Connected);
        }

        /// <summary>Reads statements until the stream ends or one fails to parse, then closes.</summary>
        private void ThreadReceiver(object parameter)
        {
            ThreadContext context = (ThreadContext)parameter;
            IrcStatementReceiver receiver = new IrcStatementReceiver(context.Stream);
            context.StartEvent.Set();
            while (true)
            {
                if (receiver.TryReceive(out IrcStatement statement, out IrcStatementParseResult parseResult))
                    OnIrcStatementReceived(statement);
                else if (parseResult != IrcStatementParseResult.NoData)
                    break;
            }
            IsConnected = false;
            OnClosed();
        }

        /// <summary>Answers PING and raises the event for the statement.</summary>
        private void OnIrcStatementReceived(IrcStatement statement)
        {
            IrcIdentity source = statement.Source;
            IrcString[] p = statement.Parameters.ToArray();
            // Only the second parameter is kept as the text. The first parameter, the recipient,
            // is dropped in this stub, while NetIrc2's ChatMessageEventArgs also gives the
            // recipient.
            IrcString text = p.Length > 1 ? p[1] : null;
            string command = ((string)statement.Command).ToUpperInvariant();
            switch (command)
            {
                case "PING": IrcCommand("PONG", p); break;
                case "PONG": Raise(GotPingReply, new PingReplyEventArgs()); break;
                case "001": Raise(GotWelcomeMessage, new SimpleMessageEventArgs()); break;
                case "JOIN": Raise(GotJoinChannel, new JoinLeaveEventArgs(source)); break;
                case "PART": Raise(GotLeaveChannel, new JoinLeaveEventArgs(source)); break;
                case "QUIT": Raise(GotUserQuit, new QuitEventArgs()); break;
                case "NICK": Raise(GotNameChange, new NameChangeEventArgs()); break;
                case "KICK": Raise(GotUserKicked, new KickEventArgs()); break;
                case "MODE": Raise(GotMode, new ModeEventArgs()); break;
                case "TOPIC": Raise(GotChannelTopicChange, new ChannelTopicChangeEventArgs()); break;
                case "INVITE": Raise(GotInvitation, new InvitationEventArgs()); break;
                case "321": Raise(GotChannelListBegin); break;
                case "322": Raise(GotChannelListEntry, new ChannelListEntryEventArgs()); break;
                case "323": Raise(GotChannelListEnd); break;
                case "353": Raise(GotNameListReply, new NameListReplyEventArgs()); break;
                case "366": Raise(GotNameListEnd, new NameListEndEventArgs()); break;
                case "375": Raise(GotMotdBegin); break;
                case "372": Raise(GotMotdText, new SimpleMessageEventArgs()); break;
                case "376": Raise(GotMotdEnd); break;
                case "PRIVMSG":
                case "NOTICE":
                    // A CTCP ACTION (\x01ACTION text\x01) in a PRIVMSG is a chat action ("/me").
                    string s = (string)text ?? "";
                    if (command == "PRIVMSG" && s.StartsWith("\u0001ACTION "))
                        Raise(GotChatAction, new ChatMessageEventArgs(source, s.Substring(8).TrimEnd('\u0001')));
                    else
                        Raise(command == "PRIVMSG" ? GotMessage : GotNotice, new ChatMessageEventArgs(source, text));
                    break;
                default:
                    if (int.TryParse(command, out int code) && code >= 400 && code < 600) Raise(GotIrcError, new IrcErrorEventArgs());
                    break;
            }
        }

        /// <summary>Closes the connection (once) and raises Closed.</summary>
        private void OnClosed()
        {
            lock (_sync)
            {
                if (_closed) return;
                _closed = true;
                IsConnected = false;
                _stream?.Dispose();
                _tcp?.Dispose();
                _stream = null;
                _tcp = null;
            }
            Raise(Closed);
        }

        /// <summary>Sends PASS (when a password is given), NICK and USER.</summary>
        public void LogIn(IrcString username, IrcString realname, IrcString nickname, IrcString hostname = null, IrcString servername = null, IrcString password = null)
        {
            if (password != null) IrcCommand("PASS", password);
            IrcCommand("NICK", nickname);
            IrcCommand("USER", username, hostname ?? "0", servername ?? "*", realname);
        }

        public void Join(IrcString channel, IrcString key = null)
        {
            if (key != null) IrcCommand("JOIN", channel, key);
            else IrcCommand("JOIN", channel);
        }

        public void Message(IrcString recipient, IrcString message) => IrcCommand("PRIVMSG", recipient, message);

        public void LogOut(IrcString quitMessage = null)
        {
            if (quitMessage != null) IrcCommand("QUIT", quitMessage);
            else IrcCommand("QUIT");
        }

        /// <summary>Closes the connection; the receive thread then ends and raises Closed.</summary>
        public void Close()
        {
            lock (_sync)
            {
                _stream?.Dispose();
                _tcp?.Dispose();
            }
        }

        private void IrcCommand(IrcString command, params IrcString[] parameters)
        {
            IrcStatement statement = new IrcStatement { Command = command };
            foreach (IrcString parameter in parameters) statement.Parameters.Add(parameter);
            if (!IrcValidation.ValidateStatement(statement, out string error)) throw new ArgumentException(error);
            byte[] line = statement.ToByteArray();
            // Without a connection there is no one to send to; a failed write is seen by the receive thread as the close.
            lock (_sync)
            {
                try { _stream?.Write(line.Concat(new byte[] { 13, 10 }).ToArray()); }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            }
        }

        private void Raise(EventHandler handler) => Dispatch(() => handler?.Invoke(this, EventArgs.Empty));

        private void Raise<T>(EventHandler<T> handler, T args) where T : EventArgs => Dispatch(() => handler?.Invoke(this, args));

        private void Dispatch(Action raise)
        {
            SynchronizationContext context = _options?.SynchronizationContext;
            if (context != null) context.Post(_ => raise(), null);
            else raise();
        }
    }
}
