/*
 * Shows one screen that switches between a help view and an about/legal view, with the second menu
 * item both triggering the switch and recording which view comes next. The constructor keeps the
 * calling form and registers with ApplicationEx so that PreFilterMessage sees window messages;
 * Dispose unregisters it. When the form loses focus, it asks the ISaveState given through
 * SetParentReference to save application state. Done marks the parent Viewer as returning, shows
 * it again and closes this form, while the arrow keys scroll the auto-scroll area.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MelvoVio.TrafficEdgeBusiness.Data;
using MelvoVio.TrafficEdgeBusiness.UI;
using MelvoVio.TrafficEdge.UI.Data;
using Message = Microsoft.WindowsCE.Forms.Message;
using IMessageFilter = MelvoVio.TrafficEdgeBusiness.UI.IMessageFilter;

namespace MelvoVio.TrafficEdge.UI.Forms
{

	public class About : System.Windows.Forms.Form, IMessageFilter
	{
		private MainMenu mainMenu;
		private MenuItem menuItemHelp;
		private MenuItem menuItemDone;
		private Label labelAbout;
		private Label labelHelpTop;
		private Label labelLegalTop;
		private Label labelLegalBottom;
		private Label labelVersion;
		private PictureBox pictureBoxIcon;
		/// <summary>
		/// Form shown again by Done; left null when the constructor is given null.
		/// </summary>
		private Form parent= null;
		/// <summary>
		/// Set only through SetParentReference, which ignores null, so a later null call keeps the
		/// earlier reference.
		/// </summary>
		private ISaveState iSaveState;

		/// <summary>
		/// Puts back the default cursor once the form has loaded, so any busy cursor still showing
		/// is cleared.
		/// </summary>
		private void About_Load(object sender, EventArgs e)
		{
			Cursor.Current = Cursors.Default;
		}

		/// <summary>
		/// Fills the help label, hides both legal labels and sets the title to "Help". It flips the
		/// menu text to "About", so the next tap returns to the about view.
		/// </summary>
		public void ShowHelp()
		{
			labelHelpTop.Text =Config.ApplicationName + " helps you easily get access to live traffic maps and cameras. \r\n" +
				"Features:\r\n" +
				"- Use \"Update Camera List\" to get the latest image links from our servers.\r\n" +
				"- Use \"Add/Delete Cameras\" to add/remove cameras from the My Cameras.";
			labelHelpTop.Text +=
				"\r\n- When viewing an image, use the numeric keypad (1-9) to jump to different areas within the zoomed image.\r\n" +
				"- Use * to shrink image, # to enlarge image, and 0 to reset image size.";
			labelHelpTop.Visible = true;
			labelLegalTop.Visible = false;
			labelLegalBottom.Visible = false;
			labelAbout.Text = "Help";
			menuItemHelp.Text = "About";
		}

		/// <summary>
		/// Refills both legal labels and shows them, hides the help text, and flips the menu text
		/// to "Help" for the next tap.
		/// </summary>
		public void ShowAbout()
		{
			labelLegalTop.Text = "Copyright © 2007\n" +
				"Northwind Labs.\n" +
				"All rights reserved. Please provide us feedback at support@trafficapp.example or visit us at www.trafficapp.example ";
			labelLegalTop.Visible = true;
			labelLegalBottom.Text =
				"THIS PRODUCT IS PROVIDED “AS IS” WITHOUT WARRANTY OF ANY KIND INCLUDING BUT NOT LIMITED TO, THE IMPLIED WARRANTIES OF TITLE," +
					"NON-INFRINGEMENT, MERCHANTABILITY AND FITNESS FOR A SPECIFIC PURPOSE.";
			labelLegalBottom.Visible = true;
			labelHelpTop.Visible = false;
			labelAbout.Text = "About";
			menuItemHelp.Text = "Help";
		}

		private void MenuItemDone_Click(object sender, EventArgs e)
		{
			// Both menu items are disabled before the parent is shown, so another tap cannot run
			// this again. parent must be a non-null Viewer.
			Menu.MenuItems[0].Enabled = Menu.MenuItems[1].Enabled = false;
			((Viewer)parent).ReturnedFromAbout = true;
			parent.Show();
			
			this.Close();
		}
		public About(Form initParent)
		{
			if (initParent != null)
			{
				parent = initParent;
			}
			InitializeComponent();

			// Registration makes PreFilterMessage see focus loss.
			ApplicationEx.AddMessageHandler(this);
		}

		public bool PreFilterMessage(ref Message m)
		{
			switch ((WindowMessage)m.Msg)
			{
				// SetParentReference must have run before this form loses focus, or iSaveState is
				// unset.
				case WindowMessage.KillFocus:
					iSaveState.SaveApplicationState();
					break;
				// These two messages are matched but take no action.
				case WindowMessage.SwitchActive:
					break;
				case WindowMessage.WinIniChange:
					break;
			}
			// False lets every message continue to normal dispatch.
			return false;
		}

		/// <summary>
		/// Supplies the object whose state is saved on focus loss; it must be called before the
		/// form can lose focus.
		/// </summary>
		public void SetParentReference(ISaveState parent)
		{
			if (parent != null)
			{
				iSaveState = parent;
			}
		}

		protected override void Dispose (bool disposing)
		{
			// A closed form no longer takes messages, nor stays referenced by the handler list.
			ApplicationEx.RemoveMessageHandler(this);
			base.Dispose (disposing);
		}

		/// <summary>
		/// Above 96 DPI, the 44-pixel icon is placed 52 pixels from the right edge; otherwise the
		/// 32-pixel icon is placed 40 pixels in. The version label sits 35 pixels left of the icon,
		/// and the help and legal labels start at the icon's bottom, so the icon must be positioned
		/// first. All three text labels start hidden, so neither view shows until ShowHelp or
		/// ShowAbout runs.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(About));
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.menuItemDone = new System.Windows.Forms.MenuItem();
			this.menuItemHelp = new System.Windows.Forms.MenuItem();
			this.labelAbout = new System.Windows.Forms.Label();
			this.labelLegalTop = new System.Windows.Forms.Label();
			this.labelLegalBottom = new System.Windows.Forms.Label();
			this.pictureBoxIcon = new System.Windows.Forms.PictureBox();
			this.labelHelpTop = new System.Windows.Forms.Label();
			this.labelVersion = new System.Windows.Forms.Label();
			this.SuspendLayout();
			//
			// mainMenu
			//
			this.mainMenu.MenuItems.Add(this.menuItemDone);
			this.mainMenu.MenuItems.Add(this.menuItemHelp);
			//
			// menuItemDone
			//
			this.menuItemDone.Text = "Done";
			this.menuItemDone.Click += new System.EventHandler(this.MenuItemDone_Click);
			//
			// labelAbout
			//
			this.labelAbout.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Left));
			this.labelAbout.Font = new System.Drawing.Font("Nina", 9.0f, System.Drawing.FontStyle.Bold);
			this.labelAbout.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(153)), ((System.Byte)(0)), ((System.Byte)(0)));
			this.labelAbout.Location = new System.Drawing.Point(8, 10);
			this.labelAbout.Size = new System.Drawing.Size(30, 16);
			this.labelAbout.Text = Config.ApplicationName;
			//
			// pictureBoxIcon
			//
			this.pictureBoxIcon.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Right));
			int dpi = DpiHelper.GetDPI;
			if (dpi > 96)
			{
				this.pictureBoxIcon.Image = ((System.Drawing.Image)(resources.GetObject("trafficEdgeIcon44")));
				this.pictureBoxIcon.Location = new System.Drawing.Point(this.ClientRectangle.Width - 52, 2);
				this.pictureBoxIcon.Size = new System.Drawing.Size(44, 44);
			}
			else
			{
				this.pictureBoxIcon.Image = ((System.Drawing.Image)(resources.GetObject("pictureBoxIcon.Image")));
				this.pictureBoxIcon.Location = new System.Drawing.Point(this.ClientRectangle.Width - 40, 2);
				this.pictureBoxIcon.Size = new System.Drawing.Size(32, 32);
			}
			//
			// labelVersion
			//
			this.labelVersion.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Right));
			this.labelVersion.Font = new System.Drawing.Font("Nina", 9.0f, System.Drawing.FontStyle.Bold);
			this.labelVersion.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(156)), ((System.Byte)(0)), ((System.Byte)(0)));
			this.labelVersion.Bounds = new Rectangle(pictureBoxIcon.Left - 35, 10, 32, 18);
			this.labelVersion.Text = FormatBuildDate();
			//
			// labelLegalTop
			//
			this.labelLegalTop.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right));
			this.labelLegalTop.Font = new System.Drawing.Font("Nina", 8.25f, System.Drawing.FontStyle.Regular);
			this.labelLegalTop.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(153)), ((System.Byte)(0)), ((System.Byte)(0)));
			this.labelLegalTop.Bounds = new Rectangle(8, pictureBoxIcon.Bottom, this.ClientRectangle.Width-10, 77);
			this.labelLegalTop.Text = "Copyright © 2007\n" +
				"Northwind Labs.\n" +
				"All rights reserved. Please provide us feedback at support@trafficapp.example or visit us at www.trafficapp.example ";
			this.labelLegalTop.Visible = false;
			//
			// labelLegalBottom
			//
			this.labelLegalBottom.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right));
			this.labelLegalBottom.Font = new System.Drawing.Font("Nina", 7f, System.Drawing.FontStyle.Regular);
			this.labelLegalBottom.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(153)), ((System.Byte)(0)), ((System.Byte)(0)));
			this.labelLegalBottom.Bounds = new Rectangle(8, labelLegalTop.Bottom, this.ClientRectangle.Width - 10, 75);
			this.labelLegalBottom.Visible = false;
			//
			// labelHelpTop
			//
			this.labelHelpTop.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right));
			this.labelHelpTop.Font = new System.Drawing.Font("Nina", 8f, System.Drawing.FontStyle.Regular);
			this.labelHelpTop.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(153)), ((System.Byte)(0)), ((System.Byte)(0)));
			this.labelHelpTop.Bounds = new Rectangle(8, pictureBoxIcon.Bottom, this.ClientRectangle.Width-10, 182);
			this.labelHelpTop.Visible = false;
			//
			// menuItemHelp
			//
			this.menuItemHelp.Text ="Help";
			this.menuItemHelp.Click += new EventHandler(helpMenuItem_Click);
			//
			// About
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(96.0f, 96.0f);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(Screen.PrimaryScreen.WorkingArea.Width, Screen.PrimaryScreen.WorkingArea.Height);
			this.Controls.Add(this.labelAbout);
			this.Controls.Add(this.labelHelpTop);
			this.Controls.Add(this.labelLegalBottom);
			this.Controls.Add(this.labelLegalTop);
			this.Controls.Add(this.labelVersion);
			this.Controls.Add(this.pictureBoxIcon);
			this.Menu = this.mainMenu;
			this.Text = Config.ApplicationName;
			this.KeyDown += new KeyEventHandler(About_KeyDown);
			this.Load += new System.EventHandler(this.About_Load);
			this.ResumeLayout(false);
		}

		private void About_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Up)
			{
				// AutoScrollPosition reads back as negative offsets but is set with positive ones,
				// hence the negation. Each arrow key moves 16 pixels: scrolled 32 down reads
				// (0,-32), and Up sets (0,16).
				this.AutoScrollPosition = new Point(-AutoScrollPosition.X, -AutoScrollPosition.Y-16);
			}
			if (e.KeyCode == Keys.Down)
			{
				this.AutoScrollPosition = new Point(-AutoScrollPosition.X, -AutoScrollPosition.Y+16);
			}
			if (e.KeyCode == Keys.Left)
			{
				this.AutoScrollPosition = new Point(-AutoScrollPosition.X-16, -AutoScrollPosition.Y);
			}
			if (e.KeyCode == Keys.Right)
			{
				this.AutoScrollPosition = new Point(-AutoScrollPosition.X+16, -AutoScrollPosition.Y);
			}
		}

		private static string FormatBuildDate()
		{
			// A non-empty AppVersion wins: "1.2" shows as "v1.2". Otherwise the build date is
			// shown.
			if (!Config.AppVersion.Length.Equals(0))
			{
				return "v" + Config.AppVersion;
			}
			return Config.AppVersionDate.ToShortDateString();
		}

		private void helpMenuItem_Click(object sender, EventArgs e)
		{
			this.AutoScrollPosition = new System.Drawing.Point(0, 0); // Reset scrollbars to top.
			// The menu text doubles as the mode flag. ShowHelp sets it to "About" and ShowAbout to
			// "Help", so these strings must stay in step.
			if (menuItemHelp.Text == "Help")
			{
				ShowHelp();
			}
			else if (menuItemHelp.Text == "About")
			{
				ShowAbout();
			}
		}
	}
}
