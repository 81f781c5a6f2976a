/*
 * Name and domain pair for an account, without further account details.
 */
namespace DraraRel.WindowsAgent.Windows
{
    public class UserAccount
    {
        public string Username { get; set; }
        public string Domain { get; set; }
    }
}
