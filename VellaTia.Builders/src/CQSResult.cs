/*
 * Data shapes for the CQS JSON response, as deserialized by CQSClient. Each result has an id, a
 * name and a list of key/value attributes.
 */
using System.Collections.Generic;

namespace VellaTia.Builders
{
    public class AttributesField
    {
        public string keyField { get; set; }

        public string valueField { get; set; }

        public object PropertyChanged { get; set; }
    }

    public class CQSResult
    {
        public int offerIdField { get; set; }

        public string nameField { get; set; }

        public List<AttributesField> attributesField { get; set; }

        public object PropertyChanged { get; set; }
    }
}
