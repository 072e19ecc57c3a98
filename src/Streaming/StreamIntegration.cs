/*
 * Runs one shared hub that moves chat traffic between chat integrators, at most one stored per
 * chat service, and registered chat handlers. GetInstance creates it on first use, which attaches
 * a Unity behaviour whose Update drives FrameUpdate every frame and registers a VoteChatHandler.
 * Each frame every integrator is updated, then UpdateMessages drains their incoming queues into
 * one list, answers bare '!g'/'!gungeon' commands, lets each handler remove what it consumes,
 * replies to any '!g' command left over and hands all replies back to the integrators. One lock
 * guards the integrator map and the handler list, and Close and handler register/deregister
 * callbacks run only after it is released.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CyreRex.Streaming.VotePool;
using CyreRex.Utilities;

namespace CyreRex.Streaming
{
    /// <summary>
    /// The stream integration hub. Handles chat integrators and chat handlers. Handlers handle messages and integrators receive and send messages.
    /// </summary>
    public class StreamIntegration
    {
        /// <summary>
        /// Guards ChatIntegrations and ChatHandlers. Monitor locks are reentrant, so a handler
        /// running inside UpdateMessages can call SendMessages on the same thread without blocking.
        /// </summary>
        readonly object ChatIntegrationAndHandlerLock = new object();

        /// <summary>
        /// Keyed by each integrator's own GetChatService value; an integrator reporting
        /// ChatService.None is never stored here.
        /// </summary>
        private Dictionary<ChatService, AStreamChatIntegrator> ChatIntegrations = new Dictionary<ChatService, AStreamChatIntegrator>();
        /// <summary>
        /// Kept in registration order; UpdateMessages passes messages to handlers in this order, so
        /// a message an earlier handler removes is never seen by a later one.
        /// </summary>
        private List<AStreamChatHandler> ChatHandlers = new List<AStreamChatHandler>();

        /// <summary>
        /// Private, so GetInstance is the only way to create the hub.
        /// </summary>
        private StreamIntegration()
        {
            ETGModMainBehaviour.Instance.gameObject.AddComponent<StreamIntegrationBehavior>();
            RegisterChatHandler(new VoteChatHandler());
        }

        #region StreamIntegration instance call(s) from StreamIntegrationBehavior (instance of UnityEngine.MonoBehaviour)
        /// <summary>
        /// Calls Update on a copy of the integrators taken under the lock, so those calls run
        /// without holding it, then processes whatever they queued.
        /// </summary>
        private void FrameUpdate()
        {
            var integrations = GetAllChatIntegrators();
            foreach (var integration in integrations)
            {
                integration.Update();
            }

            UpdateMessages();
        }
        /// <summary>
        /// Closes every stored integrator when the behaviour is disabled; the map itself is left
        /// unchanged.
        /// </summary>
        private void GameClosed()
        {
            foreach (var integration in ChatIntegrations)
            {
                integration.Value.Close();
            }
        }

        /// <summary>
        /// Unity calls Update once per frame and OnDisable when the component or its object is
        /// disabled or destroyed; both forward to the singleton.
        /// </summary>
        private class StreamIntegrationBehavior : MonoBehaviour
        {
            public void Update()
            {
                if (GetInstance() != null)
                    GetInstance().FrameUpdate();
            }
            public void OnDisable()
            {
                if (GetInstance() != null)
                    GetInstance().GameClosed();
            }
        };
        #endregion
        #region Chat integrator interface for stream integration
        /// <summary>
        /// Replaces any integrator already stored for the same service and closes the replaced one
        /// after the lock is released, so registering a second integrator for a service closes the
        /// first. An integrator whose service is None is not stored, so it is never updated or
        /// given messages.
        /// </summary>
        public void RegisterChatIntegrator(AStreamChatIntegrator integration)
        {
            AStreamChatIntegrator oldDuplicateIntegration = null;
            lock (ChatIntegrationAndHandlerLock)
            {
                if (integration.GetChatService() != ChatService.None)
                {
                    if (ChatIntegrations.TryGetValue(integration.GetChatService(), out AStreamChatIntegrator duplicateIntegration))
                    {
                        oldDuplicateIntegration = duplicateIntegration;
                        ChatIntegrations.Remove(integration.GetChatService());
                    }
                    ChatIntegrations.Add(integration.GetChatService(), integration);
                }
            }
            if (oldDuplicateIntegration != null)
                oldDuplicateIntegration.Close();
        }
        /// <summary>
        /// Does nothing for null or for an integrator reporting ChatService.None; Close runs after
        /// the lock is released.
        /// </summary>
        public void DeregisterChatIntegrator(AStreamChatIntegrator integration)
        {
            if (integration == null)
                return;

            AStreamChatIntegrator oldDereferencedIntegration = null;
            lock (ChatIntegrationAndHandlerLock)
            {
                if (integration.GetChatService() != ChatService.None)
                {
                    // Removes and closes the integrator only if it is the one stored under that
                    // service; a newer one that replaced it stays registered.
                    if (ChatIntegrations.TryGetValue(integration.GetChatService(), out AStreamChatIntegrator stored) && stored == integration)
                    {
                        oldDereferencedIntegration = integration;
                        ChatIntegrations.Remove(integration.GetChatService());
                    }
                }
            }
            if (oldDereferencedIntegration != null)
                oldDereferencedIntegration.Close();
        }
        /// <summary>
        /// ChatService.All removes and closes every integrator; any other value removes at most the
        /// one stored under it. Passing None finds nothing, since None is never stored.
        /// </summary>
        public void DeregisterChatIntegrator(ChatService service)
        {
            List<AStreamChatIntegrator> oldDereferencedIntegrations = new List<AStreamChatIntegrator>();
            lock (ChatIntegrationAndHandlerLock)
            {
                if(service == ChatService.All)
                {
                    oldDereferencedIntegrations.AddRange(ChatIntegrations.Values);
                    ChatIntegrations.Clear();
                }
                else
                {
                    if (ChatIntegrations.TryGetValue(service, out AStreamChatIntegrator integration))
                    {
                        oldDereferencedIntegrations.Add(integration);
                        ChatIntegrations.Remove(service);
                    }
                }
            }
            foreach(var integration in oldDereferencedIntegrations)
            {
                integration.Close();
            }
        }
        /// <summary>
        /// Returns null when no integrator is stored for the service.
        /// </summary>
        public AStreamChatIntegrator GetChatIntegrator(ChatService service)
        {
            lock (ChatIntegrationAndHandlerLock)
            {
                if (ChatIntegrations.TryGetValue(service, out AStreamChatIntegrator integration))
                {
                    return integration;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns a copy so callers can iterate it after the lock is released.
        /// </summary>
        public List<AStreamChatIntegrator> GetAllChatIntegrators()
        {
            lock(ChatIntegrationAndHandlerLock)
            {
                return new List<AStreamChatIntegrator>(ChatIntegrations.Values);
            }
        }
        #endregion
        #region Chat handler interface for stream integration
        /// <summary>
        /// Adds the handler unless the list already contains it, then calls its
        /// RegisterWithStreamIntegration outside the lock. Returns true whenever it was added,
        /// whatever that call returns, and false for a handler already in the list.
        /// </summary>
        public bool RegisterChatHandler(AStreamChatHandler handler)
        {
            AStreamChatHandler oldRegisteredHandler = null;
            lock (ChatIntegrationAndHandlerLock)
            {
                if (!ChatHandlers.Contains(handler))
                {
                    oldRegisteredHandler = handler;
                    ChatHandlers.Add(handler);
                }
            }
            if (oldRegisteredHandler != null)
            {
                oldRegisteredHandler.RegisterWithStreamIntegration(this);
                return true;
            }

            return false;
        }
        /// <summary>
        /// Returns false if the handler was not in the list; otherwise its Deregistering callback
        /// runs through DeregisterWithStreamIntegration after the lock is released.
        /// </summary>
        public bool DeregisterChatHandler(AStreamChatHandler handler)
        {
            AStreamChatHandler oldDereferencedHandler = null;
            lock (ChatIntegrationAndHandlerLock)
            {
                if (ChatHandlers.Remove(handler))
                {
                    oldDereferencedHandler = handler;
                }
            }
            if (oldDereferencedHandler != null)
            {
                oldDereferencedHandler.DeregisterWithStreamIntegration();
                return true;
            }

            return false;
        }
        public List<AStreamChatHandler> GetAllChatHandlers()
        {
            lock (ChatIntegrationAndHandlerLock)
            {
                return new List<AStreamChatHandler>(ChatHandlers);
            }
        }
        #endregion

        #region Handling chat
        /// <summary>
        /// Runs entirely under the lock, so integrators and handlers cannot be added or removed
        /// mid-pass; incoming messages from all services are gathered into one list in map order.
        /// </summary>
        private void UpdateMessages()
        {
            lock (ChatIntegrationAndHandlerLock)
            {
                var messagesToSend = new LinkedList<OutgoingChatMessage>();
                var allMessagesReceived = new LinkedList<IncomingChatMessage>();

                foreach (var chatIntegration in ChatIntegrations)
                {
                    foreach (var message in chatIntegration.Value.DequeueAllIncomingMessages())
                    {
                        allMessagesReceived.AddLast(message);
                    }
                }

                //remove !gungeon by itself so handlers don't think it's crashing
                var node = allMessagesReceived.First;
                while (node != null)
                {
                    var message = node.Value;
                    // Only the first space-separated token counts: '!g' yields one part and gets
                    // the help reply, while '!gx' or '!g ' (which splits into '!g' and an empty
                    // part) pass on to the handlers.
                    if (message.Msg.StartsWith("!g"))
                    {
                        var parts = message.SplitMsgParts;
                        if (parts.Length > 0 && (parts[0] == "!g" || parts[0] == "!gungeon"))
                        {
                            if(parts.Length == 1)
                            {
                                messagesToSend.AddLast(new OutgoingChatMessage(message.Service, null, "@" + message.From + ": Use '!gungeon/!g' to send commands to the game! Available commands:", OutgoingChatMessage.MessagePriority.MediumPriority, true));
                                // The node returned by RemoveAndGetNextNode becomes the current
                                // one, so continue skips the node.Next step below.
                                node = allMessagesReceived.RemoveAndGetNextNode(node);
                                continue;
                            }
                        }
                    }
                    node = node.Next;
                }
                

                // Every handler receives the same list and removes the messages it handles, so
                // later handlers and the next pass only see what is left.
                foreach (var handler in ChatHandlers)
                {
                    handler.HandleGungeonCommands(allMessagesReceived);
                }


                // Any '!g'/'!gungeon' command still present was taken by no handler, e.g. '!g
                // foo', which VoteChatHandler leaves because it only removes 'vote' commands; it
                // gets an error reply and is dropped.
                node = allMessagesReceived.First;
                while (node != null)
                {
                    var message = node.Value;
                    if (message.Msg.StartsWith("!g"))
                    {
                        var parts = message.SplitMsgParts;
                        if (parts.Length > 0 && (parts[0] == "!g" || parts[0] == "!gungeon"))
                        {
                            // Replies are addressed to message.Service, the service the command
                            // came from.
                            messagesToSend.AddLast(new OutgoingChatMessage(message.Service, null, "@" + message.From + ": That command couldn't be processed! Available commands:", OutgoingChatMessage.MessagePriority.MediumPriority, true));
                            node = allMessagesReceived.RemoveAndGetNextNode(node);
                            continue;
                        }
                    }
                    node = node.Next;
                }

                // CheckSendMessages removes each reply for that integrator's own service from
                // messagesToSend, so the reply is queued once; replies for All stay in the list
                // for every integrator.
                foreach (var chatIntegration in ChatIntegrations)
                {
                    chatIntegration.Value.CheckSendMessages(messagesToSend);
                }

                // Whatever remains after the handlers and both command passes is written to the
                // console.
                node = allMessagesReceived.First;
                while (node != null)
                {
                    var message = node.Value;
                    Console.WriteLine("StreamIntegration: Message from chat: " + message.From + ": " + message.Msg);
                    node = node.Next;
                }
            }
        }
        #endregion

        #region Send messages to chat
        /// <summary>
        /// Each integrator decides in CheckSendMessage whether to queue it: one reporting None, or
        /// any message for All, queues it; otherwise only a service match does.
        /// </summary>
        public void SendMessage(OutgoingChatMessage message)
        {
            lock (ChatIntegrationAndHandlerLock)
            {
                foreach (var chatIntegration in ChatIntegrations)
                {
                    chatIntegration.Value.CheckSendMessage(message);
                }
            }
        }

        /// <summary>
        /// The list is changed in place: each integrator removes the messages it takes for its own
        /// service, leaving the caller's list with only messages for All or for services with no
        /// integrator.
        /// </summary>
        public void SendMessages(LinkedList<OutgoingChatMessage> messages)
        {
            lock (ChatIntegrationAndHandlerLock)
            {
                foreach (var chatIntegration in ChatIntegrations)
                {
                    chatIntegration.Value.CheckSendMessages(messages);
                }
            }
        }
        #endregion

        private static StreamIntegration Instance;
        /// <summary>
        /// The first call constructs the hub, which attaches the behaviour and registers the
        /// VoteChatHandler.
        /// </summary>
        public static StreamIntegration GetInstance()
        {
            if (Instance == null)
            {
                Instance = new StreamIntegration();
            }
            return Instance;
        }
    }
}
