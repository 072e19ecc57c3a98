using System.Collections.Generic;
using CyreRex.Utilities;

namespace CyreRex.Streaming
{
    /// <summary>
    /// A chat integrator connects and communicates with a particular chat service, such as Mixer or Twitch. Once created, the integrator tried to connect to the chat service provided to it. Given chat messages, the integrator processes them in various ways and sends them into the stream integration system. It also attempts to send messages outside of the game to chat from within the game.
    /// </summary>
    abstract public class AStreamChatIntegrator
    {
        protected ThreadSafeLinkedList<IncomingChatMessage> IncomingMessages = new ThreadSafeLinkedList<IncomingChatMessage>();
        protected ThreadSafeLinkedList<OutgoingChatMessage> MessagesToSend = new ThreadSafeLinkedList<OutgoingChatMessage>();

        abstract public string GetChannel();
        abstract public string GetUserName();
        abstract public ChatService GetChatService();
        abstract public void Close();

        abstract public void Update();
        public IncomingChatMessage[] DequeueAllIncomingMessages()
        {
            // Returns every pending message at once and leaves the queue empty, so each message is
            // handed to the hub only once.
            return IncomingMessages.DequeueAll();
        }
        public void CheckSendMessage(OutgoingChatMessage message)
        {
            // An integrator with service None accepts every message, and a message addressed to
            // All goes to every integrator.
            if (GetChatService() == ChatService.None || message.Service == ChatService.All)
            {
                MessagesToSend.EnqueueOne(message);
            }
            else if (GetChatService() == message.Service)
            {
                MessagesToSend.EnqueueOne(message);
            }
        }
        public void CheckSendMessages(LinkedList<OutgoingChatMessage> messages)
        {
            LinkedList<OutgoingChatMessage> sendingMessages = new LinkedList<OutgoingChatMessage>();
            var node = messages.First;
            while (node != null)
            {
                // Messages for All or taken by a None integrator stay in the shared list so the
                // other integrators also get them.
                if (GetChatService() == ChatService.None || node.Value.Service == ChatService.All)
                {
                    sendingMessages.AddLast(node.Value);
                    node = node.Next;
                }
                else if (GetChatService() == node.Value.Service)
                {
                    // A message meant for exactly this service is taken out of the shared list, so
                    // later integrators in the loop no longer see it.
                    sendingMessages.AddLast(node.Value);
                    node = messages.RemoveAndGetNextNode(node);
                }
                else
                {
                    node = node.Next;
                }
            }
            // Everything is queued in one call rather than one at a time.
            MessagesToSend.EnqueueAll(sendingMessages);
        }
    }
}
