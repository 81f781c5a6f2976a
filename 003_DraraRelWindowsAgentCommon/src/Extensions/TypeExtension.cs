using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Common.Extensions
{
    public static class TypeExtension
    {
        /// <summary>
        /// Convert a <see cref="System.Object" /> to a type.
        /// </summary>
        public static T To<T>(this object @this)
        {
            // Uses IConvertible; culture-sensitive formats use the current culture.
            return (T)Convert.ChangeType(@this, typeof(T));
        }

        /// <summary>
        /// Convert a <see cref="System.Object" /> to a type or get the default one if the conversion can't be properly performed.
        /// </summary>
        public static T TryTo<T>(this object @this)
        {
            // Any conversion failure, including null into a value type, gives default(T).
            try
            {
                return @this.To<T>();
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// Map <see cref="System.Object" /> into another object by trying to match available properties and values.
        /// </summary>
        public static T CastAny<T>(this object @this)
        {
            // Round-trips through JSON, so only serializable, name-matching members carry over.
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(@this));
        }

        /// <summary>
        /// Map <see cref="System.Object" /> into another object by trying to match available properties and values or get the default one if the conversion can't be properly performed.
        /// </summary>
        public static T TryCastAny<T>(this object @this)
        {
            try
            {
                return @this.CastAny<T>();
            }
            catch
            {
                return default(T);
            }
        }

        public static IEnumerable<string> ToList(this string @this, char delimiter)
        {
            return @this.ToList<string>(delimiter);
        }

        public static IEnumerable<T> ToList<T>(this string @this, char delimiter)
        {
            return @this.ToList<T>(new char[] { delimiter });
        }

        public static IEnumerable<string> ToList(this string @this, char[] delimiters)
        {
            return @this.ToList<string>(delimiters);
        }

        /// <summary>
        /// Lazy: each element is converted on enumeration, and failed elements become default(T)
        /// rather than being dropped; "1,,x" as int gives 1, 0, 0.
        /// </summary>
        public static IEnumerable<T> ToList<T>(this string @this, char[] delimiters)
        {
            var result = Enumerable.Empty<T>();

            if (@this.IsNotEmpty())
            {
                result = @this.Split(delimiters)
                    .Select(o => o.TryTo<T>());
            }

            return result;
        }
    }
}
