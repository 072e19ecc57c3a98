// Stand-in for NetIrc2.Parsing.IrcStatement: one IRC line, [:source] command params... [:trailing].
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace NetIrc2.Parsing
{
    public class IrcStatement
    {
        /// <summary>The IRC line limit: a line whose end is not within this many bytes is too long.</summary>
        internal const int MaxLength = 512;

        public IrcIdentity Source { get; set; }

        public IrcString Command { get; set; }

        public IList<IrcString> Parameters { get; } = new List<IrcString>();

        /// <summary>
        /// Parses one CR/LF-terminated line from buffer[offset..offset+count), moving offset past it and
        /// the CR/LF bytes around it. NoData: no whole line yet (StatementTooLong once count reaches the limit).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryParse(byte[] buffer, ref int offset, int count, out IrcStatement statement, out IrcStatementParseResult parseResult)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");
            statement = null;
            parseResult = IrcStatementParseResult.NoData;
            SkipCrlf(buffer, ref offset, ref count);
            int index = IrcString.IndexOf(buffer, b => b == 13 || b == 10, offset, count);
            if (index == -1)
            {
                if (count >= MaxLength) parseResult = IrcStatementParseResult.StatementTooLong;
                return false;
            }
            IrcString line = new IrcString(buffer, offset, index - offset);
            count -= index + 1 - offset;
            offset = index + 1;
            SkipCrlf(buffer, ref offset, ref count);
            if (line.Length >= MaxLength)
            {
                parseResult = IrcStatementParseResult.StatementTooLong;
                return false;
            }

            IrcStatement parsed = new IrcStatement();
            IrcString[] parts;
            if (line.Length >= 1 && line[0] == ':')
            {
                parts = line.Split((byte)' ', 2);
                IrcIdentity source = null;
                if (!IrcIdentity.TryParse(parts[0].Substring(1), ref source))
                {
                    parseResult = IrcStatementParseResult.MessageMalformed;
                    return false;
                }
                parsed.Source = source;
                line = parts.Length >= 2 ? parts[1] : IrcString.Empty;
            }
            parts = line.Split((byte)' ', 2);
            parsed.Command = parts[0];
            line = parts.Length >= 2 ? parts[1] : IrcString.Empty;
            while (line.Length > 0)
            {
                if (line[0] == ':')
                {
                    parsed.Parameters.Add(line.Substring(1));
                    break;
                }
                parts = line.Split((byte)' ', 2);
                parsed.Parameters.Add(parts[0]);
                if (parts.Length == 1) break;
                line = parts[1];
            }
            if (!IrcValidation.ValidateStatement(parsed, out _))
            {
                parseResult = IrcStatementParseResult.MessageMalformed;
                return false;
            }
            statement = parsed;
            parseResult = IrcStatementParseResult.Ok;
            return true;
        }

        static void SkipCrlf(byte[] buffer, ref int offset, ref int count)
        {
            while (count > 0 && (buffer[offset] == 13 || buffer[offset] == 10))
            {
                offset++;
                count--;
            }
        }

        /// <summary>The statement as a line to send (without CR/LF); a last parameter that is empty, starts with ':' or has spaces is sent as trailing.</summary>
        internal byte[] ToByteArray()
        {
            List<byte> bytes = new List<byte>(Command.ToByteArray());
            for (int i = 0; i < Parameters.Count; i++)
            {
                byte[] parameter = Parameters[i].ToByteArray();
                bytes.Add((byte)' ');
                if (i == Parameters.Count - 1 && (parameter.Length == 0 || parameter[0] == ':' || Array.IndexOf(parameter, (byte)' ') >= 0))
                    bytes.Add((byte)':');
                bytes.AddRange(parameter);
            }
            return bytes.ToArray();
        }
    }
}
