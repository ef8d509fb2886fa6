using System.IO;
using System.Xml;

namespace SolutionsFrameworkService.HPDIA.Utils
{
    internal static class XmlUtils
    {
        /// <summary>
        /// With a null document, loads it from the file; otherwise saves the document to the file.
        /// </summary>
        public static void LoadOrSaveXMLDoc(ref XmlDocument xDoc, string path)
        {
            if (xDoc == null)
            {
                xDoc = new XmlDocument();
                xDoc.Load(path);
            }
            else
            {
                xDoc.Save(path);
            }
        }

        /// <summary>
        /// Sets the text of the named child of parent, adding the child when it is missing.
        /// </summary>
        public static XmlNode AddOrUpdateXmlNode(ref XmlDocument xDoc, string name, string value, XmlNode parent)
        {
            XmlNode node = parent.SelectSingleNode(name);
            if (node == null)
                return AddXmlNode(ref xDoc, name, value, parent);
            node.InnerText = value;
            return node;
        }

        /// <summary>
        /// Appends a new element, with the text when value is not null, to parent.
        /// </summary>
        public static XmlNode AddXmlNode(ref XmlDocument xDoc, string name, string value, XmlNode parent)
        {
            XmlNode node = xDoc.CreateElement(name);
            if (value != null) node.InnerText = value;
            parent.AppendChild(node);
            return node;
        }
    }
}
