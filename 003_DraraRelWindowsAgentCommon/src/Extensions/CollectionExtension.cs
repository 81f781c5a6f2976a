/*
 * Adds null-tolerant emptiness tests and an overlap test to sequences and collections, with the
 * collection overloads delegating to the sequence forms.
 */
using System.Collections.Generic;
using System.Linq;

namespace DraraRel.WindowsAgent.Common.Extensions
{
    public static class CollectionExtension
    {
        /// <summary>
        /// A null source counts as empty, so IsNotEmpty on null is false; for a string, empty means
        /// no characters.
        /// </summary>
        public static bool IsEmpty<T>(this IEnumerable<T> @this) => @this == null || !@this.Any();

        public static bool IsNotEmpty<T>(this IEnumerable<T> @this) => !@this.IsEmpty();

        /// <summary>
        /// Stops at the first element of this sequence found in the other; each check scans the
        /// other with Contains, so a miss can cost up to the product of the two sizes.
        /// </summary>
        public static bool IsIntersect<T>(this IEnumerable<T> @this, IEnumerable<T> enumerable) => @this.Any(o => enumerable.Contains(o));

        public static bool IsNotIntersect<T>(this IEnumerable<T> @this, IEnumerable<T> enumerable) => !@this.IsIntersect(enumerable);

        public static bool IsEmpty<T>(this ICollection<T> @this) => @this.AsEnumerable().IsEmpty();

        public static bool IsNotEmpty<T>(this ICollection<T> @this) => !@this.IsEmpty();

        public static bool IsIntersect<T>(this ICollection<T> @this, ICollection<T> enumerable) => @this.Any(o => enumerable.Contains(o));

        public static bool IsNotIntersect<T>(this ICollection<T> @this, ICollection<T> enumerable) => !@this.IsIntersect(enumerable);
    }
}
