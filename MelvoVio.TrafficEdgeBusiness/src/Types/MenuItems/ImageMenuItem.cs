/*
 * A menu item that carries the ImageInstance it represents, so click handlers and searches can
 * reach the image through the item.
 */
using System.Windows.Forms;
using MelvoVio.TrafficEdgeBusiness.Data.Types;

namespace MelvoVio.TrafficEdgeBusiness.Types.MenuItems
{
	public class ImageMenuItem : MenuItem
	{
		public ImageMenuItem()
		{
		}

		private ImageInstance menuImage;

		public ImageInstance MenuImage
		{
			get
			{
				return menuImage;
			}
			set
			{
				menuImage = value;
			}
		}
	}
}
