using System;
using System.Text;

namespace DraraRel.WindowsAgent.Common.Extensions
{
    public static class StringExtension
    {
        /// <summary>
        /// Indicates whether a <see cref="System.String" /> is null, empty.
        /// </summary>
        /// <returns>true if the value parameter is <c>null</c> or <see cref="F:System.String.Empty" />, or if value consists exclusively of white-space characters.</returns>
        public static bool IsEmpty(this string @this)
        {
            // Whitespace-only counts as empty, despite what the summary says.
            return String.IsNullOrWhiteSpace(@this);
        }

        /// <summary>
        /// Indicates whether a <see cref="System.String" /> is not null, empty or contains only whitespace characters.
        /// </summary>
        /// <returns>false if the value parameter is <c>null</c> or <see cref="F:System.String.Empty" />, or if value consists exclusively of white-space characters, otherwise true.</returns>
        public static bool IsNotEmpty(this string @this)
        {
            return !@this.IsEmpty();
        }

        /// <summary>
        /// Decode a <see cref="System.String" /> from base64.
        /// </summary>
        public static string FromBase64(this string @this)
        {
            // Null, empty or whitespace input is returned unchanged; invalid base64 throws
            // FormatException.
            return !@this.IsNotEmpty()
                ? @this
                : Encoding.UTF8.GetString(Convert.FromBase64String(@this));
        }

        /// <summary>
        /// Encode a <see cref="System.String" /> to base64.
        /// </summary>
        public static string ToBase64(this string @this)
        {
            return !@this.IsNotEmpty()
                ? @this
                : Convert.ToBase64String(Encoding.UTF8.GetBytes(@this));
        }

        /// <summary>
        /// Convert a <see cref="System.String" /> to an array of byte.
        /// </summary>
        public static byte[] ToBytes(this string @this)
        {
            // Returns null, not an empty array, for null, empty or whitespace input.
            return !@this.IsNotEmpty()
                ? null
                : Encoding.UTF8.GetBytes(@this);
        }
    }
}
