// Stand-in for NetIrc2.Parsing.IrcStatementParseResult: the outcome of reading one statement.
namespace NetIrc2.Parsing
{
    public enum IrcStatementParseResult
    {
        /// <summary>No whole statement yet: more bytes are needed.</summary>
        NoData,
        Ok,
        MessageMalformed,
        StatementTooLong,
        /// <summary>The stream ended or was closed (a failed receive that is not NoData, as the mod's receive loop expects).</summary>
        StreamClosed,
    }
}
