/*
 * Classifies an ASCII byte: CR or LF is a line end, and those two plus tab or space count as
 * whitespace.
 */
namespace DraraRel.WindowsAgent.Common.Extensions
{
    public static class ByteExtension
    {
        public static bool IsLineEnd(this byte @this) => @this is 0x0D or 0x0A;

        public static bool IsWhiteSpace(this byte @this) => @this is 0x09 or 0x20 or 0x0D or 0x0A;
    }
}
