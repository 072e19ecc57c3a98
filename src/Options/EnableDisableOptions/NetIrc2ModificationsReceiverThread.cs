/*
 * Supplies a replacement for NetIrc2's static IrcStatement.TryParse overload that takes a buffer,
 * a ref offset, a count and two out results. It parses one IRC line, with NewBufferSize as the
 * length limit. The library helpers SkipCrlf, IrcString.IndexOf and
 * IrcValidation.ValidateStatement are resolved once into static fields and called by reflection. A
 * parse skips line breaks, finds the next CR or LF, cuts out the line, and advances offset and
 * count past it. It then splits off an optional ':'-prefixed source, the command and the
 * space-separated parameters, and validates the result. NetIrc2Modifications enables this option
 * around its receive loop and disables it afterwards.
 */
using System;
using System.Reflection;
using MonoMod.RuntimeDetour;
using NetIrc2;
using NetIrc2.Parsing;
using CyreRex.Utilities;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class NetIrc2ModificationsReceiverThread : AEnableDisableOption
    {
        public override string GetOptionName()
        {
            return "netirc2-modifications-receiverthread";
        }

        public override string GetOptionDescriptionBasic()
        {
            return "Internal modification.";
        }

        public override string GetHelpOptionDescription()
        {
            return "Internal modification.\nPossible values: on (default), off";
        }

        /// <summary>
        /// Used both as the receive buffer size in NetIrc2Modifications and as the line-length
        /// limit here.
        /// </summary>
        public const int NewBufferSize = 4096;

        /// <summary>
        /// MakeByRefType selects the overload whose string parameter is passed by reference.
        /// </summary>
        private static readonly MethodInfo Method_IrcValidation_ValidateStatement =
            ReflectionHelpers.ReflectGetMethod(typeof(IrcValidation), "ValidateStatement",
                bindingAttr: null, parameterTypes: new Type[] { typeof(IrcStatement), typeof(string).MakeByRefType() });
        private static readonly MethodInfo Method_IrcString_IndexOf =
            ReflectionHelpers.ReflectGetMethod(typeof(IrcString), "IndexOf",
                bindingAttr: null, parameterTypes: new Type[] { typeof(byte[]), typeof(Func<byte, bool>), typeof(int), typeof(int) });
        private static readonly MethodInfo Method_IrcStatement_SkipCrlf =
            ReflectionHelpers.ReflectGetMethod(typeof(IrcStatement), "SkipCrlf",
                bindingAttr: null, parameterTypes: new Type[] { typeof(byte[]), typeof(int).MakeByRefType(), typeof(int).MakeByRefType() });

        /// <summary>
        /// Holds the active detour on TryParse; it is null while the option is disabled.
        /// </summary>
        private Hook Hook_IrcStatement_TryParse5 = null;

        /// <summary>
        /// A delegate matching TryParse's ref and out parameters, which the System Func delegates
        /// cannot express. It is the type of orig below.
        /// </summary>
        public delegate TResult Func<T1, T2, T3, T4, T5, TResult>(T1 p1, ref T2 p2, T3 p3, out T4 p4, out T5 p5);

        /// <summary>
        /// orig is never called; this method is the whole parse. It returns true only together with
        /// Ok.
        /// </summary>
        private bool HookCall_IrcStatement_TryParse5_ReplaceOrigCall(Func<byte[], int, int, IrcStatement, IrcStatementParseResult, bool> orig, byte[] buffer, ref int offset, int count, out IrcStatement statement, out IrcStatementParseResult parseResult)
        {
            IrcIdentity source = default;

            if (buffer == null)
                throw new ArgumentNullException("buffer");

            string message = null;

            // Both outs start as null and NoData, so every early return reports no statement.
            statement = null;
            parseResult = IrcStatementParseResult.NoData;

            // offset and count are passed by reference so that SkipCrlf can move them past leading
            // line breaks.
            ReflectionHelpers.InvokeRefs<byte[], int, int>(Method_IrcStatement_SkipCrlf, null, buffer, ref offset, ref count);

            // 13 and 10 are the ASCII codes for CR and LF, the two line-ending bytes.
            Func<byte, bool> func =
                (byte @byte) => @byte == 13 || @byte == 10;

            // index is a position in the whole buffer, or -1 when no line break follows offset
            // within count bytes.
            int index = (int)Method_IrcString_IndexOf.Invoke(null, new object[] { buffer, func, offset, count });

            if (index == -1)
            {
                // Without a line break the data is incomplete. Fewer than 4096 bytes reports
                // NoData so the caller waits for more; 4096 bytes or more reports
                // StatementTooLong.
                if (count >= NewBufferSize)
                {
                    parseResult = IrcStatementParseResult.StatementTooLong;
                }

                return false;
            }

            // The line runs from offset up to the break; for example, offset 10 and index 50 give
            // a 40-byte line.
            IrcString line = new IrcString(buffer, offset, index - offset);

            // The +1 consumes the break byte itself: offset 10 becomes 51, and count drops by 41.
            offset = offset + line.Length + 1;
            count -= line.Length + 1;

            ReflectionHelpers.InvokeRefs<byte[], int, int>(Method_IrcStatement_SkipCrlf, null, buffer, ref offset, ref count);

            // offset has already moved past this line, so a rejected long line is consumed rather
            // than parsed again.
            if (index >= NewBufferSize)
            {
                parseResult = IrcStatementParseResult.StatementTooLong;
                return false;
            }

            statement = new IrcStatement();

            IrcString[] nickPair;

            // A leading ':' marks a source prefix, which is split off at the first space.
            if (line.Length >= 1 && line[0] == ':')
            {
                nickPair = line.Split((byte)' ', 2);

                IrcString substring = nickPair[0].Substring(1);

                // A source that cannot be parsed makes the whole statement malformed.
                if (!IrcIdentity.TryParse(substring, ref source))
                {
                    statement = null;
                    parseResult = IrcStatementParseResult.MessageMalformed;
                    return false;
                }

                statement.Source = source;

                line = nickPair.Length >= 2 ? nickPair[1] : IrcString.Empty;
            }

            nickPair = line.Split((byte)' ', 2);

            // The first space-separated token is the command.
            statement.Command = nickPair[0];

            line = nickPair.Length >= 2 ? nickPair[1] : IrcString.Empty;

            // Each pass takes one space-separated parameter. A parameter starting with ':' takes
            // the rest of the line, spaces included, and ends the loop. Example: "PRIVMSG #ch :hi
            // there" gives the command PRIVMSG and the parameters "#ch" and "hi there".
            while (line.Length > 0)
            {
                if (line[0] == ':')
                {
                    statement.Parameters.Add(line.Substring(1));
                    break;
                }

                nickPair = line.Split((byte)' ', 2);

                statement.Parameters.Add(nickPair[0]);

                if (nickPair.Length == 1)
                {
                    break;
                }

                line = nickPair[1];
            }

            // ValidateStatement's bool result decides the outcome; the message it fills in is not
            // used here.
            if ((bool)ReflectionHelpers.InvokeRefs<IrcStatement, string>(Method_IrcValidation_ValidateStatement, null, statement, ref message))
            {
                parseResult = IrcStatementParseResult.Ok;
                return true;
            }

            // Failed validation discards the statement that was built.
            statement = null;
            parseResult = IrcStatementParseResult.MessageMalformed;
            return false;
        }

        protected override void EnableInternal()
        {
            // The exact parameter types, with ref and out given as by-ref types, pick the
            // five-argument TryParse overload.
            Hook_IrcStatement_TryParse5 = new Hook(
                ReflectionHelpers.ReflectGetMethod(typeof(IrcStatement), "TryParse",
                    bindingAttr: null, parameterTypes: new Type[] { typeof(byte[]), typeof(int).MakeByRefType(), typeof(int), typeof(IrcStatement).MakeByRefType(), typeof(IrcStatementParseResult).MakeByRefType() }),
                (typeof(NetIrc2ModificationsReceiverThread)).GetMethod("HookCall_IrcStatement_TryParse5_ReplaceOrigCall", BindingFlags.NonPublic | BindingFlags.Instance),
                this);
        }

        protected override void DisableInternal()
        {
            if (Hook_IrcStatement_TryParse5 != null)
            {
                Hook_IrcStatement_TryParse5.Dispose();
                Hook_IrcStatement_TryParse5 = null;
            }
        }
    }
}
