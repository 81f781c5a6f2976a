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
        ServicePaused = -3,
        /// <summary>
        /// The agent's registry Address status codes: -1 a client (registration) failure, -2 another
        /// failure, -3 the agent stopped.
        /// </summary>
        NotRunningRegistrationError = -1,
        NotRunningLocalError = -2,
        NotRunning = -3
    }
}
