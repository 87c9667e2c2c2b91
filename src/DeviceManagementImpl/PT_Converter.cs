/*
 * Lets TypeConverter-based code pass uint values through unchanged in both directions, and defers
 * every other type to the base TypeConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Knx.EibnetIp.DeviceManagementImpl
{
    public class PT_Converter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(uint)) return true;
            return base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is uint) return value;
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Returns value unchanged whenever the target type is uint, without checking the type
            // of value.
            if (destinationType == typeof(uint)) return value;
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
