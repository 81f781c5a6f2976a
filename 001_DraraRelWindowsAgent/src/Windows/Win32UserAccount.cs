/*
 * Holds one Win32_UserAccount WMI record. The ManagementBaseObject constructor copies each
 * property by matching name, and properties that cannot be copied keep their default values.
 */
using DraraRel.WindowsAgent.Extensions;
using System;
using System.Management;

namespace DraraRel.WindowsAgent.Windows
{
    public class Win32UserAccount
    {
        public Win32UserAccount()
        {

        }

        public Win32UserAccount(ManagementBaseObject mo) : this()
        {
            SetPropertyValues(mo);
        }

        /// <summary>
        /// Property names must match the WMI property names exactly, because values are looked up
        /// by name through reflection.
        /// </summary>
        public uint AccountType { get; set; }

        public string Caption { get; set; }

        public string Description { get; set; }

        public bool Disabled { get; set; }

        public string Domain { get; set; }

        public string FullName { get; set; }

        public DateTime InstallDate { get; set; }

        public bool LocalAccount { get; set; }

        public bool Lockout { get; set; }

        public string Name { get; set; }

        public bool PasswordChangeable { get; set; }

        public bool PasswordExpires { get; set; }

        public bool PasswordRequired { get; set; }

        public string SID { get; set; }

        public byte SIDType { get; set; }

        public string Status { get; set; }

        private void SetPropertyValues(ManagementBaseObject mo)
        {
            this.SetPropertyValues<Win32UserAccount>(mo);
        }
    }
}
