/*
 * Contract for a string-keyed cache: add with a date, get, set, test for a key, count and clear.
 */
using System;

namespace SolutionsFrameworkService.Models
{
    public interface ICache<T>
    {
        void Add(string key, T item, DateTime dateAdded);

        bool TryGetValue(string key, out T value);
        bool TrySetValue(string key, T value);
        bool ContainsKey(string key);
        int Count();
        void Clear();
    }
}
