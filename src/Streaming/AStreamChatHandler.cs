using System.Collections.Generic;
using CyreRex.Utilities;

namespace CyreRex.Streaming
{
    /// <summary>
    /// A chat handler receives messages from various chat services and does something with them. It can also send messages to various chat services. At minimum, it needs to handle messages that are Gungeon-related, including commands, and interact with the game in some way. Please see the VoteChatHandler for an example of a chat handler!
    /// </summary>
    abstract public class AStreamChatHandler
    {
        /// <summary>
        /// Volatile because handlers can be read from a thread other than the one that registers
        /// them; null means the handler is not registered with any integration.
        /// </summary>
        private volatile StreamIntegration RegisteredStreamIntegration = null;

        abstract protected void Registered();
        abstract protected void Deregistering();

        abstract protected void HandleGungeonCommandsInternal(LinkedList<IncomingChatMessage> incomingMessages);

        internal bool RegisterWithStreamIntegration(StreamIntegration integration)
        {
            // Registration is first-come only: a second integration is refused and Registered is
            // never called twice.
            if (RegisteredStreamIntegration == null)
            {
                RegisteredStreamIntegration = integration;
                Registered();
                return true;
            }
            return false;
        }

        internal bool DeregisterWithStreamIntegration()
        {
            if (RegisteredStreamIntegration != null)
            {
                // Deregistering runs while the integration reference is still set, so a handler
                // can send final messages from it.
                Deregistering();
                RegisteredStreamIntegration = null;
                return true;
            }
            return false;
        }

        protected StreamIntegration GetStreamIntegration()
        {
            return RegisteredStreamIntegration;
        }

        protected void QueueOutgoingMessage(OutgoingChatMessage message)
        {
            OutgoingMessages.EnqueueOne(message);
        }

        protected void QueueOutgoingMessages(IEnumerable<OutgoingChatMessage> messages)
        {
            OutgoingMessages.EnqueueAll(messages);
        }

        private ThreadSafeLinkedList<OutgoingChatMessage> OutgoingMessages = new ThreadSafeLinkedList<OutgoingChatMessage>();

        protected void SendQueuedOutgoingMessages()
        {
            // The field is read once into a local so a concurrent deregistration cannot null it
            // between the check and the call.
            var registeredStreamIntegration = RegisteredStreamIntegration;
            if (registeredStreamIntegration != null)
            {
                // DequeueAll empties the queue even though only one list is sent, so messages
                // queued while unregistered are kept until a registered send.
                registeredStreamIntegration.SendMessages(new LinkedList<OutgoingChatMessage>(OutgoingMessages.DequeueAll()));
            }
        }

        /// <summary>
        /// Call this outside of a stream integration lock to avoid deadlocks!
        /// </summary>
        /// <param name="incomingMessages">"The list of messages you got from the stream integration, with messages sent to the game removed. You can find out what messages are commands by checking if they start with "!g""</param>
        public void HandleGungeonCommands(LinkedList<IncomingChatMessage> incomingMessages)
        {
            // Handlers must remove the messages they handle from the list; anything left starting
            // with "!g" or "!gungeon" gets a "couldn't be processed" reply afterwards.
            HandleGungeonCommandsInternal(incomingMessages);
        }
    }
}
