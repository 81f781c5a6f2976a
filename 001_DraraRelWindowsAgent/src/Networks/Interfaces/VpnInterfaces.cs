/*
 * Holds a set of interface names and a set of interface descriptions.
 */
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Networks.Interfaces
{
    public class VpnInterfaces
    {
        public IEnumerable<string> Names { get; set; }
        public IEnumerable<string> Descriptions { get; set; }
    }
}
