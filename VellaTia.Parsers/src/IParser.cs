using VellaTia.Common;

namespace VellaTia.Parsers
{
    /// <summary>
    /// Turns a harvested file's text into rows of (match name, value) for one match node.
    /// </summary>
    public interface IParser<T>
    {
        ParseData<T> ParseValues(string text, MatchData match);
    }
}
