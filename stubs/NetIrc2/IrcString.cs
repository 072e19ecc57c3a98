// Stand-in for NetIrc2's IrcString: an immutable byte string (IRC text is bytes; UTF-8 on conversion).
using System;
using System.Collections.Generic;
using System.Text;

namespace NetIrc2
{
    public sealed class IrcString
    {
        public static readonly IrcString Empty = new IrcString(new byte[0], 0, 0);

        private readonly byte[] _bytes;

        public IrcString(byte[] buffer, int startIndex, int length)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");
            _bytes = new byte[length];
            Array.Copy(buffer, startIndex, _bytes, 0, length);
        }

        public int Length => _bytes.Length;

        public byte this[int index] => _bytes[index];

        public IrcString Substring(int startIndex) => new IrcString(_bytes, startIndex, _bytes.Length - startIndex);

        /// <summary>Splits at the separator into at most count parts; the last part keeps the rest.</summary>
        public IrcString[] Split(byte separator, int count)
        {
            List<IrcString> parts = new List<IrcString>();
            int start = 0;
            while (parts.Count < count - 1)
            {
                int index = IndexOf(_bytes, b => b == separator, start, _bytes.Length - start);
                if (index < 0) break;
                parts.Add(new IrcString(_bytes, start, index - start));
                start = index + 1;
            }
            parts.Add(new IrcString(_bytes, start, _bytes.Length - start));
            return parts.ToArray();
        }

        /// <summary>The index in buffer of the first byte in [startIndex, startIndex+length) that matches, or -1.</summary>
        internal static int IndexOf(byte[] buffer, Func<byte, bool> matcher, int startIndex, int length)
        {
            for (int i = startIndex; i < startIndex + length; i++)
                if (matcher(buffer[i])) return i;
            return -1;
        }

        internal byte[] ToByteArray() => (byte[])_bytes.Clone();

        public override string ToString() => Encoding.UTF8.GetString(_bytes);

        public override bool Equals(object obj) => obj is IrcString other && ((ReadOnlySpan<byte>)_bytes).SequenceEqual(other._bytes);

        public static bool operator ==(IrcString a, IrcString b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(IrcString a, IrcString b) => !(a == b);

        public static explicit operator string(IrcString value) => value?.ToString();

        public static implicit operator IrcString(string value)
        {
            if (value == null) return null;
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            return new IrcString(bytes, 0, bytes.Length);
        }
    }
}
