/*
 * ContainsBannedWords always returns false and FilterWords returns its input unchanged.
 */
namespace PeldaLin.Common.Resources
{
    public static class TextAbuseFilter
    {
        public static bool ContainsBannedWords(string text)
        {
            return false;
        }
        
        public static string FilterWords(string text) => text;
    }
}
