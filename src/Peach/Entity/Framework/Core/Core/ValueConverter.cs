using System;

namespace Peach.Entity.Framework.Core.Core;

public static class ValueConverter
{
    public static object ChangeType(object value, Type conversionType)
    {
        // A nullable target takes the value as its underlying type, which boxes the same way.
        conversionType = Nullable.GetUnderlyingType(conversionType) ?? conversionType;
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
