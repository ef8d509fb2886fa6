/*
 * Provides string helpers and a log4net extension that defers building debug messages.
 */
namespace VellaTia.Common
{
    using System;
    using System.Text;

    using log4net;

    public static class Utilities
    {
        public static bool IsNullOrWhiteSpace(this string source)
        {
            // Trims to test for whitespace, so "  " counts as empty.
            return string.IsNullOrEmpty(source) || source.Trim() == string.Empty;
        }

        /// <summary>
        /// Only the first character is upper-cased and the rest lower-cased: "hELLO wORLD" becomes
        /// "Hello world".
        /// </summary>
        public static string ToPascal(string word)
        {
            char[] chars = word.ToCharArray();
            var builder = new StringBuilder(chars.Length);

            for (int i = 0; i < chars.Length; i++)
            {
                string ch = chars[i].ToString();
                builder.Append(i == 0 ? ch.ToUpperInvariant() : ch.ToLowerInvariant());
            }

            return builder.ToString();
        }

        /// <summary>
        /// The message factory runs only when debug logging is on, so costly formatting is skipped
        /// otherwise.
        /// </summary>
        public static void DebugExpensive(this ILog logger, Func<object> createLogMessage)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug(createLogMessage());
            }
        }
    }
}
