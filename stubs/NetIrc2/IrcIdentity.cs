// Stand-in for NetIrc2's IrcIdentity: the source of a statement, nick[!user][@host] (or a server name).
namespace NetIrc2
{
    public sealed class IrcIdentity
    {
        public IrcString Nickname { get; private set; }

        public IrcString Username { get; private set; }

        public IrcString Hostname { get; private set; }

        public static bool TryParse(IrcString @string, ref IrcIdentity identity)
        {
            if (@string == null) return false;
            string text = (string)@string;
            int at = text.IndexOf('@');
            int bang = text.IndexOf('!');
            if (bang > at && at >= 0) bang = -1;
            int nickEnd = bang >= 0 ? bang : at >= 0 ? at : text.Length;
            IrcIdentity parsed = new IrcIdentity
            {
                Nickname = text.Substring(0, nickEnd),
                Username = bang >= 0 ? text.Substring(bang + 1, (at >= 0 ? at : text.Length) - bang - 1) : null,
                Hostname = at >= 0 ? text.Substring(at + 1) : null,
            };
            if (parsed.Nickname.Length == 0 || parsed.Username?.Length == 0 || parsed.Hostname?.Length == 0 || text.IndexOf(' ') >= 0)
                return false;
            identity = parsed;
            return true;
        }

        public override string ToString() =>
            (string)Nickname + (Username != null ? "!" + (string)Username : "") + (Hostname != null ? "@" + (string)Hostname : "");
    }
}
