/*
 * Copies a WMI result collection into an array or list that callers hold apart from the
 * collection, as ManagementObjectProvider does before disposing it. A null or empty collection
 * yields an empty result rather than null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace DraraRel.WindowsAgent.Extensions
{
    public static class ManagementObjectCollectionExtension
    {
        public static IEnumerable<ManagementObject> ToList(this ManagementObjectCollection @this)
        {
            return @this.ToArray().ToList();
        }

        public static ManagementObject[] ToArray(this ManagementObjectCollection @this)
        {
            if (@this != null && @this.Count > 0)
            {
                var items = new ManagementObject[@this.Count];
                @this.CopyTo(items, 0);
                return items;
            }

            return new ManagementObject[0];
        }
    }
}
