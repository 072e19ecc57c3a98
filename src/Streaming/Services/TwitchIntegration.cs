/*
 * Connects an IRC client to Twitch chat over SSL, logs in with the given OAuth code and joins one
 * channel, then starts a background thread that drains the MessagesToSend queue under a
 * sliding-window rate limit. Incoming chat lines go onto the IncomingMessages queue, and lines
 * seen from this account are also counted by the rate limiter. IRC callbacks only set volatile
 * flags or enqueue messages. Update, on the game thread, turns the flags into a chat announcement
 * and on-screen notices. Close stops and joins the send thread before logging out and closing the
 * client.
 */
using System;
using System.Collections.Generic;

namespace CyreRex.Streaming.Services
{
    public class TwitchIntegration : AStreamChatIntegrator
    {
        /// <summary>
        /// One value per IRC client event hooked in SetupCallbacks; CreateEventHandler uses it to
        /// pick a handler and to label log lines. Unknown is not passed by any call here.
        /// </summary>
        protected enum TwitchIrcEventType
        {
            Unknown,
            Connected,
            Closed,
            GotChannelListBegin,
            GotChannelListEntry,
            GotChannelListEnd,
            GotChannelTopicChange,
            GotChatAction,
            GotInvitation,
            GotIrcError,
            GotJoinChannel,
            GotLeaveChannel,
            GotMessage,
            GotMode,
            GotMotdBegin,
            GotMotdText,
            GotMotdEnd,
            GotNameChange,
            GotNameListReply,
            GotNameListEnd,
            GotNotice,
            GotPingReply,
            GotUserKicked,
            GotUserQuit,
            GotWelcomeMessage
        }

        /// <summary>CYREREX_TWITCH_HOST and CYREREX_TWITCH_PORT_SSL, when set, point the client at another server.</summary>
        public static string TwitchIp => Environment.GetEnvironmentVariable("CYREREX_TWITCH_HOST") ?? "irc.chat.twitch.tv";

        /// <summary>
        /// Plain-text port, used only when useSSL is false; the constructor sets useSSL to true, so
        /// this value is not used there.
        /// </summary>
        public static int TwitchPort { get; } = 6667;

        /// <summary>
        /// Read on every access: a missing variable or one that isn't an integer makes int.TryParse
        /// fail, so the default 6697 is returned.
        /// </summary>
        public static int TwitchPortSsl => int.TryParse(Environment.GetEnvironmentVariable("CYREREX_TWITCH_PORT_SSL"), out int port) ? port : 6697;

        /// <summary>
        /// Owns the sending thread and the rate-limiter state. The limiter is shared by that thread
        /// and by the IRC message callback, which reports this account's own chat lines.
        /// </summary>
        private class SendMessageThreadContext
        {
            /// <summary>
            /// Close writes this from another thread and the loop reads it on each pass; volatile
            /// makes the change visible to the loop.
            /// </summary>
            public volatile bool ShouldRun;

            public System.Threading.Thread ThreadHandle { get; }

            public System.Threading.ManualResetEvent StartEvent { get; }

            public TwitchIntegration TwitchInteg { get; }

            public string Channel { get; }

            public string UserName { get; }


            /// <summary>
            /// Timestamps of sends within the last MessageLimitTime, oldest first. Entries are
            /// appended as they happen, and MakeSpaceInPreviouslySentMessages relies on that order
            /// when it prunes from the front.
            /// </summary>
            private LinkedList<DateTime> PreviouslySentMessages { get; }

            private TimeSpan MessageLimitTime { get; }

            /// <summary>
            /// The limit for a priority is its ratio times this base count, over a 30-second
            /// window.
            /// </summary>
            private int MessageLimitBaseCount { get; }

            private OutgoingChatMessage.MessagePriority[] MessagePriorities { get; }

            /// <summary>
            /// With a base of 20 the limits are Highest 18, High 15, Medium 12, Low 11 and Lowest 6
            /// sends per window. Lower priorities are refused sooner, which leaves headroom for
            /// higher ones.
            /// </summary>
            private Dictionary<OutgoingChatMessage.MessagePriority, float> MessageLimitsRatios { get; }


            /// <summary>
            /// Guards PreviouslySentMessages, because the send thread and the IRC message handler
            /// both add to it.
            /// </summary>
            private object PreviouslySentMessagesLock;



            public SendMessageThreadContext(TwitchIntegration twitchInteg)
            {
                ShouldRun = true;
                PreviouslySentMessages = new LinkedList<DateTime>();
                PreviouslySentMessagesLock = new object();

                MessageLimitTime = TimeSpan.FromSeconds(30);
                MessageLimitBaseCount = 20;

                // The order of this array is the order in which the send loop serves priorities,
                // highest first.
                MessagePriorities = new OutgoingChatMessage.MessagePriority[] {
                    OutgoingChatMessage.MessagePriority.HighestPriority,
                    OutgoingChatMessage.MessagePriority.HighPriority,
                    OutgoingChatMessage.MessagePriority.MediumPriority,
                    OutgoingChatMessage.MessagePriority.LowPriority,
                    OutgoingChatMessage.MessagePriority.LowestPriority,
                };

                MessageLimitsRatios = new Dictionary<OutgoingChatMessage.MessagePriority, float>() {
                    { OutgoingChatMessage.MessagePriority.HighestPriority, 0.90f },
                    { OutgoingChatMessage.MessagePriority.HighPriority, 0.75f },
                    { OutgoingChatMessage.MessagePriority.MediumPriority, 0.60f },
                    { OutgoingChatMessage.MessagePriority.LowPriority, 0.55f },
                    { OutgoingChatMessage.MessagePriority.LowestPriority, 0.30f }
                };

                TwitchInteg = twitchInteg;
                // The thread is created here but not started. SetupSendMessageThread starts it and
                // passes this context as its parameter.
                ThreadHandle = new System.Threading.Thread(ThreadSendMessageLoop);
                StartEvent = new System.Threading.ManualResetEvent(false);
                // The outer constructor assigns UserName and Channel before it calls
                // SetupSendMessageThread, so these copies are already filled in.
                UserName = twitchInteg.GetUserName();
                Channel = twitchInteg.GetChannel();
            }

            private void ThreadSendMessageLoop(object param)
            {
                Console.WriteLine($"TwitchIntegration: The message-sending thread has started.");

                // The loop runs only when it was started with this same context; any other
                // parameter makes the thread exit at once.
                SendMessageThreadContext context = (SendMessageThreadContext)param;
                if (context != this)
                    return;


                // Backlog kept across passes. Messages that hit the rate limit and cannot be
                // dropped stay here and are retried on the next pass.
                LinkedList<OutgoingChatMessage> messagesNeedToBeSent = new LinkedList<OutgoingChatMessage>();

                Console.WriteLine($"TwitchIntegration: The message-sending thread is entering its main loop.");
                while (context.ShouldRun)
                {
                    // Takes everything queued since the last pass and appends it after the older
                    // backlog, which keeps FIFO order within each priority.
                    OutgoingChatMessage[] messages = context.TwitchInteg.MessagesToSend.DequeueAll();
                    if (messages.Length != 0)
                    {
                        Console.WriteLine($"TwitchIntegration: Send-message thread loop. New messages: {messages.Length}. Old messages: {messagesNeedToBeSent.Count}.");
                    }

                    foreach (OutgoingChatMessage message in messages)
                    {
                        messagesNeedToBeSent.AddLast(message);
                    }

                    // Walks the backlog once per priority, highest first, so higher priorities use
                    // up the window's budget before lower ones get a turn.
                    foreach (OutgoingChatMessage.MessagePriority priority in MessagePriorities)
                    {
                        LinkedListNode<OutgoingChatMessage> cur = messagesNeedToBeSent.First;
                        while (cur != null)
                        {
                            if (cur.Value == null)
                            {
                                cur = cur.Next;
                                continue;
                            }

                            if (cur.Value.Priority != priority)
                            {
                                cur = cur.Next;
                                continue;
                            }

                            // A message that was refused but may be dropped falls through to
                            // removal and is discarded unsent. A sent message is removed the same
                            // way.
                            if (!AttemptToSendMessageWithinRateLimit(cur.Value))
                            {
                                if (!cur.Value.CanDropMessage)
                                {
                                    cur = cur.Next;
                                    continue;
                                }
                            }

                            // Next is read before Remove, because removing a node detaches it and
                            // clears its links.
                            LinkedListNode<OutgoingChatMessage> next = cur.Next;
                            messagesNeedToBeSent.Remove(cur);
                            cur = next;
                        }
                    }

                    // Only a warning; the backlog is not trimmed.
                    if (messagesNeedToBeSent.Count > 1024)
                    {
                        Console.WriteLine($"TwitchIntegration: There are a lot of messages in the Twitch send queue! Consider sending fewer messages or reducing message priority and allowing more messages to be dropped for when under high load!");
                    }

                    // Paces the loop: new messages wait up to about a second, and Close's Join can
                    // wait that long too.
                    System.Threading.Thread.Sleep(1000);
                }

                Console.WriteLine($"TwitchIntegration: The message-sending thread is shutting down.");
            }

            /// <summary>
            /// Removes timestamps older than the window from the front and stops at the first one
            /// inside it. First is read again after every RemoveFirst. Example at t=40 s with
            /// entries at 5 s and 15 s: the first is 35 s old and is removed, the second is 25 s
            /// old and ends the loop.
            /// </summary>
            private void MakeSpaceInPreviouslySentMessages(DateTime time)
            {
                for (LinkedListNode<DateTime> message = PreviouslySentMessages.First; message != null; message = PreviouslySentMessages.First)
                {
                    if ((time - message.Value) > MessageLimitTime)
                    {
                        PreviouslySentMessages.RemoveFirst();
                        continue;
                    }

                    break;
                }
            }

            /// <summary>
            /// Prunes old entries, compares the count with the priority's limit, and records the
            /// send before releasing the lock, so a concurrent caller sees it counted. The IRC call
            /// itself runs outside the lock. Example: a Lowest message with 6 timestamps in the
            /// window gives 6 &gt;= 0.30×20, so it returns false. A null To sends to the joined
            /// channel.
            /// </summary>
            private bool AttemptToSendMessageWithinRateLimit(OutgoingChatMessage message)
            {
                DateTime timeNow = DateTime.Now;

                lock (PreviouslySentMessagesLock)
                {
                    MakeSpaceInPreviouslySentMessages(timeNow);

                    if (PreviouslySentMessages.Count >= MessageLimitsRatios[message.Priority] * MessageLimitBaseCount)
                    {
                        return false;
                    }

                    PreviouslySentMessages.AddLast(timeNow);
                }

                Console.WriteLine($"TwitchIntegration: Sending message: to=" + message.To + " msg=" + message.Msg);
                TwitchInteg.IrcChatClient.Message(
                    (NetIrc2.IrcString)(message.To != null ? message.To : Channel),
                    (NetIrc2.IrcString)message.Msg
                    );
                return true;
            }

            /// <summary>
            /// This account's chat lines, including any sent from elsewhere, add a timestamp (their
            /// receive time) and so use up the same budget as the thread's own sends.
            /// </summary>
            public void HandleIncomingMessageFromSelfAccount(IncomingChatMessage message)
            {
                Console.WriteLine("TwitchIntegration: Message is from self connected account '" + message.From + "'. Adding to rate limiter.");
                lock (PreviouslySentMessagesLock)
                {
                    PreviouslySentMessages.AddLast(message.Time);
                }
            }
        }

        /// <summary>
        /// Set by the join handler on the IRC side when this account joins, and read and cleared by
        /// Update; volatile makes the cross-thread write visible.
        /// </summary>
        private volatile bool HaveConnectedToChannel = false;

        /// <summary>
        /// Set once the connect announcement is queued for chat, so Update queues it only once per
        /// join while it waits for the UI to show the notice.
        /// </summary>
        private bool HaveQueuedConnectedMessage = false;

        /// <summary>
        /// Set by OnClosed. Update clears it only after it has shown the disconnect notice.
        /// </summary>
        private volatile bool HasDisconnectedFromChannel = false;

        private SendMessageThreadContext SendContext;

        private NetIrc2.IrcClient IrcChatClient;


        /// <summary>
        /// A background thread, so it does not keep the process alive on exit. The thread receives
        /// the context as its parameter, which ThreadSendMessageLoop checks against itself.
        /// </summary>
        private void SetupSendMessageThread()
        {
            SendContext = new SendMessageThreadContext(this);
            SendContext.ThreadHandle.IsBackground = true;
            SendContext.ThreadHandle.Start(SendContext);
            SendContext.StartEvent.Set();
        }

        private string Channel { get; }

        public override string GetChannel()
        {
            return Channel;
        }

        private string UserName { get; }

        public override string GetUserName()
        {
            return UserName;
        }

        public override ChatService GetChatService() => ChatService.Twitch;


        /// <summary>
        /// Callbacks are attached before Connect so that no early events are missed. The send
        /// thread starts last, after UserName and Channel are set. The username fills all three
        /// name arguments of LogIn, and oauthcode goes in the final argument.
        /// </summary>
        public TwitchIntegration(string username, string oauthcode, string channel)
        {
            UserName = username;
            Channel = channel;

            IrcChatClient = new NetIrc2.IrcClient();
            SetupCallbacks();

            // Fixed to true, so the SSL port is used and the SSL hostname is the same host that is
            // connected to.
            bool useSSL = true;
            int port = useSSL ? TwitchPortSsl : TwitchPort;
            NetIrc2.IrcClientConnectionOptions options = new NetIrc2.IrcClientConnectionOptions
            {
                SynchronizationContext = null,
                Ssl = useSSL,
                SslHostname = TwitchIp,
            };

            IrcChatClient.Connect(TwitchIp, port, options);
            IrcChatClient.LogIn(
                (NetIrc2.IrcString)username,
                (NetIrc2.IrcString)username,
                (NetIrc2.IrcString)username,
                null,
                null,
                (NetIrc2.IrcString)oauthcode
                );
            IrcChatClient.Join((NetIrc2.IrcString)channel, null);

            SetupSendMessageThread();
        }

        /// <summary>
        /// Connected and Closed each get two handlers: the named method plus a logging one. Every
        /// other event gets one handler from CreateEventHandler.
        /// </summary>
        private void SetupCallbacks()
        {
            IrcChatClient.Connected += OnConnected;
            IrcChatClient.Closed += OnClosed;

            IrcChatClient.Connected += CreateEventHandler(TwitchIrcEventType.Connected);
            IrcChatClient.Closed += CreateEventHandler(TwitchIrcEventType.Closed);
            IrcChatClient.GotChannelListBegin += CreateEventHandler(TwitchIrcEventType.GotChannelListBegin);
            IrcChatClient.GotChannelListEntry += CreateEventHandler<NetIrc2.Events.ChannelListEntryEventArgs>(TwitchIrcEventType.GotChannelListEntry);
            IrcChatClient.GotChannelListEnd += CreateEventHandler(TwitchIrcEventType.GotChannelListEnd);
            IrcChatClient.GotChannelTopicChange += CreateEventHandler<NetIrc2.Events.ChannelTopicChangeEventArgs>(TwitchIrcEventType.GotChannelTopicChange);
            IrcChatClient.GotChatAction += CreateEventHandler<NetIrc2.Events.ChatMessageEventArgs>(TwitchIrcEventType.GotChatAction);
            IrcChatClient.GotInvitation += CreateEventHandler<NetIrc2.Events.InvitationEventArgs>(TwitchIrcEventType.GotInvitation);
            IrcChatClient.GotIrcError += CreateEventHandler<NetIrc2.Events.IrcErrorEventArgs>(TwitchIrcEventType.GotIrcError);
            IrcChatClient.GotJoinChannel += CreateEventHandler<NetIrc2.Events.JoinLeaveEventArgs>(TwitchIrcEventType.GotJoinChannel);
            IrcChatClient.GotLeaveChannel += CreateEventHandler<NetIrc2.Events.JoinLeaveEventArgs>(TwitchIrcEventType.GotLeaveChannel);
            IrcChatClient.GotMessage += CreateEventHandler<NetIrc2.Events.ChatMessageEventArgs>(TwitchIrcEventType.GotMessage);
            IrcChatClient.GotMode += CreateEventHandler<NetIrc2.Events.ModeEventArgs>(TwitchIrcEventType.GotMode);
            IrcChatClient.GotMotdBegin += CreateEventHandler(TwitchIrcEventType.GotMotdBegin);
            IrcChatClient.GotMotdText += CreateEventHandler<NetIrc2.Events.SimpleMessageEventArgs>(TwitchIrcEventType.GotMotdText);
            IrcChatClient.GotMotdEnd += CreateEventHandler(TwitchIrcEventType.GotMotdEnd);
            IrcChatClient.GotNameChange += CreateEventHandler<NetIrc2.Events.NameChangeEventArgs>(TwitchIrcEventType.GotNameChange);
            IrcChatClient.GotNameListReply += CreateEventHandler<NetIrc2.Events.NameListReplyEventArgs>(TwitchIrcEventType.GotNameListReply);
            IrcChatClient.GotNameListEnd += CreateEventHandler<NetIrc2.Events.NameListEndEventArgs>(TwitchIrcEventType.GotNameListEnd);
            IrcChatClient.GotNotice += CreateEventHandler<NetIrc2.Events.ChatMessageEventArgs>(TwitchIrcEventType.GotNotice);
            IrcChatClient.GotPingReply += CreateEventHandler<NetIrc2.Events.PingReplyEventArgs>(TwitchIrcEventType.GotPingReply);
            IrcChatClient.GotUserKicked += CreateEventHandler<NetIrc2.Events.KickEventArgs>(TwitchIrcEventType.GotUserKicked);
            IrcChatClient.GotUserQuit += CreateEventHandler<NetIrc2.Events.QuitEventArgs>(TwitchIrcEventType.GotUserQuit);
            IrcChatClient.GotWelcomeMessage += CreateEventHandler<NetIrc2.Events.SimpleMessageEventArgs>(TwitchIrcEventType.GotWelcomeMessage);
        }

        /// <summary>
        /// For events with plain EventArgs; it only logs the event type.
        /// </summary>
        protected EventHandler CreateEventHandler(TwitchIrcEventType eventType)
        {
            return (object sender, EventArgs args) =>
            {
                Console.WriteLine($"TwitchIntegration: Event that we are not capturing: {eventType}");
            };
        }

        /// <summary>
        /// The handler is chosen once, at subscription, by eventType. Only GotJoinChannel and
        /// GotMessage get real behaviour; the rest log. Args are cast through object because T is
        /// generic, so each of those two events must be subscribed with its matching args type, or
        /// the cast throws when the event fires.
        /// </summary>
        protected EventHandler<T> CreateEventHandler<T>(TwitchIrcEventType eventType) where T : EventArgs
        {
            Console.WriteLine($"TwitchIntegration: Creating event handler for {eventType}.");
            switch (eventType)
            {
                case TwitchIrcEventType.GotJoinChannel:
                    return (object sender, T args) =>
                    {
                        Console.WriteLine($"TwitchIntegration: Event that we are not capturing: {eventType}");
                        // Only this account's own join sets the flag; other users joining the
                        // channel don't post the connected message again.
                        if (((NetIrc2.Events.JoinLeaveEventArgs)(object)args).Identity?.Username == (NetIrc2.IrcString)UserName)
                            HaveConnectedToChannel = true;
                    };

                // Builds an IncomingChatMessage stamped with the time it was received. A missing
                // sender gives a null user name. Lines from this account are then passed to the
                // rate limiter as well.
                case TwitchIrcEventType.GotMessage:
                    return (object sender, T args) =>
                    {
                        Console.WriteLine($"TwitchIntegration: Incoming message, adding it to the incoming messages queue!");
                        NetIrc2.Events.ChatMessageEventArgs msgArgs = (NetIrc2.Events.ChatMessageEventArgs)(object)args;

                        IncomingChatMessage message = new IncomingChatMessage(
                            ChatService.Twitch,
                            (string)msgArgs.Sender?.Username,
                            (string)msgArgs.Message,
                            DateTime.Now
                            );

                        IncomingMessages.EnqueueOne(message);

                        if (msgArgs.Sender?.Username == (NetIrc2.IrcString)UserName)
                        {
                            SendContext.HandleIncomingMessageFromSelfAccount(message);
                        }
                    };
            }

            return (object sender, T args) =>
            {
                Console.WriteLine($"TwitchIntegration: Event that we are not capturing: {eventType}");
            };
        }

        private void OnConnected(object sender, EventArgs args)
        {
            Console.WriteLine("TwitchIntegration: Twitch IRC client connected.");
        }

        /// <summary>
        /// Only raises the flag; Update shows the notice on the game thread.
        /// </summary>
        private void OnClosed(object sender, EventArgs args)
        {
            Console.WriteLine("TwitchIntegration: Twitch IRC client closed.");
            HasDisconnectedFromChannel = true;
        }

        /// <summary>
        /// Stops the loop first and waits for it to finish (up to its one-second sleep), so no
        /// message is sent after LogOut and Close.
        /// </summary>
        public override void Close()
        {
            SendContext.ShouldRun = false;
            SendContext.ThreadHandle.Join();

            IrcChatClient.LogOut(null);
            IrcChatClient.Close();
        }

        public override void Update()
        {
            // Runs on the game thread. The notice is retried on every Update until the UI can
            // show it, because the flag is only cleared after a notification is shown; the chat
            // announcement is queued only once meanwhile.
            if (HaveConnectedToChannel)
            {
                Console.WriteLine($"TwitchIntegration: HaveConnectedToChannel is true. Sending/Displaying notifications.");
                if (!HaveQueuedConnectedMessage)
                {
                    // A null recipient makes AttemptToSendMessageWithinRateLimit send to the
                    // joined channel. Highest priority allows up to 18 sends per window.
                    MessagesToSend.EnqueueOne(new OutgoingChatMessage(
                        ChatService.Twitch,
                        null,
                        "Gungeon has connected to Twitch chat! Use '!gungeon' to send commands directly to the game!",
                        OutgoingChatMessage.MessagePriority.HighestPriority,
                        false
                        ));
                    HaveQueuedConnectedMessage = true;
                }

                if (GameUIRoot.Instance == null)
                {
                    Console.WriteLine($"TwitchIntegration: GameUIRoot instance is null! Cannot display notification!");
                }
                else if (GameUIRoot.Instance.notificationController == null)
                {
                    Console.WriteLine($"TwitchIntegration: UINotificationController is null! Cannot display notification!");
                }
                else
                {
                    GameUIRoot.Instance.notificationController.DoCustomNotification(
                        "Powered by Twitch!",
                        $"Connected to '{Channel}'.", null, 0,
                        UINotificationController.NotificationColor.PURPLE,
                        true,
                        false
                        );

                    // Both are reset together, so a later join queues the announcement again.
                    HaveConnectedToChannel = false;
                    HaveQueuedConnectedMessage = false;
                }
            }

            // If the UI is missing, the early return leaves the flag set, so the notice is retried
            // on the next Update.
            if (HasDisconnectedFromChannel)
            {
                Console.WriteLine($"TwitchIntegration: HasDisconnectedFromChannel is true. Sending/Displaying notifications.");

                if (GameUIRoot.Instance == null)
                {
                    Console.WriteLine($"TwitchIntegration: GameUIRoot instance is null! Cannot display notification!");
                    return;
                }
                else if (GameUIRoot.Instance.notificationController == null)
                {
                    Console.WriteLine($"TwitchIntegration: UINotificationController is null! Cannot display notification!");
                    return;
                }

                GameUIRoot.Instance.notificationController.DoCustomNotification(
                    "Powered by Twitch!",
                    $"Disconnected from '{Channel}'.", null, 0,
                    UINotificationController.NotificationColor.PURPLE,
                    true,
                    false
                    );

                HasDisconnectedFromChannel = false;
            }
        }
    }
}
