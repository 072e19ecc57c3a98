/*
 * Tests the mod's Twitch chat link end to end against an IrcChatServer that the mod reaches on
 * localhost. Chat.Connect starts the loader, points the mod at the server through process-wide
 * environment variables and runs the twitch-connect console command. Chat.FramesUntil then
 * advances frames while capturing everything written to the console, including lines from the chat
 * client's own threads. Tests compare what the server received (ReceivedLines, WaitForLine) with
 * what the mod printed, and undo connections, a removed UI or a switched-off option in finally.
 * Chat.ConnectLog is shared static state that every Connect overwrites.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using ChatServer;
using CyreRex.Streaming;
using Xunit;
using Priority = CyreRex.Streaming.OutgoingChatMessage.MessagePriority;

namespace CyreRex.Tests
{
    /// <summary>
    /// Connects the mod to a chat server stand-in on loopback, as a user does with `cyrerex twitch-connect`.
    /// </summary>
    internal static class Chat
    {
        /// <summary>
        /// Binds the C library's setenv so the variable reaches the native environment that TLS
        /// reads; Environment.SetEnvironmentVariable on Unix changes only .NET's own copy. Needs a
        /// C library that loads under the name libc.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        /// <summary>
        /// Runs once, before Chat is first used, so the certificate path is in place before any
        /// test connects; overwrite 1 replaces a value that is already set.
        /// </summary>
        static Chat()
        {
            // TLS on Linux reads the trust store from the native environment, once per process.
            setenv("SSL_CERT_FILE", IrcChatServer.DefaultCertificatePemPath, 1);
        }

        /// <summary>What was printed while connecting, up to the connected notification.</summary>
        public static string ConnectLog;

        /// <summary>
        /// Starts a chat server, points the mod at it and connects; returns once the account has joined the channel
        /// (the connected notification shown), or once what is printed satisfies joined.
        /// </summary>
        public static IrcChatServer Connect(string user = "streamer", string channel = "#chan", Func<string, bool> joined = null)
        {
            Loader.Start();
            GameUIRoot.Instance.notificationController?.ForceHide();
            IrcChatServer server = new IrcChatServer();
            server.Start();
            // These variables are process-wide and every Connect rewrites them, so the command
            // below reaches the server started just above, on that server's own port.
            Environment.SetEnvironmentVariable("CYREREX_TWITCH_HOST", "localhost");
            Environment.SetEnvironmentVariable("CYREREX_TWITCH_PORT_SSL", server.Port.ToString());
            string said = Loader.Run($"cyrerex twitch-connect {user} oauth:token {channel}");
            if (said.Contains("Error: Could not connect")) throw new InvalidOperationException(said);
            // ConnectLog keeps the command's immediate output and what the following frames print.
            // A joined predicate replaces the wait for the connected notification, as the
            // UI-missing test needs because no notification can appear there.
            ConnectLog = said + FramesUntil(joined ?? (o => o.Contains($"Connected to '{channel}'.")));
            return server;
        }

        public static void Disconnect(IrcChatServer server)
        {
            // The command runs even when server is null. With nothing connected it answers with an
            // error text, as TwitchCommandsAnswerUsageOnWrongArgumentCounts checks, so finally
            // blocks can call this unconditionally.
            Loader.Run("cyrerex twitch-disconnect");
            server?.Stop();
        }

        /// <summary>
        /// Runs first, then frames until what is printed meanwhile (by any thread) satisfies done, for at most 10 s;
        /// returns what was printed.
        /// </summary>
        public static string FramesUntil(Func<string, bool> done, Action first = null)
        {
            StringWriter sw = new StringWriter();
            // The synchronized wrapper lets chat-client threads write into sw while frames run.
            // The finally restores the previous writer even when first or done throws.
            TextWriter sync = TextWriter.Synchronized(sw), old = Console.Out;
            Console.SetOut(sync);
            try
            {
                first?.Invoke();
                // The deadline counts from after first, and the loop runs at least one frame. On
                // timeout the text so far is returned, so the caller's assertion fails on its
                // content.
                DateTime end = DateTime.UtcNow.AddSeconds(10);
                string text;
                do
                {
                    Loader.Frames(1);
                    Thread.Sleep(10);
                    lock (sync) text = sw.ToString();
                } while (!done(text) && DateTime.UtcNow < end);
                return text;
            }
            finally { Console.SetOut(old); }
        }
    }

    public class ChatTests
    {
        [Fact]
        public void ConnectChatRateWindowAndDisconnect()
        {
            IrcChatServer server = Chat.Connect();
            try
            {
                Assert.Contains("PASS oauth:token", server.ReceivedLines);
                Assert.Contains("NICK streamer", server.ReceivedLines);
                Assert.Contains("JOIN #chan", server.ReceivedLines);
                Assert.Contains("Notification: Powered by Twitch! Connected to '#chan'.", Chat.ConnectLog);
                Assert.NotNull(server.WaitForLine(l => l.StartsWith("PRIVMSG #chan :Gungeon has connected to Twitch chat!")));

                Assert.Contains("StreamIntegration: Message from chat: viewer: hello game",
                    Chat.FramesUntil(o => o.Contains("viewer: hello game"), () => server.Post("viewer", "hello game")));

                // Window: the connected message and two echoes of the account's own messages; Lowest may fill 6 of 20.
                Chat.FramesUntil(o => Regex.Matches(o, "Adding to rate limiter").Count == 2, () => { server.Post("streamer", "own 1"); server.Post("streamer", "own 2"); });
                // The window now holds 3 messages, so 3 more Lowest ones fit. Per the asserts
                // below, only low 0 to low 2 are sent, low 3 to low 7 (last argument true) never
                // reach the server, and must wait (false) stays queued.
                LinkedList<OutgoingChatMessage> batch = new LinkedList<OutgoingChatMessage>(
                    Enumerable.Range(0, 8).Select(i => new OutgoingChatMessage(ChatService.Twitch, null, "low " + i, Priority.LowestPriority, true)));
                batch.AddLast(new OutgoingChatMessage(ChatService.Twitch, null, "must wait", Priority.LowestPriority, false));
                StreamIntegration.GetInstance().SendMessages(batch);
                Assert.NotNull(server.WaitForLine(l => l == "PRIVMSG #chan :low 2"));
                // The high-priority message still goes out while Lowest's share is full. The log
                // captured meanwhile carries the queue counts checked below.
                string log = Chat.FramesUntil(o => server.ReceivedLines.Contains("PRIVMSG #chan :high first"),
                    () => StreamIntegration.GetInstance().SendMessage(new OutgoingChatMessage(ChatService.Twitch, null, "high first", Priority.HighPriority, true)));
                Assert.Contains("PRIVMSG #chan :high first", server.ReceivedLines);
                Assert.Equal(new[] { "low 0", "low 1", "low 2" }, server.ReceivedLines.Where(l => l.StartsWith("PRIVMSG #chan :low")).Select(l => l.Substring(15)));
                Assert.DoesNotContain("PRIVMSG #chan :must wait", server.ReceivedLines);
                Assert.Contains("New messages: 1. Old messages: 1.", log); // "must wait" is still queued

                // Stopping the server from its side, passed as first, makes the mod report the
                // disconnect. Disconnect in finally then runs the command and stops the server
                // again.
                Assert.Contains("Notification: Powered by Twitch! Disconnected from '#chan'.", Chat.FramesUntil(o => o.Contains("Disconnected from '#chan'."), server.Stop));
            }
            finally { Chat.Disconnect(server); }
        }

        [Fact]
        public void WhileTheUiIsMissingTheConnectedMessageIsSentOnce()
        {
            Loader.Start();
            GameUIRoot ui = GameUIRoot.Instance;
            UINotificationController shown = ui.notificationController;
            // With no controller the connected notification cannot be shown. The saved controller
            // is put back in finally, because GameUIRoot.Instance outlives this test.
            ui.notificationController = null;
            IrcChatServer server = null;
            try
            {
                server = Chat.Connect(joined: o => Regex.Matches(o, "UINotificationController is null").Count >= 3);
                ui.notificationController = shown;
                Chat.FramesUntil(o => o.Contains("Connected to '#chan'."));
                // Waiting for a later message gives any repeated connected message time to reach
                // the server before Assert.Single counts it.
                StreamIntegration.GetInstance().SendMessage(new OutgoingChatMessage(ChatService.Twitch, null, "then this", Priority.HighestPriority, false));
                Assert.NotNull(server.WaitForLine(l => l == "PRIVMSG #chan :then this"));
                Assert.Single(server.ReceivedLines, l => l.StartsWith("PRIVMSG #chan :Gungeon has connected"));
            }
            finally
            {
                ui.notificationController = shown;
                Chat.Disconnect(server);
            }
        }

        [Fact]
        public void TwitchCommandsAnswerUsageOnWrongArgumentCounts()
        {
            Assert.Contains("Usage: cyrerex twitch-connect <username> <oauth-token> <channel>", Loader.Run("cyrerex twitch-connect streamer oauth:token"));
            Assert.Contains("Usage: cyrerex twitch-disconnect", Loader.Run("cyrerex twitch-disconnect now"));
            Assert.Contains("Error: Not connected to Twitch chat!", Loader.Run("cyrerex twitch-disconnect"));
        }

        [Fact]
        public void LongLineArrivesWholeAndMalformedLineIsReported()
        {
            IrcChatServer server = Chat.Connect();
            try
            {
                string text = new string('x', 600);
                // The text is 600 characters long. The newline expected right after it shows the
                // line arrived whole, neither cut nor joined to another.
                Assert.Contains("Message from chat: viewer: " + text + "\n", Chat.FramesUntil(o => o.Contains("viewer: " + text), () => server.Post("viewer", text)));
                // A line that is not a command is reported as malformed and the client closes,
                // which is what the wait looks for.
                Assert.Contains("NetIrc2Modifications: parse result: MessageMalformed", Chat.FramesUntil(o => o.Contains("client closed."), () => server.SendRaw("NOT-A-COMMAND #chan :x")));
            }
            finally { Chat.Disconnect(server); }
        }

        [Fact]
        public void WithModificationsOffALongLineClosesTheClient()
        {
            // Switched off before connecting so the whole connection runs unmodified; finally
            // switches it back on after disconnecting.
            Loader.Run("cyrerex netirc2-modifications off");
            IrcChatServer server = null;
            try
            {
                server = Chat.Connect();
                string log = Chat.FramesUntil(o => o.Contains("client closed.") && o.Contains("viewer: short"),
                    () => { server.Post("viewer", "short"); server.Post("viewer", new string('x', 600)); });
                Assert.Contains("Message from chat: viewer: short", log);
                Assert.Contains("TwitchIntegration: Twitch IRC client closed.", log);
                Assert.DoesNotContain("xxxxx", log);
                Assert.DoesNotContain("NetIrc2Modifications", Chat.ConnectLog + log);
            }
            finally
            {
                Chat.Disconnect(server);
                Loader.Run("cyrerex netirc2-modifications on");
            }
        }
    }
}
