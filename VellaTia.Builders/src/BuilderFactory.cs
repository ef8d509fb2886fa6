/*
 * Declares a factory for IBuilder<T> instances that adds no members of its own.
 */
using VellaTia.Common;

namespace VellaTia.Builders
{
    public class BuilderFactory<T> : Factory<IBuilder<T>> where T : class
    {

    }
}
