// Stand-in for NetIrc2.Parsing.IrcStatementReceiver: reads statements from a stream through a fixed buffer.
using System;
using System.IO;

namespace NetIrc2.Parsing
{
    public class IrcStatementReceiver
    {
        private readonly Stream _stream;
        private byte[] _buffer = new byte[IrcStatement.MaxLength];
        private int _offset, _count;

        public IrcStatementReceiver(Stream stream)
        {
            _stream = stream ?? throw new ArgumentNullException("stream");
        }

        /// <summary>
        /// Parses the next statement from the buffered bytes; with none there, reads more from the stream once
        /// and answers NoData. _buffer is read anew on each call, so a larger array set before receiving is used.
        /// </summary>
        public bool TryReceive(out IrcStatement statement, out IrcStatementParseResult parseResult)
        {
            int offset = _offset;
            bool parsed = IrcStatement.TryParse(_buffer, ref offset, _count, out statement, out parseResult);
            _count -= offset - _offset;
            _offset = offset;
            if (parsed || parseResult != IrcStatementParseResult.NoData) return parsed;
            Buffer.BlockCopy(_buffer, _offset, _buffer, 0, _count);
            _offset = 0;
            int read;
            try { read = _stream.Read(_buffer, _count, _buffer.Length - _count); }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { read = 0; }
            if (read <= 0)
            {
                parseResult = IrcStatementParseResult.StreamClosed;
                return false;
            }
            _count += read;
            return false;
        }
    }
}
