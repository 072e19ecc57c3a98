using System;

namespace CyreRex.Streaming
{
    /// <summary>
    /// Enum describing all supported Chat Service integrations
    /// </summary>
    public enum ChatService
    {
        None = -1,
        /// <summary>
        /// All is 0, so it can't be tested as a bit flag.
        /// </summary>
        All = 0,
        /// <summary>
        /// Each service takes one bit.
        /// </summary>
        Twitch = 1 << 0,
    }
}
