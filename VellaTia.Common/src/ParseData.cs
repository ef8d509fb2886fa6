/*
 * Holds parsed values as a list of lists of key/value pairs. Each inner list is one alternative
 * set of results. Join combines two results by pairing every list of one with every list of the
 * other. Add fills the first list unless a new list is asked for, and AddToAll appends a pair to
 * every list.
 */
namespace VellaTia.Common
{
    using System.Collections.Generic;
    using System.Linq;

    public class ParseData<T>
    {
        public ParseData()
        {
            Values = new List<List<KeyValuePair<string, T>>>();
        }

        /// <summary>
        /// The key is the runtime type name of value, so value must not be null.
        /// </summary>
        public ParseData(T value) : this(new KeyValuePair<string, T>(value.GetType().Name, value))
        {
        }

        public ParseData(string key, T value) : this(new KeyValuePair<string, T>(key, value))
        {
        }

        public ParseData(KeyValuePair<string, T> value) : this()
        {
            Values.Add(new List<KeyValuePair<string, T>>());
            Values[0].Add(value);
        }

        public List<List<KeyValuePair<string, T>>> Values { get; set; }

        public int ListCount
        {
            get { return Values.Count; }
        }

        public int TotalCount
        {
            get
            {
                var count = 0;

                foreach (var list in Values)
                {
                    count += list.Count;
                }

                return count;
            }
        }

        /// <summary>
        /// Builds the cross product: source [[a],[b]] joined with delta [[x],[y]] gives
        /// [[a,x],[a,y],[b,x],[b,y]], so the list count is the product of the two counts.
        /// </summary>
        public static ParseData<T> Join(ParseData<T> source, ParseData<T> delta)
        {
            if (source == null && delta == null)
            {
                return new ParseData<T>();
            }

            // An empty side returns the other argument itself, not a copy, and source may be null
            // here.
            if (delta == null || delta.Values == null || delta.Values.Count == 0)
            {
                return source;
            }

            if (source == null || source.Values == null || source.Values.Count == 0)
            {
                return delta;
            }

            var result = new ParseData<T>();

            for (int sourceListIndex = 0; sourceListIndex < source.Values.Count; sourceListIndex++)
            {
                foreach (var deltaList in delta.Values)
                {
                    result.Values.Add(source.Values[sourceListIndex].Concat(deltaList).ToList());
                }
            }
            return result;
        }

        public void Add(string key, T value, bool newList = false)
        {
            Add(new KeyValuePair<string, T>(key, value), newList);
        }

        public void Add(KeyValuePair<string, T> pair, bool newList = false)
        {
            if (newList)
            {
                Values.Add(new List<KeyValuePair<string, T>>());
                Values[Values.Count - 1].Add(pair);
            }
            else
            {
                // Without newList the pair always goes to the first list, which is created on
                // demand, not to the last one.
                if (Values.Count == 0)
                {
                    Values.Add(new List<KeyValuePair<string, T>>());
                }

                Values[0].Add(pair);
            }
        }

        public void AddToAll(string key, T value)
        {
            AddToAll(new KeyValuePair<string, T>(key, value));
        }

        public void AddToAll(KeyValuePair<string, T> pair)
        {
            // Does nothing when there are no lists yet.
            Values.ForEach(list => { list.Add(pair); });
        }
    }
}
