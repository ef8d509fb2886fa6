using VellaTia.Common;

namespace VellaTia.Parsers
{
    /// <summary>
    /// Kept as a type so parsers can be requested by type from the shared factory.
    /// </summary>
    public class ParserFactory<T> : Factory<IParser<T>> where T : class
    {

    }
}
