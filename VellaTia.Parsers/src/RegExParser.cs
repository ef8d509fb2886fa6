using System.Text.RegularExpressions;
using VellaTia.Common;

namespace VellaTia.Parsers
{
    /// <summary>
    /// Each match of the expression gives one row: its first group where the pattern has one,
    /// else the whole match.
    /// </summary>
    public class RegExParser : IParser<string>
    {
        public ParseData<string> ParseValues(string text, MatchData match)
        {
            var returnValue = new ParseData<string>();
            if (text == null)
                return returnValue;

            foreach (Match found in Regex.Matches(text, match.MatchExpression))
                returnValue.Add(match.Name, found.Groups.Count > 1 ? found.Groups[1].Value : found.Value, true);

            return returnValue;
        }
    }
}
