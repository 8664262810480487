/*
 * Two plain containers: a named list of subscriptions, and a named image group whose contents may
 * nest further groups, which FindAllImages flattens into one list.
 */
using System.Collections;
using Microsoft.WindowsCE.Forms;
namespace MelvoVio.TrafficEdgeBusiness.Data.Types
{
	public class SubscriptionGroup
	{
		string name = "";
		ArrayList subscriptions = new ArrayList();

		public SubscriptionGroup() {}

		/// <summary>
		/// Returns the live list, so callers add and remove members through it.
		/// </summary>
		public ArrayList Subscriptions
		{
			get{ return subscriptions; }
		}
	
		public string Name
		{
			get{ return name; }
			set{ name = value; }
		}
	}
}

namespace MelvoVio.TrafficEdgeBusiness.Data.Types
{
	public class ImageGroup
	{
		public string Name
		{
			get { return name; }
			set { name = value; }
		}
		string name = string.Empty;
		ArrayList contents = new ArrayList();

		public ImageGroup()
		{
		}

		public ArrayList Contents
		{
			get { return contents; }
		}

		public ArrayList FindAllImages()
		{
			ArrayList resultArray = new ArrayList();
			FindAllImages(this, resultArray);
			return resultArray;
		}

		/// <summary>
		/// Depth-first: a nested group's images land where that group sits in the contents order,
		/// and objects of any other type are skipped.
		/// </summary>
		private void FindAllImages(ImageGroup group, ArrayList resultArray)
		{
			foreach(object o in group.Contents)
			{
				if(o is ImageGroup)
				{
					FindAllImages((ImageGroup)o, resultArray);
				}
				else if(o is ImageInstance)
				{
					resultArray.Add(o);
				}
			}
		}

	}
}
