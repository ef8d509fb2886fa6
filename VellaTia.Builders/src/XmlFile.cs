/*
 * Holds a file name and its text as an IFile for upload.
 */
using VellaTia.Builders.ServiceClient;

namespace VellaTia.Builders
{
    public class XmlFile : IFile
    {
        public string Text { get; set; }
        public string Name { get; set; }

        public XmlFile(string name, string text)
        {
            Text = text;
            Name = name;
        }
    }
}
