/*
 * Pairs two integer lists: entries needing update and entries already restored.
 */
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Networks.Interfaces
{
    public class InterfacesForUpdate
    {
        public List<int> NeedUpdate { get; set; }

        public List<int> AlreadyRestored { get; set; }
    }
}
