// Stand-in for the game's string tables (StringTableManager): the core table and the items table, keyed by
// "#KEY" with a string collection each.
using System.Collections.Generic;

public class StringTableManager
{
    public abstract class StringCollection
    {
        public abstract string GetCombinedString();
    }

    public class SimpleStringCollection : StringCollection
    {
        private string singleString;
        public SimpleStringCollection(string value) { singleString = value; }
        public override string GetCombinedString() { return singleString; }
    }

    /// <summary>Several variants of one text.</summary>
    public class ComplexStringCollection : StringCollection
    {
        private List<string> strings;
        public ComplexStringCollection(params string[] values) { strings = new List<string>(values); }
        public override string GetCombinedString() { return string.Concat(strings); }
    }

    private static Dictionary<string, StringCollection> m_coreTable = new Dictionary<string, StringCollection>();
    private static Dictionary<string, StringCollection> m_itemsTable = new Dictionary<string, StringCollection>();

    internal static Dictionary<string, StringCollection> ItemsTable { get { return m_itemsTable; } }

    /// <summary>The text of a key of the items table; the key itself when it has none.</summary>
    public static string GetItemsString(string key)
    {
        return key != null && m_itemsTable.TryGetValue(key, out StringCollection c) ? c.GetCombinedString() : key;
    }
}
