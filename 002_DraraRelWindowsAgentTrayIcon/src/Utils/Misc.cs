/*
 * Helper that makes a menu item with text and tooltip, attaching the click handler only when one
 * is given; TrayIcon detaches those handlers itself on dispose.
 */
using System;
using System.Windows.Forms;

namespace DraraRel.WindowsAgent.TrayIcon.Utils
{
    internal static class Misc
    {
        public static ToolStripMenuItem ToolStripMenuItemWithHandler(string text, string tooltip, EventHandler clickHandler = null)
        {
            var item = new ToolStripMenuItem(text);
            if (clickHandler != null)
            {
                item.Click += clickHandler;
            }
            item.ToolTipText = tooltip;
            return item;
        }
    }
}
