/*
 * Replaces NetIrc2's private IrcClient.ThreadReceiver with a receive loop that uses a larger parse
 * buffer. It builds an IrcStatementReceiver over the Stream field of the thread parameter, swaps
 * the receiver's private _buffer for one of NetIrc2ModificationsReceiverThread.NewBufferSize
 * bytes, and signals the parameter's StartEvent. It then enables a
 * NetIrc2ModificationsReceiverThread instance, so IrcStatement.TryParse stays detoured for the
 * life of the loop. Each parsed statement goes to the client's OnIrcStatementReceived, and the
 * first parse result other than NoData ends the loop, after which IsConnected is set to false and
 * OnClosed is called. The TryParse detour is removed in a finally block, and any exception is
 * logged and rethrown.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using MonoMod.RuntimeDetour;
using NetIrc2;
using NetIrc2.Parsing;
using CyreRex.Utilities;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class NetIrc2Modifications : AEnableDisableOption
    {
        public override string GetOptionName()
        {
            return "netirc2-modifications";
        }

        public override string GetOptionDescriptionBasic()
        {
            return "Alters this mod's NetIrc2 library code so that it interacts better with Twitch (and/or other IRC chats).";
        }

        public override string GetHelpOptionDescription()
        {
            return "Enabling this option will result in some modifications to the NetIrc2 library code that will allow it to better interact with Twitch (and possible other chat services). As an example, the IRC spec defines a maximum message length of 512 'characters', and the NetIrc2 client allows for a maximum message of 512 'bytes'. However, some incoming Twitch messages are larger than 512 bytes, and would normally result in the NetIrc2 IRC client closing when one of these messages arrives. One modification made by this option increases the buffer size for incoming messages, so that incoming Twitch messages that are slightly larger than 512 bytes will not cause the chat connection to close. Note that in order to fully enable or disable this option, you will need to disconnect and reconnect any active IRC clients, including to Twitch.\nPossible values: on (default), off";
        }

        /// <summary>
        /// Holds the active detour on ThreadReceiver; it is null while the option is disabled.
        /// </summary>
        private Hook Hook_IrcClient_ThreadReceiver = null;

        protected override void EnableInternal()
        {
            Hook_IrcClient_ThreadReceiver = new Hook(
                (typeof(NetIrc2.IrcClient).GetMethod("ThreadReceiver", BindingFlags.NonPublic | BindingFlags.Instance)),
                (typeof(NetIrc2Modifications)).GetMethod("HookCall_IrcClient_ThreadReceiver", BindingFlags.NonPublic | BindingFlags.Instance),
                this);
        }

        protected override void DisableInternal()
        {
            if (Hook_IrcClient_ThreadReceiver != null)
            {
                Hook_IrcClient_ThreadReceiver.Dispose();
                Hook_IrcClient_ThreadReceiver = null;
            }
        }

        /// <summary>
        /// orig is never called. The Stream and StartEvent fields of parameter are read by
        /// reflection through its runtime type.
        /// </summary>
        private void HookCall_IrcClient_ThreadReceiver(Action<NetIrc2.IrcClient, object> orig, NetIrc2.IrcClient self, object parameter)
        {
            try
            {
                Console.WriteLine("NetIrc2Modifications: starting thread receiver with hook method");
                IrcStatementReceiver ircStatementReceiver =
                    new IrcStatementReceiver(
                        ReflectionHelpers.ReflectGetField<System.IO.Stream>(
                            parameter.GetType(), "Stream", parameter));
                // The buffer is replaced before StartEvent is set and before any receive, so every
                // read uses the larger array.
                ReflectionHelpers.ReflectSetField<byte[]>(
                    typeof(IrcStatementReceiver), "_buffer", new byte[NetIrc2ModificationsReceiverThread.NewBufferSize],
                    ircStatementReceiver);
                // StartEvent is set only once the receiver and its buffer are ready.
                ReflectionHelpers.ReflectGetField<ManualResetEvent>(
                    parameter.GetType(), "StartEvent", parameter).Set();
                // A fresh instance is created per receiver thread. Enable installs its TryParse
                // detour, which applies to every TryParse call in the process, not only to this
                // client's.
                NetIrc2ModificationsReceiverThread nirc2r = new NetIrc2ModificationsReceiverThread();
                nirc2r.Enable();

                try
                {
                    Console.WriteLine("NetIrc2Modifications: entering main loop");
                    while (true)
                    {
                        // OnIrcStatementReceived is looked up by its single IrcStatement parameter
                        // and invoked on the client for each statement.
                        if (ircStatementReceiver.TryReceive(out IrcStatement value, out IrcStatementParseResult parseResult))
                        {
                            ReflectionHelpers.ReflectGetMethod(
                                self.GetType(),
                                "OnIrcStatementReceived",
                                bindingAttr: null, parameterTypes: new Type[] { typeof(IrcStatement) }
                            ).Invoke(self, new object[] { value });
                        }
                        else if (parseResult != IrcStatementParseResult.NoData)
                        {
                            // Any result other than NoData, such as StatementTooLong or
                            // MessageMalformed from the TryParse detour, ends the loop. NoData
                            // just loops again.
                            Console.WriteLine("NetIrc2Modifications: parse result: " + parseResult.ToString());
                            break;
                        }
                    }
                    // IsConnected is cleared through its property by reflection before OnClosed
                    // runs.
                    typeof(NetIrc2.IrcClient).GetProperty("IsConnected").SetValue(self, false, null);
                    ReflectionHelpers.ReflectGetMethod(
                        self.GetType(),
                        "OnClosed",
                        bindingAttr: null, parameterTypes: null
                    ).Invoke(self, new object[] { });
                }
                finally
                {
                    // This runs whether the loop ends normally or by exception, so the TryParse
                    // detour never outlives this loop.
                    nirc2r.Disable();
                }
                Console.WriteLine("NetIrc2Modifications: exited main loop");
            }
            catch (Exception e)
            {
                // The exception is written to the console, then rethrown on this thread.
                Console.WriteLine(e.ToString());
                throw e;
            }
        }
    }
}
