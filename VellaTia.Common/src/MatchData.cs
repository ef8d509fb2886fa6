/*
 * Describes harvester templates. Each template has builders, each builder has template files, and
 * each file holds one tree of named match expressions.
 */
using System.Collections.Generic;

namespace VellaTia.Common
{
    public class MatchData
    {
        /// <summary>
        /// Set only through the constructor and read through Id(); the parameterless constructor
        /// gives 0.
        /// </summary>
        private int _id;

        public MatchData() : this(0)
        {
        }

        public MatchData(int id)
        {
            _id = id;
            // Starts empty so that children can be added without a null check.
            Matches = new List<MatchData>();
        }

        public string Name { get; set; }
        public string MatchExpression { get; set; }
        public List<MatchData> Matches { get; set; }

        public int Id()
        {
            return _id;
        }
    }

    public class TemplateFile
    {
        public string FileName { get; set; }
        public string Source { get; set; }
        public string MatchType { get; set; }
        public MatchData Matches { get; set; }
    }

    public class HarvesterTemplate
    {
        public HarvesterTemplate()
        {
            // Starts empty; RecordCount stays null until it is set.
            Builders = new List<HarvesterTemplateBuilder>();
        }

        public string ProductLine { get; set; }
        public string ProductNumber { get; set; }
        public int? RecordCount { get; set; }
        public List<HarvesterTemplateBuilder> Builders { get; set; }
    }
}
