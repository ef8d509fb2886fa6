/*
 * Picks a factory by URI scheme and uses it to turn a Uri into a T. Factories are registered per
 * scheme before Resolve is called.
 */
using System;
using System.Collections.Generic;

namespace VellaTia.Common
{
    /// <summary>
    /// Declared in this namespace, so within it Func&lt;Uri,T&gt; names this delegate rather than
    /// the System one.
    /// </summary>
    public delegate TResult Func<in T1, out TResult>(T1 uri);

    public class ProductInstanceDispatcher<T> : IProductInstanceDispatcher<T>
    {
        private Dictionary<string, Func<Uri,T>> SchemeRegistry { get; set; }

        public ProductInstanceDispatcher()
        {
            SchemeRegistry = new Dictionary<string, Func<Uri,T>>();
        }

        public void Register(string scheme, Func<Uri,T> factory)
        {
            // Registering the same scheme again replaces the earlier factory; keys are compared
            // case-sensitively.
            SchemeRegistry[scheme] = factory;
        }

        public T Resolve(Uri uri)
        {
            Func<Uri,T> factory;
            // An unregistered scheme yields default(T) rather than an exception.
            return SchemeRegistry.TryGetValue(uri.Scheme, out factory) ? factory(uri) : default(T);
        }
    }

    public interface IProductInstanceDispatcher<T>
    {
        void Register(string scheme, Func<Uri, T> factory);

        T Resolve(Uri uri);
    }
}
