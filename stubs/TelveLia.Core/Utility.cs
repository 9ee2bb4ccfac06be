// A plain stand-in for the host framework TelveLia.Core, which no registry serves. It holds only
// what the driver uses; the host's own services are not rebuilt here.
using System.Globalization;
using System.Text;

namespace TelveLia.Core.Utility
{
    /// <summary>
    /// Converts database values; a database null becomes the type's default.
    /// </summary>
    public static class DbConvert
    {
        public static bool IsDbNull(object value) => value is null or DBNull;

        public static string ToString(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        public static int ToInt32(object value) => IsDbNull(value) ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);

        public static bool ToBoolean(object value) => !IsDbNull(value) && Convert.ToBoolean(value, CultureInfo.InvariantCulture);
    }

    public static class CaltatraRandom
    {
        /// <summary>
        /// A random number from <paramref name="min"/> up to, not including, <paramref name="max"/>.
        /// </summary>
        public static int RandomNumber(int min, int max) => Random.Shared.Next(min, max);
    }

    public static class CaltatraCharSetConverter
    {
        /// <summary>
        /// The legacy code page of the stand-in: ISO-8859-9. It needs the code-page provider to be
        /// registered.
        /// </summary>
        private const int IsoCodePage = 28599;

        /// <summary>
        /// Converts the text to the ISO code page and back. A character that the code page lacks
        /// becomes '?', or throws when <paramref name="strict"/> is set.
        /// </summary>
        public static string UtfToIso(string value, bool strict)
        {
            Encoding iso = strict
                ? Encoding.GetEncoding(IsoCodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)
                : Encoding.GetEncoding(IsoCodePage);
            return iso.GetString(iso.GetBytes(value));
        }

        /// <summary>
        /// The stand-in leaves the query as it is.
        /// </summary>
        public static string QueryCaseSensitive(string query, bool flag) => query;

        public static string RemoveDiacritics(string value)
        {
            string decomposed = value.Normalize(NormalizationForm.FormD);
            return new string(decomposed.Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray())
                .Normalize(NormalizationForm.FormC);
        }
    }
}
