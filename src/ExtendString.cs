/*
 * Extension helpers that turn blank or unparsable strings into null instead of throwing:
 * whitespace-only text becomes null, and numeric text parses into a nullable double or int.
 */
namespace Jallevex.ExtendPort.Data
{
    public static class ExtendString
    {
        public static string NoEmpty(this string str)
        {
            if (!string.IsNullOrEmpty(str) && !string.IsNullOrWhiteSpace(str))
            {
                return str;
            }
            return null;
        }

        public static double? ToNullableDouble(this string str)
        {
            double num;
            if (!string.IsNullOrEmpty(str) && double.TryParse(str, out num))
            {
                return num;
            }
            return null;
        }

        public static int? ToNullableInt(this string str)
        {
            int num;
            if (!string.IsNullOrEmpty(str))
            {
                // Only digits pass, so "-5", "+5" and "1.0" return null; "3000000000" matches but
                // overflows int.TryParse, so it also returns null.
                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^\\d+$");
                if (regex.IsMatch(str) && int.TryParse(str, out num))
                {
                    return num;
                }
            }
            return null;
        }
    }
}
