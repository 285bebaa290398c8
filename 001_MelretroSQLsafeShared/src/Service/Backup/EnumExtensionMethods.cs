/*
 * Extends any enum value with the text of the DescriptionAttribute on its matching field, falling
 * back to the value's name when no such attribute exists.
 */
using System;
using System.Reflection;
using System.ComponentModel;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    public static class EnumExtensionMethods
    {
        public static string GetEnumDescription(this Enum enumValue)
        {
            FieldInfo fieldInfo = enumValue.GetType().GetField(enumValue.ToString());
            DescriptionAttribute[] attributes = (DescriptionAttribute[])fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
            // If several descriptions are present, only the first is returned.
            return attributes.Length > 0 ? attributes[0].Description : enumValue.ToString();
        }
    }
}
