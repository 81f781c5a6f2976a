/*
 * Fills an object's public properties from a WMI object by matching property names, converting
 * DMTF date strings for DateTime properties.
 */
using System;
using System.Management;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace DraraRel.WindowsAgent.Common.Extensions
{
    public static class ObjectExtension
    {
        public static void SetPropertyValues<T>(this T @this, ManagementBaseObject mo)
        {
            if (mo == null) return;

            foreach (var property in @this.GetType().GetProperties())
            {
                try
                {
                    if (property.PropertyType == typeof(DateTime))
                    {
                        property.SetValue(@this, System.Management.ManagementDateTimeConverter.ToDateTime((mo[property.Name] == null) ? null : mo[property.Name].ToString()));
                    }
                    else
                    {
                        // A missing WMI property or a type mismatch throws here and is swallowed,
                        // so that property keeps its current value and copying continues.
                        property.SetValue(@this, mo[property.Name]);
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }
    }
}
