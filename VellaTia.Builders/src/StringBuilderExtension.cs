using System;
using System.Text;

namespace VellaTia.Builders
{
    static class StringBuilderExtension
    {
        /// <summary>
        /// Writes "key=value&amp;", or "key=value" when appendTrailingAmpersand is false; the value
        /// is escaped for the query.
        /// </summary>
        public static void AppendQueryKeyValue(this StringBuilder builder, string key, string value, bool appendTrailingAmpersand = true)
        {
            builder.AppendFormat("{0}={1}{2}", key, Uri.EscapeDataString(value), appendTrailingAmpersand ? "&" : string.Empty);
        }
    }
}
