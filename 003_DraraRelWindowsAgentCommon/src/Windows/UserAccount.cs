/*
 * Carries a session id with the user name and domain found for that session.
 */
namespace DraraRel.WindowsAgent.Common.Windows
{
    public class UserAccount
    {
        #region Properties
        public int SessionId { get; set; }

        public string Username { get; set; }

        public string Domain { get; set; }
        #endregion
    }
}
