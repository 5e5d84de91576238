/*
 * Centers a string by padding it with spaces; an odd leftover space goes on the right.
 */
namespace WG.Common.Extentions
{
    public static class StringExtensions
    {
        public static string CenterString(this string source, int totalLength)
        {
            // Example: "ab" in 7 gives PadLeft(4) "  ab", then PadRight(7) "  ab   ". A source
            // longer than totalLength comes back unchanged.
            return source.PadLeft((((totalLength - source.Length) / 2)) + source.Length).PadRight(totalLength);
        }
    }
}
