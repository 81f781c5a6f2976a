/*
 * Builds context-menu items that carry a tooltip text.
 */
using System.Windows.Forms;

namespace DraraRel.WindowsAgent.TrayIcon.TrayIcons
{
	public class TrayIconContextMenu : ITrayIconContextMenu
	{
		public ToolStripMenuItem ToolStripMenuItemWithHandler(string text, string toolTipText, System.EventHandler clickHandler = null)
		{
			var toolStripMenuItem = new ToolStripMenuItem(text);
			// Without a handler the item still appears but does nothing when clicked.
			if(clickHandler != null)
				toolStripMenuItem.Click += clickHandler;
			toolStripMenuItem.ToolTipText = toolTipText;
			return toolStripMenuItem;
		}
	}
}
