namespace DraraRel.WindowsAgent.Networks.Interfaces
{
    // Summary:
    //     Specifies an Internet Protocol (IP) address family.
    public enum InterfaceProtocolType : int
    {
        /// <summary>
        /// These values equal AddressFamily.InterNetwork (2) and InterNetworkV6 (23), so casts
        /// between the two enums depend on them staying unchanged.
        /// </summary>
        Ipv4 = 2,
        Ipv6 = 23
    }
}
