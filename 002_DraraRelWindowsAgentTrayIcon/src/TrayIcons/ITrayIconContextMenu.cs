/*
 * Declares how to build a ToolStripMenuItem from its text, tooltip and optional click handler.
 */
using System;
using System.Windows.Forms;

namespace DraraRel.WindowsAgent.TrayIcon.TrayIcons
{
    public interface ITrayIconContextMenu
    {
        ToolStripMenuItem ToolStripMenuItemWithHandler(string text, string toolTipText, EventHandler clickHandler = null);
    }
}
