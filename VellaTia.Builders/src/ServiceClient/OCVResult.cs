/*
 * Data shapes for the OCV JSON response. Each result has a key and a value whose supplies hold one
 * entry per colour: black, cyan, magenta and yellow. The four colour classes are separate types
 * with the same three string properties: result, description and supply unique id.
 */
namespace VellaTia.Builders.ServiceClient
{
    public class OcvResult
    {
        public string Key { get; set; }

        public Value Value { get; set; }
    }

    public class Value
    {
        public Supplies Supplies { get; set; }
    }

    public class Supplies
    {
        public Black Black { get; set; }

        public Cyan Cyan { get; set; }

        public Magenta Magenta { get; set; }

        public Yellow Yellow { get; set; }
    }

    public class Black
    {
        public string Result { get; set; }

        public string Description { get; set; }

        public string SupplyUniqueId { get; set; }
    }

    public class Cyan
    {
        public string Result { get; set; }

        public string Description { get; set; }

        public string SupplyUniqueId { get; set; }
    }

    public class Magenta
    {
        public string Result { get; set; }

        public string Description { get; set; }

        public string SupplyUniqueId { get; set; }
    }

    public class Yellow
    {
        public string Result { get; set; }

        public string Description { get; set; }

        public string SupplyUniqueId { get; set; }
    }
}
