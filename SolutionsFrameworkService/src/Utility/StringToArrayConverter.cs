/*
 * TypeConverter that splits a string on commas into a string array. For example, "a,b" gives two
 * elements and "" gives one empty element. Input that is not a string is passed to the base
 * converter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace SolutionsFrameworkService.Utility
{
    public class StringToArrayConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof (string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var valueAsString = value as string;

            return valueAsString == null
                ? base.ConvertFrom(context, culture, value)
                : valueAsString.Split(new[] { ',' });
        }
    }
}
