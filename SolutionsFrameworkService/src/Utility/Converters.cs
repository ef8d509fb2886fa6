using System.ComponentModel;

namespace SolutionsFrameworkService.Utility
{
    public class Converters
    {
        /// <summary>
        /// Ensures that the attribute has only been registered one time. 
        /// </summary>
        /// <typeparam name="T">The type to register against</typeparam>
        /// <typeparam name="TC">The converter type to register</typeparam>
        public static void Register<T, TC>() where TC : TypeConverter
        {
            // The converter is compared by its assembly-qualified name, so calling this again with
            // the same pair is a no-op.
            var registered = TypeDescriptor.GetAttributes(typeof(T))[typeof(TypeConverterAttribute)] as TypeConverterAttribute;
            if (registered != null && registered.ConverterTypeName == typeof(TC).AssemblyQualifiedName)
                return;

            TypeDescriptor.AddAttributes(typeof(T), new TypeConverterAttribute(typeof(TC)));
        }
    }
}
