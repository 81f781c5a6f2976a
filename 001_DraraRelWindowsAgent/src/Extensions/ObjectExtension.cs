/*
 * Fills an object's public properties from a WMI object by matching property names. DateTime
 * properties are converted from the WMI date string with ManagementDateTimeConverter.
 */
using System;
using System.Management;

namespace DraraRel.WindowsAgent.Extensions
{
    public static class ObjectExtension
    {
        public static void SetPropertyValues<T>(this T @this, ManagementBaseObject mo)
        {
            if (mo == null)
            {
                return;
            }

            // Properties come from the runtime type of @this, not from T.
            foreach (var prop in @this.GetType().GetProperties())
            {
                // A failure for one property, such as an absent WMI name or a type mismatch in
                // SetValue, is swallowed. That property keeps its current value and the remaining
                // properties are still set.
                try
                {
                    if (prop.PropertyType == typeof(DateTime))
                    {
                        prop.SetValue(@this, ManagementDateTimeConverter.ToDateTime(mo[prop.Name]?.ToString()));
                    }
                    else
                    {
                        prop.SetValue(@this, mo[prop.Name]);
                    }
                }
                catch
                {

                }
            }
        }
    }
}
