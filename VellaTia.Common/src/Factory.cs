/*
 * Maps string identifiers, ignoring case, to registered types, and builds a new instance through
 * the parameterless constructor on every Find. A type must be registered before it can be found.
 * The non-generic factory takes any class and casts at lookup; the generic one limits
 * registrations to TIface implementations.
 */
using System;
using System.Collections.Generic;

namespace VellaTia.Common
{
    public class Factory : IFactory
    {
        private Dictionary<string, Type> Cache { get; set; }

        public Factory()
        {
            Cache = new Dictionary<string, Type>(StringComparer.InvariantCultureIgnoreCase);
        }

        public void Register<TSpec>(string typeId) where TSpec : class, new()
        {
            // Add throws on a duplicate identifier, so "Pump" and "PUMP" cannot both be
            // registered.
            Cache.Add(typeId, typeof(TSpec));
        }

        public TIface Find<TIface>(string typeId) where TIface : class
        {
            // An unknown identifier yields null, and so does a registered type that does not
            // implement the requested TIface.
            return Cache.ContainsKey(typeId) ? Activator.CreateInstance(Cache[typeId]) as TIface : default(TIface);
        }
    }

    public class Factory<TIface> : IFactory<TIface> where TIface : class
    {
        private Dictionary<string, Type> Cache { get; set; }

        public Factory()
        {
            Cache = new Dictionary<string, Type>(StringComparer.InvariantCultureIgnoreCase);
        }

        public void Register<TSpec>(string typeId) where TSpec : TIface, new()
        {
            Cache.Add(typeId, typeof(TSpec));
        }

        public TIface Find(string typeId)
        {
            return Cache.ContainsKey(typeId) ? Activator.CreateInstance(Cache[typeId]) as TIface : default(TIface);
        }
    }
}
