/*
 * Parses strings into nullable values, giving null instead of throwing for null or unparsable
 * text.
 */
using System.Globalization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExtensionMethod
{
    public static class StringExtensions
    {
        public static bool? ToNullableBool(this string text)
        {
            // bool.TryParse accepts only true or false, in any case, so "1" gives null.
            return bool.TryParse(text, out bool value) ? value : (bool?)null;
        }

        public static float? ToNullableFloat(this string text)
        {
            // Parsing uses the invariant culture, so "1.5" gives 1.5 while "1,5" fails and gives
            // null.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : (float?)null;
        }

        public static int? ToNullableInt(this string text)
        {
            return int.TryParse(text, out int value) ? value : (int?)null;
        }
    }
}
