using System;

namespace Peach.Entity.Framework.Core.Core;

public static class ValueConverter
{
    public static object ChangeType(object value, Type conversionType)
    {
        // Convert.ChangeType cannot produce enums; Enum.ToObject takes the integral stored value.
        if (conversionType.IsEnum)
        {
            return Enum.ToObject(conversionType, value);
        }
        else
        {
            return Convert.ChangeType(value, conversionType);
        }
    }
}
