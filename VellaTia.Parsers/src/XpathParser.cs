using System.Xml;
using System.Xml.XPath;
using VellaTia.Common;

namespace VellaTia.Parsers
{
    /// <summary>
    /// Evaluates the match expression as XPath over the text read as XML. Each selected node gives
    /// one row; a name ending in ".xml" takes the node's whole XML instead of its text.
    /// </summary>
    public class XpathParser : IParser<string>
    {
        public ParseData<string> ParseValues(string text, MatchData match)
        {
            var returnValue = new ParseData<string>();
            if (text.IsNullOrWhiteSpace())
                return returnValue;

            XPathNavigator navigator;
            object result;
            try
            {
                var document = new XmlDocument();
                document.LoadXml(text);
                navigator = document.CreateNavigator();
                result = navigator.Evaluate(match.MatchExpression);
            }
            catch (XmlException)
            {
                return returnValue;
            }

            var wholeXml = match.Name != null && match.Name.EndsWith(".xml");
            var nodes = result as XPathNodeIterator;
            if (nodes == null)
            {
                returnValue.Add(match.Name, System.Convert.ToString(result, System.Globalization.CultureInfo.InvariantCulture), true);
                return returnValue;
            }

            while (nodes.MoveNext())
                returnValue.Add(match.Name, wholeXml ? ((IHasXmlNode)nodes.Current).GetNode().OuterXml : nodes.Current.Value, true);

            return returnValue;
        }
    }
}
