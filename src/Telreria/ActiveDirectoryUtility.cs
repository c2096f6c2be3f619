/*
 * Cleans strings for Active Directory names with static methods that keep no state. Two of them
 * are string extensions: one strips whitespace characters, and the other cuts a name to 100
 * characters and removes a set of punctuation. The third cuts an account name to 20 characters and
 * trims trailing dots.
 */
namespace Telreria
{
    public static class ActiveDirectoryUtility
    {
        /// <summary>
        /// Removes only newline, carriage return, space and tab, so other whitespace such as a
        /// non-breaking space stays. A null input throws on the first Replace.
        /// </summary>
        public static string RemoveAllWhiteSpace(this string dirty)
        {
            return dirty.Replace("\n", "").Replace("\r", "").Replace(" ", "").Replace("\t", "");
        }

        public static string SanitizeForActiveDirectoryName(this string dirty)
        {
            var clean = RemoveAllWhiteSpace(dirty);
            // The cut to 100 comes before the punctuation is removed, so the result can be shorter
            // than 100: a 100-character name holding three commas ends up with 97 characters.
            if (clean.Length > 100) // active directory has the following naming formats. 100 characters, including X500 name (with spaces and punctuation) https://ss64.com/nt/syntax-items.html
            {
                clean = clean.Substring(0, 100);
            }
            clean = clean.Replace("\"", "");
            clean = clean.Replace("\\", "");
            clean = clean.Replace("/", "");
            clean = clean.Replace("[", "");
            clean = clean.Replace("]", "");
            clean = clean.Replace(":", "");
            clean = clean.Replace(";", "");
            clean = clean.Replace("|", "");
            clean = clean.Replace("=", "");
            clean = clean.Replace("=", "");
            clean = clean.Replace(",", "");
            clean = clean.Replace("+", "");
            clean = clean.Replace("*", "");
            clean = clean.Replace("?", "");
            clean = clean.Replace("<", "");
            clean = clean.Replace(">", "");
            clean = clean.Replace("@", "");

            return clean;
        }

        /// <summary>
        /// Keeps the first 20 characters, then drops trailing dots one at a time, so "abc..."
        /// becomes "abc" and a name made only of dots becomes empty.
        /// </summary>
        public static string MakeSAMAccountName(string accountName)
        {
            //should never be more than 20 cause username is limited to 20

            string sam = accountName.Length > 20 ? accountName.Substring(0, 20) : accountName;
            while (sam.EndsWith(".")) // can't end with a .
            {
                sam = sam.Substring(0, sam.Length - 1);
            }
            return sam;
        }
    }
}
