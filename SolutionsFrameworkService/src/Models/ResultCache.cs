/*
 * A single process-wide store of ScanResult values by key, each paired with the time it was first
 * added. It rests on ConcurrentDictionary, so worker threads can write while requests read.
 */
using System;
using System.Collections.Concurrent;

namespace SolutionsFrameworkService.Models
{
    /// <summary>
    /// The one scan-result cache shared by every router and controller; the controllers' worker
    /// threads write to it while requests read it.
    /// </summary>
    public class ResultCache : ICache<ScanResult>
    {
        public static readonly ResultCache Instance = new ResultCache();

        /// <summary>
        /// Item2 is the date passed to Add; TrySetValue carries it over unchanged.
        /// </summary>
        private readonly ConcurrentDictionary<string, Tuple<ScanResult, DateTime>> _items =
            new ConcurrentDictionary<string, Tuple<ScanResult, DateTime>>();

        /// <summary>
        /// Private so that Instance is the only cache.
        /// </summary>
        private ResultCache()
        {
        }

        public void Add(string key, ScanResult item, DateTime dateAdded)
        {
            // The indexer adds a new entry or overwrites an existing one, together with its date.
            _items[key] = Tuple.Create(item, dateAdded);
        }

        public bool TryGetValue(string key, out ScanResult value)
        {
            Tuple<ScanResult, DateTime> entry;
            value = _items.TryGetValue(key, out entry) ? entry.Item1 : null;
            // entry stays null when the key is missing, so this is true exactly when the key was
            // found.
            return entry != null;
        }

        public bool TrySetValue(string key, ScanResult value)
        {
            Tuple<ScanResult, DateTime> entry;
            // Only existing keys are updated; a missing key gives false and adds nothing.
            // TryUpdate fails if the stored entry no longer equals the one just read, which guards
            // against another thread's change in between.
            return _items.TryGetValue(key, out entry) && _items.TryUpdate(key, Tuple.Create(value, entry.Item2), entry);
        }

        public bool ContainsKey(string key)
        {
            return _items.ContainsKey(key);
        }

        public int Count()
        {
            return _items.Count;
        }

        public void Clear()
        {
            _items.Clear();
        }
    }
}
