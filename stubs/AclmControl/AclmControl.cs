// Stand-in for the issue-detection engine (it can't be had here): the issues of a product are the
// <issue> elements of $STANDIN_DATA/issues.xml whose productOid matches, e.g.
//   <issues><issue productOid="5" id="1001" title="..." description="..." solution="..." /></issues>
// It answers them as ISSUERESULT XML, as the engine does.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using Code;

namespace AclmControl
{
    public delegate void DetectAsyncProgressHandler(int percent);

    public delegate void DetectAsyncCompleteHandler(string xml);

    public class AclmControl
    {
        public event DetectAsyncProgressHandler OnDetectAsyncProgress;
        public event DetectAsyncCompleteHandler OnDetectAsyncComplete;

        public void DetectAsync(long productOid, string lc, string cc, string env)
        {
            new Thread(() => Detect(productOid)) { IsBackground = true }.Start();
        }

        private void Detect(long productOid)
        {
            if (OnDetectAsyncProgress != null)
                OnDetectAsyncProgress(50);

            ISSUE[] issues;
            try
            {
                issues = ReadWorld(productOid);
            }
            catch (Exception)
            {
                // An unreadable world ends the detection without XML.
                if (OnDetectAsyncComplete != null)
                    OnDetectAsyncComplete(null);
                return;
            }

            if (OnDetectAsyncProgress != null)
                OnDetectAsyncProgress(100);

            var writer = new StringWriter();
            new XmlSerializer(typeof(ISSUERESULT)).Serialize(writer, new ISSUERESULT { Detected = issues.Length, ISSUE = issues });
            if (OnDetectAsyncComplete != null)
                OnDetectAsyncComplete(writer.ToString());
        }

        private static ISSUE[] ReadWorld(long productOid)
        {
            var world = Environment.GetEnvironmentVariable("STANDIN_DATA");
            var file = string.IsNullOrEmpty(world) ? null : Path.Combine(world, "issues.xml");
            if (file == null || !File.Exists(file))
                return new ISSUE[0];

            return XDocument.Load(file).Root.Elements("issue")
                .Where(e => (long?)e.Attribute("productOid") == productOid)
                .Select(e => new ISSUE
                {
                    ID = (string)e.Attribute("id"),
                    Title = (string)e.Attribute("title"),
                    Description = (string)e.Attribute("description"),
                    Solution = (string)e.Attribute("solution")
                }).ToArray();
        }
    }
}

namespace Code
{
    [XmlRoot("ISSUERESULT")]
    public class ISSUERESULT
    {
        public int Detected { get; set; }

        [XmlElement("ISSUE")]
        public ISSUE[] ISSUE { get; set; }
    }

    public class ISSUE
    {
        public string ID { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Solution { get; set; }
    }
}
