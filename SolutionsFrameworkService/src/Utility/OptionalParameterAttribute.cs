/*
 * Marker attribute for properties; it has no members, so only its presence can be checked.
 */
using System;

namespace SolutionsFrameworkService.Utility
{
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class OptionalParameterAttribute : Attribute
    {
    }
}
