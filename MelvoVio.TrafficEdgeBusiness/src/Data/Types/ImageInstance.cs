/*
 * Holds an image's display name and URL. Both start as empty strings rather than null.
 */
namespace MelvoVio.TrafficEdgeBusiness.Data.Types
{
	public class ImageInstance
	{
		public ImageInstance()
		{
		}

		string imageName = "";
		string imageURL = "";

		public string ImageURL
		{
			get
			{
				return imageURL;
			}
			set
			{
				imageURL = value;
			}
		}

		public string ImageName
		{
			get
			{
				return imageName;
			}
			set
			{
				imageName = value;
			}
		}

	}
}
