/*
 * Pairs a result value of any type with an integer error code for callers to inspect.
 */
namespace DraraRel.WindowsAgent.Common.Responses
{
    public class ErrorableResult<T>
    {
        public ErrorableResult()
        {
        }

        public T ResultValue { get; set; }

        public int ErrorCode { get; set; }
    }
}
