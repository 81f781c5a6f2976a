/*
 * Stages of a diagnostics run, from None through collecting and uploading to Finish.
 */
namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public enum DiagnosticsState
    {
        None,
        PrepareCollect,
        CollectData,
        CollectInfo,
        PrepareUpload,
        Upload,
        Finish
    }
}
