using System.Text;

namespace VellaTia.Builders
{
    static class ListExtension
    {
        /// <summary>
        /// Writes "key=value&amp;", or "key=value" when appendTrailingAmpersand is false.
        /// </summary>
        public static void AppendQueryKeyValue(this StringBuilder builder, string key, string value, bool appendTrailingAmpersand = true)
        {
            builder.AppendFormat("{0}={1}{2}", key, value, appendTrailingAmpersand ? "&" : string.Empty);
        }
    }
}
