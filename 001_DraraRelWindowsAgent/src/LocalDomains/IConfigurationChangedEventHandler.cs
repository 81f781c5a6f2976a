/*
 * The handler shape, a sender plus plain EventArgs, used for
 * ILocalDomainsSynchronizer.ConfigurationChanged.
 */
using System;

namespace DraraRel.WindowsAgent.LocalDomains
{
  public  delegate void ConfigurationChangedEventHandler(
    object sender, EventArgs e);
}
