namespace DraraRel.WindowsAgent.Common.TrayIcons
{
    public enum TrayIconStatusCode
    {
        /// <summary>
        /// None is 0. The problem states are negative, so a sign test separates them from None.
        /// </summary>
        None,
        NetworkProblem = -1,
        LocalSystemProblem = -2,
        ServicePaused = -3
    }
}
