// Stand-in for NetIrc2's IrcClientConnectionOptions: how IrcClient.Connect connects.
using System.Threading;

namespace NetIrc2
{
    public class IrcClientConnectionOptions
    {
        public bool Ssl { get; set; }

        /// <summary>The name the server's certificate must be valid for (defaults to the host connected to).</summary>
        public string SslHostname { get; set; }

        /// <summary>When set, events are posted to this context instead of being raised on the receive thread.</summary>
        public SynchronizationContext SynchronizationContext { get; set; }
    }
}
