/*
 * Runs the whole program end to end through ProgramRun, which loads it into a fresh application
 * domain on each start and drives its forms from the test thread. Each ProgramRun method does its
 * work on the Viewer's UI thread with Invoke. Where the screen changes asynchronously, the method
 * polls with StandIn.WaitUntil. ViewerTests reset the program folder and choose Seattle in the
 * Chooser on first start. They then check My Cameras, the shown pictures, the state saved across a
 * restart, and the zoom and scroll keys.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MelvoVio.TrafficEdge;
using MelvoVio.TrafficEdge.UI.Forms;
using MelvoVio.TrafficEdge.UI.Types;
using MelvoVio.TrafficEdgeBusiness.Data;
using Xunit;

namespace TrafficEdge.Tests
{
	/// <summary>
	/// Runs the program as AppStarter starts it, in an application domain of its own, so that each
	/// start loads its state afresh.
	/// </summary>
	public class ProgramRun : MarshalByRefObject
	{
		/// <summary>
		/// thread runs AppStarter.Main; viewer is set once the Viewer form has a handle.
		/// </summary>
		Thread thread;
		Viewer viewer;
		/// <summary>
		/// The pictures seen, so that PictureId tells them apart; 0 is none.
		/// </summary>
		System.Collections.ArrayList pictures = new System.Collections.ArrayList(new object[] { null });

		public static ProgramRun Start()
		{
			// ApplicationBase is the test output folder, so the new domain finds config.xml and
			// the saved files there. Its static fields, singletons included, start fresh.
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = StandIn.Folder;
			AppDomain domain = AppDomain.CreateDomain("TrafficEdge " + Guid.NewGuid(), null, setup);
			// ProgramRun derives from MarshalByRefObject, so run is a proxy, and every later call
			// on it runs inside the new domain.
			ProgramRun run = (ProgramRun)domain.CreateInstanceAndUnwrap(typeof(ProgramRun).Assembly.FullName, typeof(ProgramRun).FullName);
			run.StartMain();
			return run;
		}

		public void StartMain()
		{
			thread = new Thread(AppStarter.Main);
			thread.Start();
			// Waits until Main has opened the Viewer and created its handle, because Invoke needs
			// the handle.
			StandIn.WaitUntil(delegate { return (viewer = (Viewer)Find(typeof(Viewer))) != null && viewer.IsHandleCreated; });
		}

		static Form Find(Type type)
		{
			for (int i = 0; i < Application.OpenForms.Count; i++)
				if (type.IsInstanceOfType(Application.OpenForms[i]))
					return Application.OpenForms[i];
			return null;
		}

		object OnScreen(Func<object> action)
		{
			// Invoke runs the delegate on the Viewer's thread and returns its result. Every screen
			// read and click goes through here.
			return viewer.Invoke(action);
		}

		/// <summary>
		/// The cities the Chooser offers, once it has them, as "group: city, city".
		/// </summary>
		public string[] ChooserCities()
		{
			string[] cities = null;
			StandIn.WaitUntil(delegate
			{
				return (bool)OnScreen(delegate
				{
					Form chooser = Find(typeof(Chooser));
					// Not ready until the Chooser is open and has groups, and its first menu item,
					// Done, is enabled.
					if (chooser == null || ChooserTree(chooser).Nodes.Count == 0 || !chooser.Menu.MenuItems[0].Enabled)
						return false;
					cities = new string[ChooserTree(chooser).Nodes.Count];
					for (int i = 0; i < cities.Length; i++)
					{
						TreeNode group = ChooserTree(chooser).Nodes[i];
						cities[i] = group.Text + ":";
						foreach (TreeNode city in group.Nodes)
							cities[i] += " " + city.Text;
					}
					return true;
				});
			});
			return cities;
		}

		static ExtendedTreeView ChooserTree(Form chooser)
		{
			foreach (Control control in chooser.Controls)
				if (control is ExtendedTreeView)
					return (ExtendedTreeView)control;
			return null;
		}

		/// <summary>
		/// Opens the city's group and taps the city in the Chooser, then Done.
		/// </summary>
		public void ChooseCity(string name)
		{
			OnScreen(delegate
			{
				Form chooser = Find(typeof(Chooser));
				ExtendedTreeView tree = ChooserTree(chooser);
				foreach (TreeNode group in tree.Nodes)
					foreach (TreeNode city in group.Nodes)
						if (city.Text == name)
						{
							group.Expand();
							// TreeView.OnNodeMouseClick is not public, so reflection raises a left
							// click on the city node.
							typeof(TreeView).GetMethod("OnNodeMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
								.Invoke(tree, new object[] { new TreeNodeMouseClickEventArgs(city, MouseButtons.Left, 1, 0, 0) });
						}
				chooser.Menu.MenuItems[0].PerformClick();
				return null;
			});
			// Done closes the Chooser, and the wait ends once no Chooser is open.
			StandIn.WaitUntil(delegate { return (bool)OnScreen(delegate { return Find(typeof(Chooser)) == null; }); });
		}

		MenuItem MyCameras
		{
			// My Cameras is the first entry under the Viewer's second top-level menu.
			get { return viewer.Menu.MenuItems[1].MenuItems[0]; }
		}

		/// <summary>
		/// My Cameras as "city/group/camera" paths.
		/// </summary>
		public string MyCamerasText()
		{
			return (string)OnScreen(delegate { return Paths(MyCameras, ""); });
		}

		static string Paths(MenuItem menu, string prefix)
		{
			string text = "";
			foreach (MenuItem item in menu.MenuItems)
				text += item.MenuItems.Count > 0 ? Paths(item, prefix + item.Text + "/") : prefix + item.Text + ";";
			return text;
		}

		public void ChooseCamera(string path)
		{
			OnScreen(delegate
			{
				MenuItem item = MyCameras;
				// Each path part moves to the matching child of the current item. A part with no
				// match leaves item where it was, and the item reached at the end is clicked.
				foreach (string name in path.Split('/'))
					foreach (MenuItem child in item.MenuItems)
						if (child.Text == name)
						{
							item = child;
							break;
						}
				item.PerformClick();
				return null;
			});
		}

		PictureBox Picture
		{
			get { return (PictureBox)PicturePanel.Controls[0]; }
		}

		Panel PicturePanel
		{
			get
			{
				// The picture panel is the first Viewer control whose first child is a PictureBox.
				foreach (Control control in viewer.Controls)
					if (control.Controls.Count > 0 && control.Controls[0] is PictureBox)
						return (Panel)control;
				return null;
			}
		}

		/// <summary>
		/// Waits for a picture other than the one shown before, and returns the window's title and
		/// the picture's size.
		/// </summary>
		public string ShownCamera(int previousPicture)
		{
			StandIn.WaitUntil(delegate
			{
				// pictures[previousPicture] is the image recorded under that id. Id 0 is null, so
				// ShownCamera(0) accepts any picture.
				return (bool)OnScreen(delegate { return Picture.Image != null && Picture.Image != pictures[previousPicture]; });
			});
			return (string)OnScreen(delegate { return viewer.Text + " " + Picture.Image.Width + "x" + Picture.Image.Height; });
		}

		public int PictureId()
		{
			return (int)OnScreen(delegate
			{
				// Each new Image object is added once, so the same picture keeps its id across
				// calls.
				if (!pictures.Contains(Picture.Image))
					pictures.Add(Picture.Image);
				return pictures.IndexOf(Picture.Image);
			});
		}

		/// <summary>
		/// Presses a key, and returns the picture's size and the place in it that is in view.
		/// </summary>
		public int[] Press(char key)
		{
			return (int[])OnScreen(delegate
			{
				// OnKeyPress is not public, so reflection delivers the key as if it were typed.
				typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(viewer, new object[] { new KeyPressEventArgs(key) });
				Point scroll = PicturePanel.AutoScrollPosition;
				// AutoScrollPosition is negative when scrolled, so it is negated to give the
				// offset in view.
				return new int[] { Picture.Width, Picture.Height, -scroll.X, -scroll.Y };
			});
		}

		public Size ViewSize()
		{
			return (Size)OnScreen(delegate { return PicturePanel.ClientSize; });
		}

		/// <summary>
		/// Opens Help and closes it with Done.
		/// </summary>
		public void OpenAndCloseHelp()
		{
			OnScreen(delegate
			{
				viewer.Menu.MenuItems[1].MenuItems[4].PerformClick();
				Find(typeof(About)).Menu.MenuItems[0].PerformClick();
				return null;
			});
			StandIn.WaitUntil(delegate { return (bool)OnScreen(delegate { return Find(typeof(About)) == null; }); });
		}

		/// <summary>
		/// How many window message handlers ApplicationEx holds.
		/// </summary>
		public int MessageHandlers()
		{
			// messageHandlers is a private static list in ApplicationEx, read by reflection in the
			// program's domain.
			return ((System.Collections.ArrayList)typeof(MelvoVio.TrafficEdgeBusiness.UI.ApplicationEx)
				.GetField("messageHandlers", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Count;
		}

		public bool Exit()
		{
			OnScreen(delegate
			{
				// The sixth item of the same menu exits. Join returning true shows Main ended
				// within 30 seconds.
				viewer.Menu.MenuItems[1].MenuItems[5].PerformClick();
				return null;
			});
			return thread.Join(30000);
		}
	}

	public class ViewerTests
	{
		static ProgramRun StartAsNewUser()
		{
			// ResetProgramFolder points config.xml at the local server and deletes the saved
			// state, so the program starts as for a new user and opens the Chooser.
			StandIn.ResetProgramFolder();
			ProgramRun run = ProgramRun.Start();
			Assert.Equal(new string[] { "Washington: Seattle Tacoma", "Oregon: Portland" }, run.ChooserCities());
			run.ChooseCity("Seattle");
			return run;
		}

		[Fact]
		public void FirstStartChoosesCitiesFromTheServiceAndFillsMyCameras()
		{
			ProgramRun run = StartAsNewUser();
			Assert.Equal("Seattle/I-5/I-5 at Mercer St;Seattle/I-5/I-5 at NE 45th St;Seattle/SR 520/SR 520 at Montlake Blvd;",
				run.MyCamerasText());
			Assert.Equal("I-5 at Mercer St 320x240", run.ShownCamera(0));

			// Closed, the Chooser and Help hold no message handler.
			Assert.Equal(0, run.MessageHandlers());
			run.OpenAndCloseHelp();
			Assert.Equal(0, run.MessageHandlers());
			Assert.True(run.Exit());
		}

		[Fact]
		public void CameraChosenFromMyCamerasIsDownloadedAndShown()
		{
			ProgramRun run = StartAsNewUser();
			int first = 0;
			// PictureId stays 0 until a picture is shown. Its id lets ShownCamera wait for a
			// different picture.
			StandIn.WaitUntil(delegate { return (first = run.PictureId()) != 0; });
			run.ChooseCamera("Seattle/SR 520/SR 520 at Montlake Blvd");
			Assert.Equal("SR 520 at Montlake Blvd 320x240", run.ShownCamera(first));
			Assert.True(run.Exit());
		}

		[Fact]
		public void ExitSavesWhatTheNextStartShows()
		{
			ProgramRun run = StartAsNewUser();
			run.ChooseCamera("Seattle/I-5/I-5 at NE 45th St");
			StandIn.WaitUntil(delegate { return run.ShownCamera(0).StartsWith("I-5 at NE 45th St"); });
			run.Press('#');
			Assert.True(run.Exit());

			// A second start in a fresh domain, without resetting the folder, can show only what
			// the first run saved on Exit.
			ProgramRun next = ProgramRun.Start();
			Assert.Equal("I-5 at NE 45th St 320x240", next.ShownCamera(0));
			Assert.Equal("Seattle/I-5/I-5 at Mercer St;Seattle/I-5/I-5 at NE 45th St;Seattle/SR 520/SR 520 at Montlake Blvd;",
				next.MyCamerasText());
			Assert.True(next.Press('3')[0] > next.ViewSize().Width);
			Assert.True(next.Exit());
		}

		[Fact]
		public void KeysZoomThePictureAndJumpToItsAreas()
		{
			ProgramRun run = StartAsNewUser();
			run.ShownCamera(0);
			Size view = run.ViewSize();
			// '0' fits the picture to the view: neither side exceeds it, and at least one side
			// reaches it within a pixel.
			int[] fitted = run.Press('0');
			Assert.True(fitted[0] <= view.Width && fitted[1] <= view.Height && (fitted[0] >= view.Width - 1 || fitted[1] >= view.Height - 1));
			// Each '#' makes the picture wider. After four presses it scrolls both ways, as the
			// '9' check shows.
			int[] enlarged = run.Press('#');
			Assert.True(enlarged[0] > fitted[0]);
			Assert.True(run.Press('#')[0] > enlarged[0]);
			run.Press('#');
			run.Press('#');

			int[] bottomRight = run.Press('9');
			Assert.True(bottomRight[2] > 0 && bottomRight[3] > 0);
			// '9' gives the largest offsets, the bottom-right. '5' gives half of each, the centre.
			// '7' keeps the vertical offset with zero horizontal, the bottom-left. The picture
			// size stays the same throughout.
			Assert.Equal(new int[] { bottomRight[0], bottomRight[1], bottomRight[2] / 2, bottomRight[3] / 2 }, run.Press('5'));
			Assert.Equal(new int[] { bottomRight[0], bottomRight[1], 0, bottomRight[3] }, run.Press('7'));

			// Three '*' presses undo three of the four '#' presses, which returns the width to its
			// value after the first '#'.
			run.Press('*');
			run.Press('*');
			Assert.Equal(enlarged[0], run.Press('*')[0]);
			Assert.Equal(fitted[0], run.Press('0')[0]);
			Assert.True(run.Exit());
		}
	}
}
