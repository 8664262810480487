/*
 * Builds a Windows Forms menu tree from nested ImageGroup data and searches that tree. BuildMenu
 * turns each group into a GroupMenuItem and each image into an ImageMenuItem that uses one shared
 * click handler. The find methods walk the built items depth-first, in menu order, and return the
 * first match or null.
 */
using System;
using System.Windows.Forms;
using MelvoVio.TrafficEdgeBusiness.Types.MenuItems;
using MelvoVio.TrafficEdgeBusiness.Data.Types;

namespace MelvoVio.TrafficEdgeBusiness.Data
{
	public class ImageMenuManager
	{
		public ImageMenuManager()
		{
		}

		/// <summary>
		/// Recursive: a subgroup's items are filled in before the subgroup is added to its parent.
		/// Entries that are neither ImageGroup nor ImageInstance are skipped, and a null group or
		/// parentItem adds nothing.
		/// </summary>
		public void BuildMenu(ImageGroup imageGroup, MenuItem parentItem, EventHandler viewImageDelegate)
		{
			if(imageGroup != null)
			{				
				foreach( object entry in imageGroup.Contents)
				{
					if(parentItem != null)
					{
						if(entry is ImageGroup)
						{
							ImageGroup subGroup = (ImageGroup)entry;
							GroupMenuItem subMenuItem = new GroupMenuItem();
							subMenuItem.Text = subGroup.Name;
							subMenuItem.MenuGroup = subGroup;
							BuildMenu(subGroup, subMenuItem, viewImageDelegate);
							parentItem.MenuItems.Add(subMenuItem);														
						}
						else if(entry is ImageInstance)
						{
							ImageMenuItem menuImageItem = new ImageMenuItem();
							menuImageItem.Text = ((ImageInstance)entry).ImageName;
							menuImageItem.MenuImage = (ImageInstance)entry;

							// All image items share one handler, and in Windows Forms the sender
							// of Click is the item that was clicked.
							menuImageItem.Click += viewImageDelegate;
							parentItem.MenuItems.Add(menuImageItem);
						}
					}
				}
			}
		}

		/// <summary>
		/// Matches ImageName with ordinal, case-sensitive equality. With duplicate names the first
		/// match found depth-first wins, so a match inside an earlier subgroup beats one later at
		/// the top level.
		/// </summary>
		public ImageMenuItem FindImage(string imageText, GroupMenuItem menuToSearch)
		{
			if(menuToSearch == null || menuToSearch.MenuItems.Count == 0)
			{
				return null;
			}

			if(menuToSearch != null)
			{
				foreach(MenuItem item in menuToSearch.MenuItems)
				{
					if(item is ImageMenuItem)
					{
						ImageInstance image = ((ImageMenuItem)item).MenuImage;
						//check to see if this is the image we are looking for, if so 
						if(image.ImageName == imageText)
						{
							return (ImageMenuItem)item;
						}
					}
					else if( item is GroupMenuItem)
					{
						ImageMenuItem targetImage = FindImage(imageText, (GroupMenuItem)item);
						if(targetImage != null)
						{
							return targetImage;
						}
					}
				}
			}
			return null;
		}


		public ImageMenuItem FindNextImage(ImageMenuItem previousImage, GroupMenuItem menuToSearch)
		{
			if(previousImage == null || menuToSearch == null)
			{
				return null;
			}

			//search the menuToSearch for the menu that contains the previousImage That way we know where to look for the last image
			GroupMenuItem menuContainer = findMenuItemContainer(previousImage,menuToSearch);
			// Returns the first image, depth-first, of the group that directly holds
			// previousImage. If no group holds it, the container is null and so is the result.
			return FindFirstImage(menuContainer);
		}

		/// <summary>
		/// Takes a MenuItem, so any menu can be searched and not only a GroupMenuItem.
		/// </summary>
		public ImageMenuItem FindFirstImage(MenuItem menuToSearch)
		{
			if(menuToSearch == null || menuToSearch.MenuItems.Count == 0)
			{
				return null;
			}

			if(menuToSearch != null)
			{
				foreach(MenuItem item in menuToSearch.MenuItems)
				{
					//since we want to get the first image in the group, just return that image first
					if(item is ImageMenuItem)
					{
						return (ImageMenuItem)item;
					}
					else if( item is GroupMenuItem)
					{
						ImageMenuItem targetImage = FindFirstImage((GroupMenuItem)item);
						if(targetImage != null)
						{
							return targetImage;
						}
					}
				}
			}
			return null;
		}

		private GroupMenuItem findMenuItemContainer(ImageMenuItem previousImage, GroupMenuItem menuToSearch)
		{
			if(menuToSearch != null)
			{
				foreach(MenuItem item in menuToSearch.MenuItems)
				{
					if(item is ImageMenuItem)
					{
						// Compares references, so only this exact menu item object matches, not
						// another item with an equal image.
						if(item == previousImage)
						{
							return menuToSearch;
						}
					}
					else if( item is GroupMenuItem)
					{
						GroupMenuItem targetMenu = findMenuItemContainer(previousImage, (GroupMenuItem)item);
						if(targetMenu != null)
						{
							return targetMenu;
						}
					}
				}
			}
			return null;
		}

	}
}
