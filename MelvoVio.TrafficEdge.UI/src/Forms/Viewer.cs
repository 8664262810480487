/*
 * Shows one traffic camera's picture in the main window, downloaded from the link of the camera
 * picked under My Cameras and fetched again on a timer. The constructor loads saved state and
 * wires the download manager and the auto-refresher. On load, a user with no subscriptions is sent
 * to the Chooser first; otherwise the camera menu is built and the last-viewed camera shown.
 * Download, service, timer and trial callbacks each pass their arguments through controlInvoker to
 * a matching _Safe method that does the work. autoRefresher.IsInProgress stays set from request to
 * Finished or Error so that ticks don't start a second download, and the refresher is paused while
 * Chooser or About is open and resumed in Activated.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using MelvoVio.TrafficEdgeBusiness.UI;
using MelvoVio.TrafficEdgeBusiness.Data;
using MelvoVio.TrafficEdgeBusiness.Types.MenuItems;
using MelvoVio.TrafficEdge.UI.Data;
using MelvoVio.TrafficEdge.UI.Types;

namespace MelvoVio.TrafficEdge.UI.Forms
{
	/// <summary>
	/// The main window: shows a camera from My Cameras and opens the other forms.
	/// </summary>
	public class Viewer : System.Windows.Forms.Form, ISaveState
	{
		/// <summary>
		/// Each zoom step changes the picture's size by a quarter of its fitted size.
		/// </summary>
		private const int MinZoom = -3;
		/// <summary>
		/// With the factor (4 + zoom) / 4 in ZoomImage, MinZoom -3 gives a quarter of the fitted
		/// size and MaxZoom 12 gives four times it.
		/// </summary>
		private const int MaxZoom = 12;

		/// <summary>
		/// The order sets the Auto Refresh submenu's order, and MenuItemInterval_Click maps a
		/// clicked item's Index back into this array, so the two must stay in step; the menu text
		/// treats each value other than Off as milliseconds.
		/// </summary>
		private static readonly AutoRefreshIntervals[] refreshIntervals = { AutoRefreshIntervals.Off,
			AutoRefreshIntervals.Five, AutoRefreshIntervals.Ten, AutoRefreshIntervals.Twenty, AutoRefreshIntervals.Thirty };

		private ApplicationState applicationState;
		/// <summary>
		/// Set through the write-only properties below; Viewer_Activated resumes auto refresh only
		/// when one is set, then clears both.
		/// </summary>
		private bool returnedFromAbout = false;
		private bool returnedFromChooser = false;

		private GroupMenuItem menuItemMyCameras;
		private MenuItem menuItemAutoRefresh;
		private Panel panelImage;
		private PictureBox pictureBox;

		private PopupNote popupNote = null;
		private ControlInvoker controlInvoker = null;
		private DownloadManager downloadManager = new DownloadManager();
		private ServiceManager serviceManager = new ServiceManager();
		private AutoRefresher autoRefresher = new AutoRefresher();
		private ImageMenuManager imageMenuManager = new ImageMenuManager();
		/// <summary>
		/// Null until a camera is shown, and BuildMyCameras sets it back to null when the rebuilt
		/// list lacks the camera; DownloadImage does nothing while it is null.
		/// </summary>
		private ImageMenuItem currentImageItem = null;

		public Viewer()
		{
			applicationState = new ApplicationState(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
			applicationState.LoadState();

			InitializeComponent();

			downloadManager.DownloadStateChange += new DownloadStateChangeEventHandler(DownloadManager_DownloadStateChange);
			autoRefresher.Tick += new EventHandler(AutoRefresher_Tick);
			// Takes the same Config value that checks one item of the Auto Refresh submenu.
			autoRefresher.AutoRefreshInterval = Config.AutoRefreshInterval;
		}

		public ApplicationState ApplicationState
		{
			get { return applicationState; }
		}

		public bool ReturnedFromAbout
		{
			set { returnedFromAbout = value; }
		}

		public bool ReturnedFromChooser
		{
			set { returnedFromChooser = value; }
		}

		public void SaveApplicationState()
		{
			applicationState.SaveState();
		}

		private void InitializeComponent()
		{
			MainMenu menu = new MainMenu();
			MenuItem menuItemRefresh = new MenuItem();
			MenuItem menuItemMenu = new MenuItem();
			MenuItem menuItemUpdate = new MenuItem();
			MenuItem menuItemChooser = new MenuItem();
			MenuItem menuItemHelp = new MenuItem();
			MenuItem menuItemExit = new MenuItem();

			menuItemMyCameras = new GroupMenuItem();
			menuItemAutoRefresh = new MenuItem();

			menuItemRefresh.Text = "Refresh";
			menuItemRefresh.Click += new EventHandler(MenuItemRefresh_Click);

			menuItemMenu.Text = "Menu";
			menuItemMyCameras.Text = "My Cameras";

			menuItemUpdate.Text = "Update Camera List";
			menuItemUpdate.Click += new EventHandler(MenuItemUpdate_Click);

			menuItemChooser.Text = "Add/Delete Cameras";
			menuItemChooser.Click += new EventHandler(MenuItemChooser_Click);

			menuItemAutoRefresh.Text = "Auto Refresh";
			foreach (AutoRefreshIntervals interval in refreshIntervals)
			{
				MenuItem menuItemInterval = new MenuItem();
				menuItemInterval.Text = interval == AutoRefreshIntervals.Off ? "Off" : ((int)interval / 60000) + " minutes";
				menuItemInterval.Checked = Config.AutoRefreshInterval == (int)interval;
				menuItemInterval.Click += new EventHandler(MenuItemInterval_Click);
				menuItemAutoRefresh.MenuItems.Add(menuItemInterval);
			}

			menuItemHelp.Text = "Help";
			menuItemHelp.Click += new EventHandler(MenuItemHelp_Click);

			menuItemExit.Text = "Exit";
			menuItemExit.Click += new EventHandler(MenuItemExit_Click);

			menuItemMenu.MenuItems.Add(menuItemMyCameras);
			menuItemMenu.MenuItems.Add(menuItemUpdate);
			menuItemMenu.MenuItems.Add(menuItemChooser);
			menuItemMenu.MenuItems.Add(menuItemAutoRefresh);
			menuItemMenu.MenuItems.Add(menuItemHelp);
			menuItemMenu.MenuItems.Add(menuItemExit);

			menu.MenuItems.Add(menuItemRefresh);
			menu.MenuItems.Add(menuItemMenu);

			this.Menu = menu;

			pictureBox = new PictureBox();
			pictureBox.SizeMode = PictureBoxSizeMode.StretchImage;

			panelImage = new Panel();
			panelImage.Dock = DockStyle.Fill;
			panelImage.AutoScroll = true;
			panelImage.Controls.Add(pictureBox);
			panelImage.Resize += new EventHandler(PanelImage_Resize);

			this.Text = Config.ApplicationName;
			this.KeyPreview = true;
			this.KeyPress += new KeyPressEventHandler(Viewer_KeyPress);
			this.Load += new EventHandler(Viewer_Load);
			this.Activated += new EventHandler(Viewer_Activated);

			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.StartPosition = FormStartPosition.Manual;
			this.Bounds = Screen.PrimaryScreen.WorkingArea;
			this.Controls.Add(panelImage);

			popupNote = new PopupNote(this, "Refresh");
			controlInvoker = new ControlInvoker(this);
		}

		private void Viewer_Load(object sender, EventArgs e)
		{
			// A new user has no cities yet, and chooses them first.
			if (SubscriptionList.Singleton.ActiveSubscriptions.Count.Equals(0))
			{
				// The menu isn't built here: Chooser_Closed builds it and shows the startup camera
				// once the chooser closes.
				OpenChooser(true);
				return;
			}

			// Must come before ShowStartupImage, which searches the menu this fills.
			BuildMyCameras();
			ShowStartupImage();
			UpdateTrial();
		}

		private void Viewer_Activated(object sender, EventArgs e)
		{
			// The picture's refresh waits while another form is in front, and goes on on return.
			if (returnedFromAbout || returnedFromChooser)
			{
				returnedFromAbout = returnedFromChooser = false;
				autoRefresher.Resume();
			}
		}

		private void OpenChooser(bool newUser)
		{
			// Paused so that ticks don't download while the chooser is in front; Viewer_Activated
			// resumes it once ReturnedFromChooser is set.
			autoRefresher.Pause();

			Chooser chooser = new Chooser(this, newUser, new EventHandler(Chooser_Closed));
			chooser.SetParentReference(this);
			chooser.Show();
		}

		private void Chooser_Closed(object sender, EventArgs e)
		{
			BuildMyCameras();

			// Only a window that shows no camera yet, such as on a new user's first run, picks the
			// startup camera; otherwise the current one stays.
			if (currentImageItem == null)
			{
				ShowStartupImage();
			}

			UpdateTrial();
		}

		private void BuildMyCameras()
		{
			menuItemMyCameras.MenuItems.Clear();
			imageMenuManager.BuildMenu(AvailableImages.Singleton.Available, menuItemMyCameras, new EventHandler(MenuItemImage_Click));

			// The camera shown stays, with its link as the new list gives it, while the list holds it.
			if (currentImageItem != null)
			{
				// FindImage matches by name, so a camera that is gone gives null, and refreshes
				// then do nothing until another camera is picked.
				currentImageItem = imageMenuManager.FindImage(currentImageItem.MenuImage.ImageName, menuItemMyCameras);
			}
		}

		/// <summary>
		/// Shows the camera last viewed, found in its group where that group is in My Cameras, or
		/// else the first camera.
		/// </summary>
		private void ShowStartupImage()
		{
			// The name is first looked for in the saved group, so a camera name that appears under
			// two groups resolves to the one last viewed.
			ImageMenuItem item = imageMenuManager.FindImage(SubscriptionList.Singleton.StartupImageName,
				FindGroup(menuItemMyCameras, SubscriptionList.Singleton.StartupImageGroupName));

			if (item == null)
			{
				// Falls back to all of My Cameras when the saved group isn't found or doesn't hold
				// the camera.
				item = imageMenuManager.FindImage(SubscriptionList.Singleton.StartupImageName, menuItemMyCameras);
			}

			if (item == null)
			{
				item = imageMenuManager.FindFirstImage(menuItemMyCameras);
			}

			if (item != null)
			{
				ShowImage(item);
			}
		}

		/// <summary>
		/// Depth-first search through nested GroupMenuItems that returns the first group whose Text
		/// equals name; the search doesn't descend into items that aren't groups, the match is
		/// case-sensitive, and a null name matches nothing.
		/// </summary>
		private static GroupMenuItem FindGroup(MenuItem menu, string name)
		{
			foreach (MenuItem item in menu.MenuItems)
			{
				if (item is GroupMenuItem)
				{
					GroupMenuItem group = item.Text.Equals(name) ? (GroupMenuItem)item : FindGroup(item, name);
					if (group != null)
					{
						return group;
					}
				}
			}
			return null;
		}

		private void ShowImage(ImageMenuItem item)
		{
			currentImageItem = item;

			SubscriptionList.Singleton.StartupImageName = item.MenuImage.ImageName;
			// The parent's Text is stored because it is what FindGroup compares on the next start;
			// an item whose parent isn't a MenuItem stores an empty group name.
			SubscriptionList.Singleton.StartupImageGroupName = (item.Parent is MenuItem) ? ((MenuItem)item.Parent).Text : string.Empty;

			this.Text = item.MenuImage.ImageName;

			DownloadImage();

			autoRefresher.Start();
		}

		private void DownloadImage()
		{
			if (currentImageItem == null)
			{
				return;
			}

			// Set before the request, so AutoRefresher_Tick_Safe skips ticks until the Finished or
			// Error state clears it.
			autoRefresher.IsInProgress = true;

			popupNote.Show(currentImageItem.MenuImage.ImageName, "Downloading image", true);

			downloadManager.BeginRequest(new Uri(currentImageItem.MenuImage.ImageURL));
		}

		private void DownloadManager_DownloadStateChange(DownloadState downloadState, object args)
		{
			// args[0] becomes the state and args[1] the event's own argument, which the _Safe
			// method doesn't read.
			this.controlInvoker.Invoke(
				new MethodCallInvoker(this.DownloadManager_DownloadStateChange_Safe),
				new object[] { downloadState, args });
		}

		private void DownloadManager_DownloadStateChange_Safe(object[] args)
		{
			DownloadState state = (DownloadState)args[0];

			popupNote.SetProgressBarStatus(state.ToString());

			switch (state)
			{
				case DownloadState.Receiving:
				{
					popupNote.SetProgressBarData((downloadManager.Total / 1024) + " KB");
					break;
				}
				case DownloadState.Finished:
				{
					// Cleared on Finished and on Error alike, so the next tick may download again.
					autoRefresher.IsInProgress = false;
					EndProgress();

					MemoryStream memoryStream = DownloadManager.GetFileContents;
					Image image = null;

					try
					{
						if (memoryStream != null)
						{
							// Rewound so that decoding starts at the first byte, whatever position
							// the download left the stream at.
							memoryStream.Seek(0, SeekOrigin.Begin);
							image = new Bitmap(memoryStream);
						}
					}
					catch (ArgumentException)
					{
						// Not a picture.
					}

					// A null stream and undecodable data both end here as ImageDownloadError, and
					// the old picture stays shown.
					if (image == null)
					{
						ShowError(ErrorCode.ImageDownloadError);
						break;
					}

					// The new picture is set before the old one is disposed, so the PictureBox
					// never holds a disposed image.
					Image oldImage = pictureBox.Image;
					pictureBox.Image = image;
					if (oldImage != null)
					{
						oldImage.Dispose();
					}
					SubscriptionList.Singleton.StartupImageTimestamp = DateTime.Now;
					// Re-sized at the saved zoom, because the new picture's size may differ from
					// the old one's.
					ZoomImage(Config.ZoomBarValue);
					break;
				}
				case DownloadState.Error:
				{
					autoRefresher.IsInProgress = false;
					EndProgress();

					ShowError(ErrorCode.ImageDownloadError);
					break;
				}
			}
		}

		/// <summary>
		/// Once a download ends, the note shows the trial's status while the user is not
		/// registered, and is hidden otherwise.
		/// </summary>
		private void EndProgress()
		{
			if (AvailableImages.Singleton.IsUserRegistered)
			{
				popupNote.Hide();
			}
			else
			{
				ShowTrialStatus();
			}
		}

		private void ShowError(ErrorCode errorCode)
		{
			MessageBox.Show(TrafficEdgeException.GetErrorString(errorCode),
				Config.ApplicationName,
				MessageBoxButtons.OK,
				MessageBoxIcon.Exclamation,
				MessageBoxDefaultButton.Button1);
		}

		/// <summary>
		/// Sizes the picture: zoom 0 fits it to the window, each step up or down a quarter more or
		/// less.
		/// </summary>
		private void ZoomImage(int zoom)
		{
			// Clamped first and saved even when no picture is shown; for example, # at zoom 12
			// stays at 12.
			zoom = Math.Max(MinZoom, Math.Min(MaxZoom, zoom));
			Config.ZoomBarValue = zoom;

			if (pictureBox.Image == null)
			{
				return;
			}

			Size fit = panelImage.ClientSize;
			Size image = pictureBox.Image.Size;
			// The fit is the smaller of the width and height ratios, so the whole picture shows.
			// For example, a 320×240 picture in a 240×300 panel gives min(0.75, 1.25) = 0.75, and
			// zoom 2 multiplies that by 6/4 to 1.125, a 360×270 box.
			double scale = Math.Min((double)fit.Width / image.Width, (double)fit.Height / image.Height) * (4 + zoom) / 4;

			// StretchImage fills this box, and a box larger than the panel lets AutoScroll show
			// scroll bars.
			pictureBox.Size = new Size((int)(image.Width * scale), (int)(image.Height * scale));
		}

		private void PanelImage_Resize(object sender, EventArgs e)
		{
			// Refits on resize, which keeps the zoom step rather than the pixel size.
			ZoomImage(Config.ZoomBarValue);
		}

		/// <summary>
		/// 1 to 9 show the nine areas of the enlarged picture, 1 top left to 9 bottom right.
		/// </summary>
		private void ShowArea(int area)
		{
			// How far the panel can scroll on each axis; 0 when the picture fits.
			int maxX = Math.Max(0, pictureBox.Width - panelImage.ClientSize.Width);
			int maxY = Math.Max(0, pictureBox.Height - panelImage.ClientSize.Height);

			// The column is (area-1)%3 and the row (area-1)/3, each placed at none, half or all of
			// the scroll range; area 6 is column 2, row 1, so x = maxX and y = maxY/2.
			panelImage.AutoScrollPosition = new Point(((area - 1) % 3) * maxX / 2, ((area - 1) / 3) * maxY / 2);
		}

		private void Viewer_KeyPress(object sender, KeyPressEventArgs e)
		{
			// With KeyPreview set, the form sees these keys first; keys it handles are marked
			// Handled, and any other key returns unhandled.
			if (e.KeyChar == '*')
			{
				ZoomImage(Config.ZoomBarValue - 1);
			}
			else if (e.KeyChar == '#')
			{
				ZoomImage(Config.ZoomBarValue + 1);
			}
			else if (e.KeyChar == '0')
			{
				ZoomImage(0);
			}
			else if (e.KeyChar >= '1' && e.KeyChar <= '9')
			{
				ShowArea(e.KeyChar - '0');
			}
			else
			{
				return;
			}

			e.Handled = true;
		}

		private void AutoRefresher_Tick(object sender, EventArgs e)
		{
			this.controlInvoker.Invoke(new MethodCallInvoker(this.AutoRefresher_Tick_Safe), new object[0]);
		}

		private void AutoRefresher_Tick_Safe(object[] args)
		{
			// A tick that comes while a download is still running is dropped rather than queued.
			if (!autoRefresher.IsInProgress)
			{
				DownloadImage();
			}
		}

		private void MenuItemRefresh_Click(object sender, EventArgs e)
		{
			DownloadImage();
		}

		private void MenuItemImage_Click(object sender, EventArgs e)
		{
			ShowImage((ImageMenuItem)sender);
		}

		private void MenuItemInterval_Click(object sender, EventArgs e)
		{
			foreach (MenuItem menuItemInterval in menuItemAutoRefresh.MenuItems)
			{
				menuItemInterval.Checked = (menuItemInterval == sender);
			}

			// The clicked item's Index picks the interval, which relies on the submenu holding the
			// items of refreshIntervals in the same order.
			Config.AutoRefreshInterval = (int)refreshIntervals[((MenuItem)sender).Index];
			autoRefresher.AutoRefreshInterval = Config.AutoRefreshInterval;

			if (autoRefresher.AutoRefreshInterval > 0)
			{
				autoRefresher.Start();
			}
			else
			{
				autoRefresher.Stop();
			}
		}

		private void MenuItemUpdate_Click(object sender, EventArgs e)
		{
			string update = "Last updated: n/a";

			// A LastUpdated of DateTime.MinValue means no update has been recorded, and shows as
			// n/a.
			if (AvailableImages.Singleton.LastUpdated > DateTime.MinValue)
			{
				update = "Last updated: " + AvailableImages.Singleton.LastUpdated.ToShortDateString();
			}

			popupNote.Show("Updating My Cameras", update, true);

			// The active subscriptions are sent as XML text, and the answer arrives at
			// CallBack_RefreshImages.
			serviceManager.BeginInvoke(CallType.RefreshImages,
				new ServiceManagerStateChangeEventHandler(this.CallBack_RefreshImages),
				new object[] { SubscriptionList.Singleton.ActiveSubscriptionXML(SubscriptionList.Singleton.ActiveSubscriptions).OuterXml });
		}

		private void CallBack_RefreshImages(CallState state, object args)
		{
			this.controlInvoker.Invoke(
				new MethodCallInvoker(this.CallBack_RefreshImages_Safe),
				new object[] { state, args });
		}

		private void CallBack_RefreshImages_Safe(object[] args)
		{
			CallState state = (CallState)args[0];

			popupNote.SetProgressBarStatus(state.ToString());

			if (state.Equals(CallState.Finished))
			{
				// On Finished, args[1] holds the camera list XML; it replaces the available
				// images, is stamped and saved, and then the menu is rebuilt from it.
				AvailableImages.Singleton.LoadFromXML((string)args[1]);
				AvailableImages.Singleton.LastUpdated = DateTime.Now;
				AvailableImages.Singleton.SaveToFile();

				popupNote.Hide();

				BuildMyCameras();
				UpdateTrial();
			}
			else if (state.Equals(CallState.Error) || state.Equals(CallState.Aborted))
			{
				popupNote.Hide();

				if (state.Equals(CallState.Error))
				{
					ShowError(ErrorCode.CameraLinkRefreshError);
				}
			}
		}

		/// <summary>
		/// While the user is not registered, the trial is watched and its status shown.
		/// </summary>
		private void UpdateTrial()
		{
			if (AvailableImages.Singleton.IsUserRegistered)
			{
				return;
			}

			// When the monitor notifies, TrialExpireMonitor_Notify rebuilds the menu and shows the
			// status.
			TrialExpireMonitor.Instance.Start(new EventHandler(TrialExpireMonitor_Notify));

			ShowTrialStatus();
		}

		private void ShowTrialStatus()
		{
			// The message needs at least two lines split by '\n': the first is the note's title
			// and the second its text, and fewer lines make lines[1] throw
			// IndexOutOfRangeException.
			string status = TrafficEdgeMessage.GetMessage(AvailableImages.Singleton.TrialExpiration > DateTime.Now ?
				MessageCode.RegStatusTrial : MessageCode.RegStatusExpired);
			string[] lines = status.Split('\n');

			popupNote.Popup(lines[0], lines[1], 5);
		}

		private void TrialExpireMonitor_Notify(object sender, EventArgs e)
		{
			this.controlInvoker.Invoke(new MethodCallInvoker(this.TrialExpireMonitor_Notify_Safe), new object[0]);
		}

		private void TrialExpireMonitor_Notify_Safe(object[] args)
		{
			BuildMyCameras();
			ShowTrialStatus();
		}

		private void MenuItemChooser_Click(object sender, EventArgs e)
		{
			OpenChooser(false);
		}

		private void MenuItemHelp_Click(object sender, EventArgs e)
		{
			// Paused as in OpenChooser; Viewer_Activated resumes it once ReturnedFromAbout is set.
			autoRefresher.Pause();

			About about = new About(this);
			about.SetParentReference(this);
			about.ShowHelp();
			about.Show();
		}

		private void MenuItemExit_Click(object sender, EventArgs e)
		{
			// The timer, trial monitor, download and service call are stopped before the state is
			// saved and the application exits.
			autoRefresher.Stop();
			TrialExpireMonitor.Instance.Stop();
			downloadManager.Abort();
			serviceManager.Abort();

			popupNote.ResetProgressBarText();
			popupNote.Show(Config.ApplicationName, "Saving Application State", false);

			SaveApplicationState();

			ApplicationEx.Exit();
		}
	}
}
