using System;

namespace CyreRex.Streaming
{
    /// <summary>
    /// A message received from chat. If an integrator is connected to multiple services, this class also tells you where the message came from.
    /// Splits your message into parts automatically on the whitespace character. If you want more split messages, make another from-joined and split property
    /// </summary>
    public class IncomingChatMessage
    {
        public ChatService Service { get; }
        public string From { get; }
        public string Msg { get; }
        public string[] SplitMsgParts
        {
            get
            {
                // Split lazily on first access and cached, so repeated handler checks cost one
                // split. A single space only: "!g  vote" yields an empty middle part.
                if (CachedSplitMsgParts == null)
                    CachedSplitMsgParts = Msg.Split(' ');
                return CachedSplitMsgParts;
            }
        }
        private string[] CachedSplitMsgParts = null;
        public DateTime Time { get; }
        public IncomingChatMessage(ChatService service, string from, string msg, DateTime? time = null)
        {
            Service = service;
            From = from;
            Msg = msg;
            // Messages without a time are stamped when the object is built, not when chat sent
            // them.
            Time = time == null ? DateTime.Now : time.Value;
        }
    }
    /// <summary>
    /// A message to be sent to a chat service.
    /// </summary>
    public class OutgoingChatMessage
    {
        public ChatService Service { get; }

        public enum MessagePriority
        {
            /// <summary>
            /// Higher numbers mean higher priority.
            /// </summary>
            LowestPriority = 0,
            LowPriority = 1,
            MediumPriority = 2,
            HighPriority = 3,
            HighestPriority = 4,
        }
        public MessagePriority Priority { get; }
        public bool CanDropMessage { get; }
        public string To { get; }
        public string Msg { get; }

        public OutgoingChatMessage(ChatService service, string to, string msg, MessagePriority priority, bool canDropMessage)
        {
            Service = service;
            To = to;
            Msg = msg;
            Priority = priority;
            CanDropMessage = canDropMessage;
        }
    }
}
