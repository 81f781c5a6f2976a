/*
 * Holds the properties of a WMI Win32_UserAccount instance. The WMI constructor fills them from a
 * management object through the SetPropertyValues extension; otherwise they are set by hand, as
 * the registry lookup does with only SID, Domain, Caption and Name.
 */
using System;
using System.Management;
using DraraRel.WindowsAgent.Common.Extensions;

namespace DraraRel.WindowsAgent.Common.Windows
{
    public class Win32UserAccount
    {
        #region Constructors
        public Win32UserAccount()
        {
        }

        public Win32UserAccount(ManagementBaseObject mo) : this()
        {
            this.SetPropertyValues(mo);
        }
        #endregion

        #region Properties
        public uint AccountType { get; set; }

        public string Caption { get; set; }

        public string Description { get; set; }

        public bool Disabled { get; set; }

        public string Domain { get; set; }

        public string FullName { get; set; }

        /// <summary>
        /// A non-nullable DateTime, so it stays DateTime.MinValue when never set.
        /// </summary>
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
        #endregion
    }
}
