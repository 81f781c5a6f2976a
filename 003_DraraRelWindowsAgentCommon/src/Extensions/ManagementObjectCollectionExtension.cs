/*
 * Turns a WMI result collection into an array or list, yielding an empty result for a null or
 * empty collection instead of failing.
 */
using System.Linq;
using System.Management;

namespace DraraRel.WindowsAgent.Common.Extensions
{
    public static class ManagementObjectCollectionExtension
    {
        /// <summary>
        /// Converts a ManagementObjectCollection to a List
        /// </summary>
        public static System.Collections.Generic.IEnumerable<ManagementObject> ToList(this ManagementObjectCollection @this)
        {
            // Goes through the array conversion below, so a null collection also gives an empty
            // list.
            return @this.ToArray().ToList();
        }

        /// <summary>
        /// Converts a ManagementObjectCollection to an array
        /// </summary>
        public static ManagementObject[] ToArray(this ManagementObjectCollection @this)
        {
            if (@this != null && @this.Count > 0)
            {
                var values = new ManagementObject[@this.Count];
                // Copies every object into the pre-sized array.
                @this.CopyTo(values, 0);
                return values;
            }

            return new ManagementObject[] { };
        }
    }
}
