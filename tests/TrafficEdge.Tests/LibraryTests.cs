/*
 * Exercises the library's data types one at a time. The subscription and image lists are read from
 * XML, saved to temporary files and loaded back. Background loads and saves are ended, and their
 * failures are rethrown. The settings file, user id, image menu, message texts and email check are
 * compared with fixed expected values. The list objects are process-wide singletons, so a test
 * leaves behind whatever it last loaded, and the Images constant is shared by two tests.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using MelvoVio.TrafficEdgeBusiness.Data;
using MelvoVio.TrafficEdgeBusiness.Data.Types;
using MelvoVio.TrafficEdgeBusiness.Types.MenuItems;
using MelvoVio.TrafficEdgeBusiness.Utility;
using Xunit;

namespace TrafficEdge.Tests
{
	public class LibraryTests
	{
		/// <summary>
		/// Two nested groups and one top-level image, plus a user status. The escaped &amp;amp; in
		/// the second address must come back as a plain &amp; after the round trip.
		/// </summary>
		const string Images = "<images lastUpdated=\"2008-03-21T10:00:00\" schemaVersion=\"1.0\">"
			+ "<group name=\"Seattle\"><group name=\"I-5\"><image name=\"I-5 at Mercer St\">http://127.0.0.1/camera/1</image></group>"
			+ "<image name=\"SR 99\">http://127.0.0.1/camera/2?size=s&amp;at=1</image></group><image name=\"Ferry\">http://127.0.0.1/camera/3</image>"
			+ "<userStatus><registered>false</registered><expiresOn>2030-01-13T00:00:00</expiresOn></userStatus></images>";

		/// <summary>
		/// A new GUID gives each call its own name under the system temp folder, so tests do not
		/// overwrite each other's saved files.
		/// </summary>
		static string TempFile()
		{
			return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
		}

		[Fact]
		public void SubscriptionListIsReadFromTheServiceSavedAndLoadedAgain()
		{
			SubscriptionList list = SubscriptionList.Singleton;
			list.LoadFromXML("<subscriptions lastUpdated=\"2008-03-21T10:00:00\" lastSelected=\"\">"
				+ "<subscriptionGroup name=\"Washington\"><subscription name=\"Seattle\"/><subscription name=\"Tacoma\"/></subscriptionGroup>"
				+ "<subscriptionGroup name=\"Oregon\"><subscription name=\"Portland\"/></subscriptionGroup></subscriptions>");
			// ActiveSubscriptions and StartupImageName are set by hand here; neither comes from
			// the subscriptions XML. The save and load must keep both.
			list.ActiveSubscriptions = new ArrayList(new string[] { "Tacoma" });
			list.StartupImageName = "SR 16";
			Assert.True(list.ContainsSubscription("Portland"));
			// Only subscription names count, not the group names that hold them.
			Assert.False(list.ContainsSubscription("Washington"));
			Assert.Equal("<activeSubscriptions><subscribed name=\"Tacoma\" /></activeSubscriptions>",
				list.ActiveSubscriptionXML(list.ActiveSubscriptions).OuterXml);

			// LoadState takes no path, so the file path is stored on the list before saving.
			list.SubscriptionListFilePath = TempFile();
			list.SaveToFile(list.SubscriptionListFilePath);
			// Emptying the list, its active set and its startup name means every later assertion
			// can pass only through what LoadState read back.
			list.LoadFromXML("<subscriptions/>");
			list.ActiveSubscriptions.Clear();
			list.StartupImageName = "";
			list.LoadState();

			Assert.Equal(new string[] { "Washington", "Oregon" },
				new string[] { ((SubscriptionGroup)list.AvailableSubscriptions[0]).Name, ((SubscriptionGroup)list.AvailableSubscriptions[1]).Name });
			Assert.Equal(new object[] { "Seattle", "Tacoma" }, ((SubscriptionGroup)list.AvailableSubscriptions[0]).Subscriptions.ToArray());
			Assert.Equal(new object[] { "Tacoma" }, list.ActiveSubscriptions.ToArray());
			Assert.Equal("SR 16", list.StartupImageName);
			// LastUpdated matches the lastUpdated attribute of the first XML, which shows the
			// saved file keeps it too.
			Assert.Equal(new DateTime(2008, 3, 21, 10, 0, 0), list.LastUpdated);
		}

		[Fact]
		public void ImageListIsReadSavedAndLoadedAgainWithItsUserStatus()
		{
			AvailableImages images = AvailableImages.Singleton;
			images.LoadFromXML(Images);
			// The user status comes from the same document as the images: registered is false and
			// the expiry comes from expiresOn.
			Assert.False(images.IsUserRegistered);
			Assert.Equal(new DateTime(2030, 1, 13), images.TrialExpiration);

			images.AvailableImagesFilePath = TempFile();
			// Unlike SubscriptionList.SaveToFile, this save takes no path and writes to
			// AvailableImagesFilePath.
			images.SaveToFile();
			images.LoadFromXML("<images/>");
			images.LoadState();

			// FindAllImages flattens the tree. The assertion fixes its order: the image inside
			// Seattle/I-5, then the one directly in Seattle, then the top-level one.
			ArrayList all = images.Available.FindAllImages();
			Assert.Equal(new string[] { "I-5 at Mercer St", "SR 99", "Ferry" },
				new string[] { ((ImageInstance)all[0]).ImageName, ((ImageInstance)all[1]).ImageName, ((ImageInstance)all[2]).ImageName });
			// The address comes back unescaped, so the XML escaping was undone on read and applied
			// again on save.
			Assert.Equal("http://127.0.0.1/camera/2?size=s&at=1", ((ImageInstance)all[1]).ImageURL);
			Assert.False(images.IsUserRegistered);
			Assert.Equal(new DateTime(2030, 1, 13), images.TrialExpiration);

			// A saved status is trusted only with the key made for this user.
			File.WriteAllText(images.AvailableImagesFilePath, "<images><userStatus><registered key=\"0\">true</registered>"
				+ "<expiresOn key=\"0\">1/1/2099</expiresOn></userStatus></images>");
			// With those keys, LoadState drops both values instead of reading them. Registered
			// falls back to false and the expiry falls back to DateTime.MinValue.
			images.LoadState();
			Assert.False(images.IsUserRegistered);
			Assert.Equal(DateTime.MinValue, images.TrialExpiration);
		}

		[Fact]
		public void BackgroundLoadsAndSavesHaveEndedWhenTheirEndReturns()
		{
			// A private folder with a minimal config.xml, so ApplicationState can load and save
			// there.
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "config.xml"), "<configuration><appSettings /></configuration>");
			SubscriptionList list = SubscriptionList.Singleton;
			list.StartupImageName = "SR 16";
			ApplicationState state = new ApplicationState(folder);
			state.BeginSaveState();
			// The files are read straight after EndSaveState with no wait, so End must block until
			// both saves have finished.
			state.EndSaveState();
			string saved = File.ReadAllText(list.SubscriptionListFilePath);
			Assert.Contains("startup=\"SR 16\"", saved);
			Assert.Contains("<userStatus>", File.ReadAllText(AvailableImages.Singleton.AvailableImagesFilePath));

			// A file that can't be read: End throws what the load threw, and a later load runs.
			File.WriteAllText(list.SubscriptionListFilePath, "<subscriptions>");
			list.BeginLoadState();
			Assert.Throws<System.Xml.XmlException>(delegate { list.EndLoadState(); });
			// The saved text is restored and the startup name is cleared, which shows that the
			// second Begin/End pair runs a new load after the failed one.
			File.WriteAllText(list.SubscriptionListFilePath, saved);
			list.StartupImageName = "";
			list.BeginLoadState();
			list.EndLoadState();
			Assert.Equal("SR 16", list.StartupImageName);

			File.WriteAllText(AvailableImages.Singleton.AvailableImagesFilePath, "<images>");
			AvailableImages.Singleton.BeginLoadState();
			Assert.Throws<System.Xml.XmlException>(delegate { AvailableImages.Singleton.EndLoadState(); });
			// A config.xml with an unclosed root makes both ApplicationState's end and Config's
			// end throw ArgumentException, not the XmlException seen from the list loaders.
			File.WriteAllText(Path.Combine(folder, "config.xml"), "<configuration>");
			state.BeginLoadState();
			Assert.Throws<ArgumentException>(delegate { state.EndLoadState(); });
			Config.Singleton.BeginLoadState();
			Assert.Throws<ArgumentException>(delegate { Config.Singleton.EndLoadState(); });
		}

		[Fact]
		public void UserIdFallsBackToAFileAndStaysTheSame()
		{
			// Reading the device id throws here, so UniqueUserHash is made without it. It must be
			// 32 lowercase hex digits, and a second instance must give the same value.
			Assert.Throws<TrafficEdgeException>(delegate { string id = NativeMethods.GetDeviceID; });
			string hash = new UniqueUser().UniqueUserHash;
			Assert.Matches("^[0-9a-f]{32}$", hash);
			Assert.Equal(hash, new UniqueUser().UniqueUserHash);
		}

		[Fact]
		public void SettingsFileIsReadAndWritten()
		{
			string path = TempFile();
			File.WriteAllText(path, "<configuration><appSettings><add key=\"appVersion\" value=\"20080321\" />"
				+ "<add key=\"webServiceURL\" value=\"http://127.0.0.1:1/service.asmx\" /></appSettings></configuration>");
			// Config is static and other tests read its URL, so the URL is kept here and put back
			// in finally.
			string url = Config.WebServiceURL;
			try
			{
				Config.Singleton.ConfigFilePath = path;
				Config.Singleton.LoadState();
				// appVersion is stored as year, month and day digits, and it reads back as a date
				// at midnight.
				Assert.Equal(new DateTime(2008, 3, 21), Config.AppVersionDate);
				Assert.Equal("http://127.0.0.1:1/service.asmx", Config.WebServiceURL);
				// With no currentAutoRefreshInterval key in the file, the interval reads as -1.
				Assert.Equal(-1, Config.AutoRefreshInterval);

				Config.ZoomBarValue = 3;
				// Setting the interval to 0 still saves -1. The zoom value is written as given,
				// and the untouched appVersion entry is kept.
				Config.AutoRefreshInterval = 0;
				Config.Singleton.SaveState();
				string saved = File.ReadAllText(path);
				Assert.Contains("<add key=\"currentZoomBarValue\" value=\"3\" />", saved);
				Assert.Contains("<add key=\"currentAutoRefreshInterval\" value=\"-1\" />", saved);
				Assert.Contains("<add key=\"appVersion\" value=\"20080321\" />", saved);
			}
			finally
			{
				Config.WebServiceURL = url;
			}
		}

		[Fact]
		public void ImageMenuIsBuiltAndSearched()
		{
			AvailableImages.Singleton.LoadFromXML(Images);
			GroupMenuItem myCameras = new GroupMenuItem();
			int clicks = 0;
			// BuildMenu fills myCameras with a submenu per group and an item per image. The image
			// items run the delegate passed in when clicked.
			new ImageMenuManager().BuildMenu(AvailableImages.Singleton.Available, myCameras, delegate { clicks++; });

			MenuItem seattle = myCameras.MenuItems[0];
			Assert.Equal("Seattle", seattle.Text);
			Assert.Equal("I-5", seattle.MenuItems[0].Text);
			// A second manager finds items in the menu built by the first, so the searches work
			// from the menu items themselves.
			ImageMenuManager manager = new ImageMenuManager();
			ImageMenuItem mercer = manager.FindImage("I-5 at Mercer St", myCameras);
			Assert.Same(seattle.MenuItems[0].MenuItems[0], mercer);
			Assert.Null(manager.FindImage("Nowhere", myCameras));
			// The first image is the Mercer St camera, two submenus down.
			Assert.Same(mercer, manager.FindFirstImage(myCameras));
			Assert.Same(mercer, manager.FindNextImage(mercer, myCameras));

			// Clicking SR 99 runs the delegate once.
			manager.FindImage("SR 99", myCameras).PerformClick();
			Assert.Equal(1, clicks);
		}

		[Fact]
		public void MessagesAndErrorsReadAsTheirCodesMean()
		{
			// Message texts use \n to break lines.
			Assert.Equal("Trial has expired\nPlease register", TrafficEdgeMessage.GetMessage(MessageCode.RegStatusExpired));
			AvailableImages.Singleton.TrialExpiration = new DateTime(2024, 3, 5);
			// The trial message reads TrialExpiration from the AvailableImages singleton. It
			// formats the date as weekday, month name, two-digit day and year.
			Assert.Equal("Trial period expires on\n" + string.Format("{0:ddd} {0:MMMM} {0:dd}, {0:yyyy}", new DateTime(2024, 3, 5)),
				TrafficEdgeMessage.GetMessage(MessageCode.RegStatusTrial));
			Assert.Equal("TrafficEdge server is unavailable. Could not refresh the city list.", TrafficEdgeException.GetErrorString(ErrorCode.CityListDownloadError));
			Assert.Equal("The device ID could not be read.", new TrafficEdgeException("The device ID could not be read.").Message);
		}

		[Fact]
		public void EmailAddressesAreChecked()
		{
			// Accepted: dotted and hyphenated local parts, multi-level domains and a bracketed
			// IPv4 literal. Rejected: a domain with no dot and a space in the local part. Null
			// returns false instead of throwing.
			Assert.True(Validation.IsEmailValid("first.last-name@mail.example.com"));
			Assert.True(Validation.IsEmailValid("user@[192.168.0.1]"));
			Assert.False(Validation.IsEmailValid("user@example"));
			Assert.False(Validation.IsEmailValid("user name@example.com"));
			Assert.False(Validation.IsEmailValid(null));
		}
	}
}
