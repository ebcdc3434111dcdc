namespace IxriNex.Common
{
    public static class StringExtensions
    {
        /// <summary>
        /// The first length characters, or the whole string when it is shorter; null gives empty.
        /// </summary>
        public static string Left(string value, int length)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            return value.Length <= length ? value : value.Substring(0, length);
        }

        /// <summary>
        /// Wraps a value that contains white space in double quotes, so it stays one token.
        /// </summary>
        public static string QuoteIfNeeded(string value)
        {
            if (string.IsNullOrEmpty(value) || !value.Any(char.IsWhiteSpace))
                return value ?? string.Empty;

            return "\"" + value + "\"";
        }
    }
}
