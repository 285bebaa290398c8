/*
 * Turns a boxed value into a DateTime: a boxed DateTime is unboxed as is, anything else is parsed
 * from its ToString text, and the local variant then applies ToLocalTime.
 */
using System;

namespace Melretro.SQLsafe.Shared
{
    public static class DateTimaHelper
    {
        public static DateTime ConvertToDateTime(Object obj)
        {
            if (obj is DateTime)
            {
                return (DateTime)obj;
            }
            return DateTime.Parse(obj.ToString());
            
        }

        public static DateTime ConvertToLocalDateTime(Object obj)
        {
            return ConvertToDateTime(obj).ToLocalTime();
        }

    }
}
