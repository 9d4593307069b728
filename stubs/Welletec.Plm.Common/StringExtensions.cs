// Stand-in for the string extensions of the maker's shared library Welletec.Plm.Common.
namespace Welletec.Plm.Common.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// The text before the first separator, or the whole text when there is none.
        /// </summary>
        public static string ExtractWord(this string text, char separator)
        {
            var index = text.IndexOf(separator);
            return index < 0 ? text : text[..index];
        }
    }
}
