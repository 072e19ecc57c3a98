// Stand-in for NetIrc2's IrcIdentity: the source of a statement, nick[!user][@host] (or a server name).
namespace NetIrc2
{
    public sealed class IrcIdentity
    {
        public IrcString Username { get; private set; }

        /// <summary>False when the nick, a given user or a given host is empty, or the text has a space.</summary>
        public static bool TryParse(IrcString @string, ref IrcIdentity identity)
        {
            if (@string == null) return false;
            string text = (string)@string;
            int at = text.IndexOf('@');
            int bang = text.IndexOf('!');
            if (bang > at && at >= 0) bang = -1;
            int nickEnd = bang >= 0 ? bang : at >= 0 ? at : text.Length;
            string username = bang >= 0 ? text.Substring(bang + 1, (at >= 0 ? at : text.Length) - bang - 1) : null;
            if (nickEnd == 0 || username == "" || at == text.Length - 1 || text.IndexOf(' ') >= 0)
                return false;
            identity = new IrcIdentity { Username = username };
            return true;
        }
    }
}
