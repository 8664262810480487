/*
 * A Windows Forms menu item that also holds an ImageGroup, set and read through MenuGroup.
 */
using System.Windows.Forms;

using MelvoVio.TrafficEdgeBusiness.Data.Types;

namespace MelvoVio.TrafficEdgeBusiness.Types.MenuItems
{
	public class GroupMenuItem : MenuItem
	{
		ImageGroup menuGroup;
		public ImageGroup MenuGroup
		{
			get { return menuGroup; }
			set { menuGroup = value; }
		}
		
		public GroupMenuItem()
		{
		}
	}
}
