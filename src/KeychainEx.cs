/*
 * Filters, searches and sorts the entries of a Keychain, returning new lists of the same entry
 * objects without changing Entries. GetEntriesFiltered combines type, category and text search,
 * and MatchEntry and MatchSearchPattern do the text matching.
 */
using Quatetec.Encryption;
using System;
using System.Collections.Generic;

namespace Quatetec
{
    /// <summary>
    /// Just a small helper-class to filter and sort the entries if needed.
    /// </summary>
    public class KeychainEx : Keychain
    {
        /// <summary>
        /// Returns the entries whose Type equals type, in Entries order.
        /// </summary>
        public List<GenericEntry> GetEntriesByType(GenericEntry.EntryType? type)
        {
            List<GenericEntry> copyOfEntries = new List<GenericEntry>();
            foreach (var kvp in Entries)
            {
                    if (kvp.Value.Type == type)
                        copyOfEntries.Add(kvp.Value);
            }
            return copyOfEntries;
        }

        /// <summary>
        /// Exact, case-sensitive match on the 'category' data; an entry without one compares as ''.
        /// </summary>
        public List<GenericEntry> GetEntriesByCategory(string sCategory)
        {
            List<GenericEntry> copyOfEntries = new List<GenericEntry>();
            foreach (var kvp in Entries)
            {
                if (kvp.Value.GetData("category", "") == sCategory)
                    copyOfEntries.Add(kvp.Value);
            }
            return copyOfEntries;
        }
        /// <summary>
        /// An empty pattern matches everything. The title is checked first, and patterns of four or
        /// more characters may also match category, username, url or note.
        /// </summary>
        public bool MatchEntry(GenericEntry entry, string sSearchPattern)
        {
            if (sSearchPattern == "")
            {
                return true;
            }
            if (MatchSearchPattern(entry.Title, sSearchPattern))
            {
                return true;
            }
            if (sSearchPattern.Length <= 3)
            {
                return false; // search patterns with at most 3 characters can only match the name
            }
            string[] fieldNames = { "category", "username", "url", "note" };
            foreach (string sFieldName in fieldNames)
            {
                if (MatchSearchPattern(entry.GetData(sFieldName, ""), sSearchPattern))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive under the current culture. A pattern of up to three characters must
        /// match at the start, a longer one anywhere: 'ban' matches 'Bank' but not 'My Bank', while
        /// 'bank' matches both.
        /// </summary>
        static internal bool MatchSearchPattern(string sData, string sSearchPattern)
        {
            if (sData == null)
            {
                return false;
            }
            if (sSearchPattern.Length <= 3)
            {
                return sData.IndexOf(sSearchPattern, StringComparison.CurrentCultureIgnoreCase) == 0;
            }
            else
            {
                return sData.IndexOf(sSearchPattern, StringComparison.CurrentCultureIgnoreCase) >= 0;
            }
        }


        public List<GenericEntry> GetEntriesFiltered(GenericEntry.EntryType type = GenericEntry.EntryType.Undefined, string sCategory = "", string sFilter = "", bool fSort = false)
        {
            List<GenericEntry> copyOfEntries = new List<GenericEntry>();
            foreach (var kvp in Entries)
            {
                // Undefined and an empty category or filter each disable that criterion.
                if ((type == GenericEntry.EntryType.Undefined) || (kvp.Value.Type == type))
                {
                    if ((sCategory == "") || (kvp.Value.GetData("category", "") == sCategory))
                    {
                        if ((sFilter == "") || MatchEntry(kvp.Value, sFilter))
                        {
                            copyOfEntries.Add(kvp.Value);
                        }
                    }
                }
            }
            if (fSort)
            {
                // The sort uses string.CompareTo, which is culture-sensitive.
                copyOfEntries.Sort((x, y) => x.Title.CompareTo(y.Title));
            }
            return copyOfEntries;

        }

        /// <summary>
        /// Returns the distinct non-empty categories in first-seen order.
        /// </summary>
        public List<string> GetCategories()
        {
            List<string> vCategories = new List<string>();
            foreach (var kvp in Entries)
            {
                string sCategory = kvp.Value.GetData("category", "");
                if (sCategory == "")
                    continue;
                if (!vCategories.Contains(sCategory))
                {
                    vCategories.Add(sCategory);
                }
            }
            return vCategories;
        }
    }
}
