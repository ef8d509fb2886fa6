/*
 * TypeConverter that turns a comma-separated string into a ProductInstance array, building one
 * instance per piece; for example, "x,y" gives two instances. Null or empty strings are not split.
 * They go to the base converter, which rejects them.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using SolutionsFrameworkService.Models;

namespace SolutionsFrameworkService.Utility
{
    internal class StringToProductInstanceConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var str = value as string;
            if (!String.IsNullOrEmpty(str))
            {
                var productInstances = str.Split(new[] {','});

                return productInstances.Select(item => new ProductInstance(item)).ToArray();
            }
            return base.ConvertFrom(context, culture, value);
        }
    }
}
