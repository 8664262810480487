/*
 * Shows a two-level tree of subscription groups and their cities with check images, so the user
 * can choose cities, and then asks a service to refresh camera images for that choice. On load it
 * builds the tree from the subscription singleton, or first downloads the city list if nothing is
 * active. Clicks and Enter toggle child nodes, and each parent keeps its checked-child count in
 * Tag, which picks its full, partial or empty image. The left menu item's text ("Done", "Cancel"
 * or "Retry") decides what its click does, and leftMenuText holds the text to restore after a
 * call. Service results come back through controlInvoker into the _Safe callbacks, which update
 * the popup, menu and tree, and on a finished image refresh store the choice, save state and
 * return to the parent form.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;

using Microsoft.WindowsCE.Forms;

using MelvoVio.TrafficEdgeBusiness.UI;
using MelvoVio.TrafficEdgeBusiness.Data;
using MelvoVio.TrafficEdgeBusiness.Data.Types;
using MelvoVio.TrafficEdge.UI.Data;
using MelvoVio.TrafficEdge.UI.Types;

namespace MelvoVio.TrafficEdge.UI.Forms
{
	/// <summary>
	/// Registered as a message filter in the constructor and removed again in Dispose.
	/// </summary>
	public class Chooser : System.Windows.Forms.Form, MelvoVio.TrafficEdgeBusiness.UI.IMessageFilter
	{
		private System.Windows.Forms.Form formParent = null;
		private System.Windows.Forms.ImageList imageList;
		/// <summary>
		/// Indices into imageList, matching the order the Checked, UnChecked and PartChecked images
		/// are added in InitializeComponent.
		/// </summary>
		private const int CHECKON = 0;
		private const int CHECKOFF = 1;
		private const int CHECKPART = 2;
		private bool newUser = false;
		private ExtendedTreeView treeView;
		/// <summary>
		/// Loaded from the singleton on the first build, then replaced by SaveListState with the
		/// checked child texts; written back to the singleton only when an image refresh finishes.
		/// </summary>
		private System.Collections.ArrayList activeSubscriptions = null;
		private MelvoVio.TrafficEdge.UI.Data.ServiceManager serviceManager = null;
		private MelvoVio.TrafficEdge.UI.Types.PopupNote popupNote = null;
		private System.EventHandler callWhenClosed = null;
		private MelvoVio.TrafficEdgeBusiness.UI.ISaveState iSaveState = null;
		private MelvoVio.TrafficEdge.UI.Data.ControlInvoker controlInvoker = null;
		/// <summary>
		/// Text of the left menu item saved before it is switched to "Cancel", restored when a
		/// service call ends.
		/// </summary>
		private string leftMenuText = null;
		/// <summary>
		/// Set only when the city-list refresh came from the menu item, so that an abort returns
		/// the left item to "Done" instead of "Retry".
		/// </summary>
		private bool refreshCityList = false;
		/// <summary>
		/// Which service call is running, so that an abort in MenuItemLeft_Click goes to the
		/// matching callback.
		/// </summary>
		private MelvoVio.TrafficEdge.UI.Data.CallType lastCallType;

		/// <summary>
		/// Both parentForm and callWhenClosed must be non-null, otherwise no field is set and no
		/// controls are built. The fields are set before InitializeComponent because it reads
		/// formParent and newUser.
		/// </summary>
		public Chooser(System.Windows.Forms.Form parentForm, bool newUser, System.EventHandler callWhenClosed)
		{
			if (parentForm != null && callWhenClosed != null)
			{
				this.formParent = parentForm;
				this.newUser = newUser;
				this.callWhenClosed = callWhenClosed;

				InitializeComponent();

				ApplicationEx.AddMessageHandler(this);

				// The wait cursor stays until Chooser_Load or a service callback sets it back to
				// the default.
				System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
			}
		}

		/// <summary>
		/// Builds the menu, tree and image list. The left item starts as "Done". The right item
		/// holds "Refresh City List" and "Cancel" for an existing user, and only "Exit" for a new
		/// user. The tree stays hidden until it is filled.
		/// </summary>
		private void InitializeComponent()
		{
			ResourceManager resManager = new ResourceManager(typeof(Chooser));

			imageList = new System.Windows.Forms.ImageList();
			treeView = new ExtendedTreeView();

			MainMenu menu = new MainMenu();
			MenuItem menuItemLeft = new MenuItem();
			MenuItem menuItemRight = new MenuItem();

			menuItemLeft.Text = "Done";
			menuItemLeft.Enabled = true;
			menuItemLeft.Click += new EventHandler(this.MenuItemLeft_Click);

			menu.MenuItems.Add(menuItemLeft);

			menuItemRight.Text = "Menu";

			menu.MenuItems.Add(menuItemRight);

			if (!this.newUser)
			{
				MenuItem menuItemUpdate = new MenuItem();
				MenuItem menuItemCancel = new MenuItem();

				menuItemUpdate.Text = "Refresh City List";
				menuItemUpdate.Click += new EventHandler(MenuItemUpdateList_Click);

				menuItemCancel.Text = "Cancel";
				menuItemCancel.Click += new EventHandler(MenuItemCancel_Click);

				menuItemRight.MenuItems.Add(menuItemUpdate);
				menuItemRight.MenuItems.Add(menuItemCancel);
			}
			else
			{
				MenuItem menuItemExit = new MenuItem();

				menuItemExit.Text = "Exit";
				menuItemExit.Click += new EventHandler(MenuItemExit_Click);

				menuItemRight.MenuItems.Add(menuItemExit);
			}

			this.Menu = menu;

			treeView.Dock = System.Windows.Forms.DockStyle.Fill;

			treeView.Bounds = new System.Drawing.Rectangle(-1, -1, formParent.ClientRectangle.Width + 1, formParent.ClientRectangle.Height + 3);
			treeView.ImageList = imageList;
			treeView.Visible = false;
			treeView.ShowLines = true;
			treeView.ShowPlusMinus = true;
			treeView.ShowRootLines = true;

			treeView.NodeMouseClick += new TreeNodeMouseClickEventHandler(treeView_NodeMouseClick);

			treeView.KeyPress += new KeyPressEventHandler(TreeView_KeyPress);

			this.Controls.Add(treeView);

			imageList.Images.Add(((Image)(resManager.GetObject("Checked"))));
			imageList.Images.Add(((Image)(resManager.GetObject("UnChecked"))));
			imageList.Images.Add(((Image)(resManager.GetObject("PartChecked"))));
			imageList.ImageSize = new System.Drawing.Size(12, 12);
			
			this.Text = MelvoVio.TrafficEdgeBusiness.Data.Config.ApplicationName;
			this.Load += new EventHandler(Chooser_Load);

			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size(Screen.PrimaryScreen.WorkingArea.Width, Screen.PrimaryScreen.WorkingArea.Height);
			this.AutoScroll = true;

			this.serviceManager = new ServiceManager();

			popupNote = new PopupNote(this, "Done");
			controlInvoker = new ControlInvoker(this);
		}
		
		/// <summary>
		/// Root nodes are only selected. A child is toggled and its parent's count in Tag moves by
		/// one. For example, in a group of 3 with 2 checked, checking the third gives 3, which
		/// equals Nodes.Count and gives CHECKON; unchecking it again gives 2, which gives
		/// CHECKPART.
		/// </summary>
		private void treeView_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
		{
			treeView.SelectedNode = e.Node;

			if (treeView.SelectedNode.Parent == null)
			{
				return;
			}

			treeView.SelectedNode.Checked = !treeView.SelectedNode.Checked;

			// The unboxing cast needs every parent's Tag to hold the int set in BuildTreeView.
			int checkedCount = (int)treeView.SelectedNode.Parent.Tag + (treeView.SelectedNode.Checked ? 1 : -1);
			treeView.SelectedNode.Parent.Tag = checkedCount;

			if (checkedCount == treeView.SelectedNode.Parent.Nodes.Count)
			{
				treeView.SelectedNode.Parent.SelectedImageIndex = 
					treeView.SelectedNode.Parent.ImageIndex = CHECKON;
			}
			else
			{
				if (checkedCount > 0)
				{
					treeView.SelectedNode.Parent.SelectedImageIndex = 
						treeView.SelectedNode.Parent.ImageIndex = CHECKPART;
				}
				else
				{
					treeView.SelectedNode.Parent.SelectedImageIndex = 
						treeView.SelectedNode.Parent.ImageIndex = CHECKOFF;
				}
			}

			treeView.SelectedNode.SelectedImageIndex = 
				treeView.SelectedNode.ImageIndex = treeView.SelectedNode.Checked ? CHECKON : CHECKOFF;
		}

		/// <summary>
		/// Returns false for every message, so normal processing goes on. An end-of-session query
		/// saves state through iSaveState, and WM_COMMAND is passed through untouched.
		/// </summary>
		public bool PreFilterMessage(ref Microsoft.WindowsCE.Forms.Message m)
		{
			switch ((WindowMessage)m.Msg)
			{
				case WindowMessage.WM_QUERYENDSESSION:
				{
					// Needs SetParentReference to have supplied the target first.
					iSaveState.SaveApplicationState();
					break;
				}
				case WindowMessage.WM_COMMAND:
				{
					break;
				}
			}

			return false;
		}

		/// <summary>
		/// A null argument is ignored and any earlier reference is kept.
		/// </summary>
		public void SetParentReference(ISaveState parent)
		{
			if (parent != null)
			{
				this.iSaveState = parent;
			}
		}

		protected override void Dispose( bool disposing )
		{
			Debug.WriteLine(String.Format("{0}: Chooser.Dispose()", DateTime.Now));

			Debug.Flush();

			// A closed form no longer takes messages, nor stays referenced by the handler list.
			ApplicationEx.RemoveMessageHandler(this);

			base.Dispose( disposing );
		}

		/// <summary>
		/// Rebuilds the whole tree from AvailableSubscriptions, checking each child whose name is
		/// in activeSubscriptions. KeyPress is detached for the rebuild and attached again
		/// afterwards, and the enabled state is restored as it was.
		/// </summary>
		private void BuildTreeView()
		{
			bool oldState = treeView.Enabled;
			treeView.Enabled = false;

			treeView.KeyPress -= new KeyPressEventHandler(TreeView_KeyPress);

			treeView.BeginUpdate();

			// Filled only on the first build. Later builds keep what SaveListState collected, so
			// checks survive a city-list refresh.
			if (activeSubscriptions == null)
			{
				activeSubscriptions = MelvoVio.TrafficEdgeBusiness.Data.SubscriptionList.Singleton.ActiveSubscriptions;
			}

			treeView.Nodes.Clear();

			TreeNode selectedNode = null;

			foreach (SubscriptionGroup sg in MelvoVio.TrafficEdgeBusiness.Data.SubscriptionList.Singleton.AvailableSubscriptions)
			{
				TreeNode treeNodeParent = new TreeNode(sg.Name);

				treeView.Nodes.Add(treeNodeParent);

				bool selected = false;

				int checkedCount = 0;

				foreach (string currentSubscription in sg.Subscriptions)
				{
					TreeNode treeNode = new TreeNode(currentSubscription);

					treeNodeParent.Nodes.Add(treeNode);

					if (activeSubscriptions.Contains(currentSubscription))
					{
						treeNode.Checked = true;
						treeNode.SelectedImageIndex = treeNode.ImageIndex = CHECKON;
						checkedCount++;
					}
					else
					{
						treeNode.Checked = false;
						treeNode.SelectedImageIndex = treeNode.ImageIndex = CHECKOFF;
					}
					
					selected |= treeNode.Checked;

					// LastSelectedTreeItem is compared with each child and then with the group
					// name. A group-name match is assigned after its children, so it wins within
					// that group, and a later match replaces an earlier one. An empty value
					// matches nothing.
					if (!MelvoVio.TrafficEdgeBusiness.Data.SubscriptionList.Singleton.LastSelectedTreeItem.Length.Equals(0) 
						&& MelvoVio.TrafficEdgeBusiness.Data.SubscriptionList.Singleton.LastSelectedTreeItem.Equals(currentSubscription))
					{
						selectedNode = treeNode;
					}
				}

				// Seeds the count that the click and Enter handlers adjust. For example, a group
				// of 4 with 0 checked gets CHECKOFF, with 4 checked gets CHECKON, and with 1 to 3
				// checked gets CHECKPART.
				treeNodeParent.Tag = checkedCount;

				if (checkedCount == treeNodeParent.Nodes.Count)
				{
					treeNodeParent.SelectedImageIndex = 
						treeNodeParent.ImageIndex = CHECKON;
				}
				else
				{
					if (checkedCount > 0)
					{
						treeNodeParent.SelectedImageIndex = 
							treeNodeParent.ImageIndex = CHECKPART;
					}
					else
					{
						treeNodeParent.SelectedImageIndex = 
							treeNodeParent.ImageIndex = CHECKOFF;
					}
				}

				if (!MelvoVio.TrafficEdgeBusiness.Data.SubscriptionList.Singleton.LastSelectedTreeItem.Length.Equals(0) 
					&& MelvoVio.TrafficEdgeBusiness.Data.SubscriptionList.Singleton.LastSelectedTreeItem.Equals(sg.Name))
				{
					selectedNode = treeNodeParent;
				}
			}

			// With no remembered item found, the first group is selected. An empty tree leaves the
			// selection null.
			if (selectedNode == null && treeView.Nodes.Count > 0)
			{
				selectedNode = treeView.Nodes[0];
			}

			treeView.EndUpdate();

			treeView.Enabled = oldState;

			treeView.KeyPress += new KeyPressEventHandler(TreeView_KeyPress);
			// The handlers an earlier rebuild added are taken off first, so each is added once.
			treeView.AfterExpand -= new TreeViewEventHandler(TreeView_AfterExpand);
			treeView.AfterCollapse -= new TreeViewEventHandler(TreeView_AfterCollapse);
			treeView.AfterExpand += new TreeViewEventHandler(TreeView_AfterExpand);
			treeView.AfterCollapse += new TreeViewEventHandler(TreeView_AfterCollapse);

			// The selection is set after EndUpdate and after the handlers are attached again.
			treeView.SelectedNode = selectedNode;
		}

		/// <summary>
		/// Collects the checked child texts in tree order and remembers the selected node. When
		/// Done is clicked with a child selected, its group name is stored instead of the child's
		/// own text. This expects SelectedNode to be set whenever nodes exist, as BuildTreeView
		/// does.
		/// </summary>
		private void SaveListState(bool doneClicked)
		{
			activeSubscriptions = new ArrayList();

			foreach (TreeNode treeNodeParent in treeView.Nodes)
			{
				foreach (TreeNode treeNode in treeNodeParent.Nodes)
				{
					if (treeNode.Checked)
					{
						activeSubscriptions.Add(treeNode.Text);
					}
				}
			}

			if (treeView.Nodes.Count > 0)
			{
				if (treeView.SelectedNode.Parent != null && doneClicked)
				{
					MelvoVio.TrafficEdgeBusiness.Data.SubscriptionList.Singleton.LastSelectedTreeItem = treeView.SelectedNode.Parent.Text;
				}
				else
				{
					MelvoVio.TrafficEdgeBusiness.Data.SubscriptionList.Singleton.LastSelectedTreeItem = treeView.SelectedNode.Text;
				}
			}
		}

		/// <summary>
		/// Toggles the selected child and updates its parent's count and image the same way as
		/// treeView_NodeMouseClick. A root node is expanded or collapsed only when both flags are
		/// false. The one caller here passes (false, true), so root nodes are left alone.
		/// </summary>
		private void UpdateLeftMenu(bool afterSelectEvent, bool afterKeyPressEvent)
		{
			if (treeView.SelectedNode != null)
			{
				if (treeView.SelectedNode.Parent != null)
				{
					if (!afterSelectEvent)
					{
						treeView.SelectedNode.Checked = !treeView.SelectedNode.Checked;

						int checkedCount = (int)treeView.SelectedNode.Parent.Tag + (treeView.SelectedNode.Checked ? 1 : -1);
						treeView.SelectedNode.Parent.Tag = checkedCount;

						if (checkedCount == treeView.SelectedNode.Parent.Nodes.Count)
						{
							treeView.SelectedNode.Parent.SelectedImageIndex = 
								treeView.SelectedNode.Parent.ImageIndex = CHECKON;
						}
						else
						{
							if (checkedCount > 0)
							{
								treeView.SelectedNode.Parent.SelectedImageIndex = 
									treeView.SelectedNode.Parent.ImageIndex = CHECKPART;
							}
							else
							{
								treeView.SelectedNode.Parent.SelectedImageIndex = 
									treeView.SelectedNode.Parent.ImageIndex = CHECKOFF;
							}
						}
					}
					
					treeView.SelectedNode.SelectedImageIndex = 
						treeView.SelectedNode.ImageIndex = treeView.SelectedNode.Checked ? CHECKON : CHECKOFF;
				}
				else if (!afterKeyPressEvent && !afterSelectEvent)
				{
					if (treeView.SelectedNode.IsExpanded)
					{
						treeView.SelectedNode.Collapse();
					}
					else
					{
						treeView.SelectedNode.Expand();
					}
				}
			}
		}
		
		/// <summary>
		/// Both menu items are disabled while the tree is built. With no active subscriptions, the
		/// city list is downloaded first instead.
		/// </summary>
		private void Chooser_Load(object sender, EventArgs e)
		{
			if (SubscriptionList.Singleton.ActiveSubscriptions.Count > 0)
			{
				Menu.MenuItems[0].Enabled = Menu.MenuItems[1].Enabled = false;

				treeView.Visible = true;
				BuildTreeView();

				Menu.MenuItems[0].Enabled = Menu.MenuItems[1].Enabled = true;

				treeView.Focus();

				System.Windows.Forms.Cursor.Current = Cursors.Default;
			}
			else
			{
				// Null arguments leave refreshCityList false, so an abort here leads to "Retry".
				MenuItemUpdateList_Click(null, null);
			}
		}

		/// <summary>
		/// The action depends on the service state and the left item's text. While a call runs the
		/// item reads "Cancel": the call is aborted and an Aborted state is fed straight into the
		/// safe callback chosen by lastCallType.
		/// </summary>
		private void MenuItemLeft_Click(object sender, EventArgs e)
		{
			if (serviceManager.IsRunning)
			{
				serviceManager.Abort();

				switch (this.lastCallType)
				{
					case CallType.RefreshSubscriptions:
					{
						this.CallBack_RefreshSubscriptions_Safe(new object[] {CallState.Aborted});
						break;
					}
					case CallType.RefreshImages:
					{
						this.CallBack_RefreshImageLinks_Safe(new object[] {CallState.Aborted});

						break;
					}
				}
			}
			else if (Menu.MenuItems[0].Text.Equals("Done"))
			{
				SaveListState(true);

				// An empty choice is refused and the form stays open.
				if (activeSubscriptions.Count.Equals(0))
				{
					MessageBox.Show("You must select at least one city before proceeding.", 
						Config.ApplicationName, 
						MessageBoxButtons.OK,
						MessageBoxIcon.Exclamation,
						MessageBoxDefaultButton.Button1);

					return;
				}

				// The new list is compared by count and then by membership. For example, if the
				// old list is {A,B}, the new list {B,A} counts as unchanged, while {A,C} counts as
				// changed because C is missing from the old list.
				activeSubscriptions.Sort();

				bool listChanged = true;

				if (activeSubscriptions.Count.Equals(SubscriptionList.Singleton.ActiveSubscriptions.Count))
				{
					listChanged = false;

					foreach (string s in activeSubscriptions)
					{
						if (!SubscriptionList.Singleton.ActiveSubscriptions.Contains(s))
						{
							listChanged = true;

							break;
						}
					}
				}

				// If nothing changed and images already exist, the form closes through the cancel
				// path; otherwise an image refresh starts.
				if (!(listChanged || AvailableImages.Singleton.Available.FindAllImages().Count.Equals(0)))
				{
					this.MenuItemCancel_Click(null, null);
				}
				else
				{
					System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;

					this.treeView.Enabled = false;

					Menu.MenuItems[0].Enabled = Menu.MenuItems[1].Enabled = false;
					this.leftMenuText = Menu.MenuItems[0].Text;
					Menu.MenuItems[0].Text = "Cancel";

					string update = "Last updated: n/a";

					if (AvailableImages.Singleton.LastUpdated > DateTime.MinValue)
					{
						update = "Last updated: " + AvailableImages.Singleton.LastUpdated.ToShortDateString();
						
						if (AvailableImages.Singleton.LastUpdated.ToString() == DateTime.MinValue.ToString())
						{
							update = "Last updated: n/a";
						}
					}

					popupNote.Show("Updating My Cameras", update, true);

					this.lastCallType = CallType.RefreshImages;
					
					// Sends the XML of the new selection, which is not yet stored in the
					// singleton.
					serviceManager.BeginInvoke(CallType.RefreshImages, 
						new ServiceManagerStateChangeEventHandler(this.CallBack_RefreshImages), 
						new object[] { SubscriptionList.Singleton.ActiveSubscriptionXML(this.activeSubscriptions).OuterXml });
				}
			}
			else if (Menu.MenuItems[0].Text.Equals("Retry"))
			{
				// "Retry" downloads the city list again with null arguments, so refreshCityList is
				// not set.
				Menu.MenuItems[0].Enabled = false;

				ApplicationEx.DoEvents();

				MenuItemUpdateList_Click(null, null);
			}
		}

		/// <summary>
		/// Locks the tree and menus, turns the left item into "Cancel" and starts the city-list
		/// download. SaveListState(false) captures the current checks and selection so the rebuild
		/// after the download can restore them.
		/// </summary>
		private void MenuItemUpdateList_Click(object sender, EventArgs e)
		{
			this.treeView.Enabled = false;

			Menu.MenuItems[0].Enabled = Menu.MenuItems[1].Enabled = false;
			this.leftMenuText = Menu.MenuItems[0].Text;
			Menu.MenuItems[0].Text = "Cancel";
			
			System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;

			ApplicationEx.DoEvents();

			SaveListState(false);

			if (this.newUser)
			{
				popupNote.Show("Welcome to " + Config.ApplicationName, "Retrieving city list", true);
			}
			else
			{
				string update = string.Empty;

				if (SubscriptionList.Singleton.LastUpdated > DateTime.MinValue)
				{
					update = "Last updated: " + SubscriptionList.Singleton.LastUpdated.ToShortDateString();
				}
				else
				{
					update = "Last updated: n/a";
				}

				popupNote.Show("Retrieving city list", update, true);
			}

			// Only the menu item click passes non-null arguments; Chooser_Load and "Retry" pass
			// nulls.
			if (sender != null && e != null)
			{
				this.refreshCityList = true;
			}

			this.lastCallType = CallType.RefreshSubscriptions;

			serviceManager.BeginInvoke(CallType.RefreshSubscriptions,
				new ServiceManagerStateChangeEventHandler(this.CallBack_RefreshSubscriptions),
				new object[0]);
		}

		private void MenuItemCancel_Click(object sender, EventArgs e)
		{
			System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;

			Menu.MenuItems[0].Enabled = Menu.MenuItems[1].Enabled = false;

			((ISaveState)this.formParent).ReturnedFromChooser = true;

			// The parent is cast to ISaveState just above, so it must implement that interface.
			// The checks are not stored on this path.
			this.formParent.Show();

			this.Close();

			System.Windows.Forms.Cursor.Current = Cursors.Default;

			GC.Collect();
		}

		/// <summary>
		/// Saves the application state through the parent form and then exits the whole
		/// application.
		/// </summary>
		private void MenuItemExit_Click(object sender, EventArgs e)
		{
			Menu.MenuItems[0].Enabled = Menu.MenuItems[1].Enabled = false;

			popupNote.ResetProgressBarText();

			popupNote.Show(Config.ApplicationName, "Saving Application State", false);

			ApplicationEx.DoEvents();

			((ISaveState)this.formParent).SaveApplicationState();

			ApplicationEx.Exit();
		}
	
		private void TreeView_AfterExpand(object sender, TreeViewEventArgs e)
		{
			/*
				Setting SelectedNode to (e.Node) will keep the
				current node's text color to stay highlighted.

				In native code you must use TreeView_SelectItem(), but
				here we use the SelectedNode property in Chooser; this
				way .NET CE will take care of the redraw instead of
				us issuing the message.
			*/
			treeView.SelectedNode = e.Node;
		}

		private void TreeView_AfterCollapse(object sender, TreeViewEventArgs e)
		{
			/*
				Setting SelectedNode to (e.Node) will keep the
				current node's text color to stay highlighted.

				In native code you must use TreeView_SelectItem(), but
				here we use the SelectedNode property in Chooser; this
				way .NET CE will take care of the redraw instead of
				us issuing the message.
			*/
			treeView.SelectedNode = e.Node;
		}

		/// <summary>
		/// e.Handled is set for every character, so the tree does no default key handling of its
		/// own. Enter is ignored while a call is in progress.
		/// </summary>
		private void TreeView_KeyPress(object sender, KeyPressEventArgs e)
		{
			/*
				This routine provides the select/deselect
				feature for keyboard users when the enter key
				is pressed, depending on the selected node
				and the state of the Done/Menu item.
			*/
			if (e.KeyChar == (char)Keys.Enter && Menu.MenuItems[0].Enabled && !Menu.MenuItems[0].Text.Equals("Cancel"))
			{
				UpdateLeftMenu(false, true);
			}

			e.Handled = true;
		}
		
		/// <summary>
		/// Forwards the state and the result to the _Safe method through controlInvoker, packed as
		/// state followed by result.
		/// </summary>
		private void CallBack_RefreshSubscriptions(MelvoVio.TrafficEdge.UI.Data.CallState callState, object args)
		{
			this.controlInvoker.Invoke(
				new MethodCallInvoker(this.CallBack_RefreshSubscriptions_Safe), 
				new object[] {callState, args});
		}

		/// <summary>
		/// args[0] is the state and args[1] the city-list XML when Finished. MenuItemLeft_Click
		/// passes only the Aborted state, and that branch never reads args[1].
		/// </summary>
		private void CallBack_RefreshSubscriptions_Safe(object[] args)
		{
			CallState state = (CallState)args[0];
			
			popupNote.SetProgressBarStatus(state.ToString());

			switch (state)
			{
				case CallState.Connecting:
				{
					// Re-enables the left item, which reads "Cancel" while the call runs.
					Menu.MenuItems[0].Enabled = true;//resume Cancel item

					break;
				}
				case CallState.Connected:
				{
					break;
				}
				case CallState.Finished:
				case CallState.Error:
				case CallState.Aborted:
				{
					Menu.MenuItems[0].Enabled = false;

					// Restores the text saved before the call started.
					Menu.MenuItems[0].Text = this.leftMenuText;

					ApplicationEx.DoEvents();

					if (state.Equals(CallState.Finished))
					{
						// After loading the list, the rebuild re-applies the checks that
						// SaveListState collected.
						SubscriptionList.Singleton.LoadFromXML((string)args[1]);
						SubscriptionList.Singleton.LastUpdated = DateTime.Now;

						Menu.MenuItems[0].Text = "Done";

						BuildTreeView();
					}

					// An empty city list leaves nothing to choose, so the left item becomes
					// "Retry". After an error the form is shown again with "Retry" enabled.
					if (SubscriptionList.Singleton.AvailableSubscriptions.Count.Equals(0))
					{
						this.leftMenuText = Menu.MenuItems[0].Text;
						Menu.MenuItems[0].Text = "Retry";

						System.Windows.Forms.Cursor.Current = Cursors.Default;

						popupNote.Hide();

						if (state.Equals(CallState.Aborted))
						{
							MessageBox.Show(MelvoVio.TrafficEdgeBusiness.Data.
								TrafficEdgeException.GetErrorString(ErrorCode.CityListDownloadAborted), 
								Config.ApplicationName, 
								MessageBoxButtons.OK, 
								MessageBoxIcon.Exclamation, 
								MessageBoxDefaultButton.Button1);
						}
						else
						{
							MessageBox.Show(MelvoVio.TrafficEdgeBusiness.Data.
								TrafficEdgeException.GetErrorString(ErrorCode.CityListDownloadError), 
								Config.ApplicationName, 
								MessageBoxButtons.OK, 
								MessageBoxIcon.Exclamation, 
								MessageBoxDefaultButton.Button1);

							this.Show();

							Menu.MenuItems[0].Enabled = true;

							ApplicationEx.DoEvents();
						}
					}
					else
					{
						// With cities available, Error gives "Retry", and Aborted gives "Done" for
						// a menu-started refresh or "Retry" otherwise. Finished keeps "Done".
						if (state.Equals(CallState.Error))
						{
							MessageBox.Show(MelvoVio.TrafficEdgeBusiness.Data.
								TrafficEdgeException.GetErrorString(ErrorCode.CityListDownloadAborted), 
								Config.ApplicationName, 
								MessageBoxButtons.OK, 
								MessageBoxIcon.Exclamation, 
								MessageBoxDefaultButton.Button1);

							Menu.MenuItems[0].Text = "Retry";
						}
						else if (state.Equals(CallState.Aborted))
						{
							if (this.refreshCityList)
							{
								Menu.MenuItems[0].Text = "Done";
								this.refreshCityList = false;
							}
							else
							{
								Menu.MenuItems[0].Text = "Retry";
							}
						}

						this.treeView.Enabled = true;
						this.treeView.Visible = true;
						this.treeView.Focus();
					}

					popupNote.Hide();

					// Every finished, error or abort path ends here with both menu items enabled
					// again.
					Menu.MenuItems[0].Enabled = Menu.MenuItems[1].Enabled = true;

					System.Windows.Forms.Cursor.Current = Cursors.Default;

					break;
				}
			}

		}
		
		private void CallBack_RefreshImages(MelvoVio.TrafficEdge.UI.Data.CallState state, object args)
		{
			this.controlInvoker.Invoke(
				new MethodCallInvoker(this.CallBack_RefreshImageLinks_Safe), 
				new object[] {state, args});
		}

		/// <summary>
		/// On Finished it loads the image XML, stores the new choice in the singleton, saves state
		/// to the executable's folder, calls callWhenClosed and returns to the parent form. On
		/// Error or Aborted the tree and menus come back with the left item's earlier text, which
		/// is "Done".
		/// </summary>
		private void CallBack_RefreshImageLinks_Safe(object[] args)
		{
			CallState state = (CallState)args[0];
			
			popupNote.SetProgressBarStatus(state.ToString());

			switch (state)
			{
				case CallState.Connecting:
				{
					Menu.MenuItems[0].Enabled = true;//resume Cancel item

					break;
				}
				case CallState.Finished:
				case CallState.Error:
				case CallState.Aborted:
				{
					Menu.MenuItems[0].Enabled = false;

					// leftMenuText here holds the "Done" saved before the image refresh began.
					Menu.MenuItems[0].Text = this.leftMenuText;

					ApplicationEx.DoEvents();

					if (state.Equals(CallState.Finished))
					{
						string xml = (string)args[1];

						MelvoVio.TrafficEdgeBusiness.Data.AvailableImages.Singleton.LoadFromXML(xml);
						MelvoVio.TrafficEdgeBusiness.Data.AvailableImages.Singleton.LastUpdated = DateTime.Now;

						// The choice is stored in the singleton only after the images have loaded.
						SubscriptionList.Singleton.ActiveSubscriptions = this.activeSubscriptions;

						ApplicationState applicationState = new ApplicationState(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

						applicationState.SaveState();

						popupNote.Hide();

						if (this.callWhenClosed != null)
						{
							this.callWhenClosed(null, null);
						}

						((ISaveState)this.formParent).ReturnedFromChooser = true;

						this.formParent.Show();

						this.Close();
					}
					else
					{
						if (state.Equals(CallState.Error))
						{
							System.Windows.Forms.Cursor.Current = Cursors.Default;

							popupNote.Hide();

							MessageBox.Show(MelvoVio.TrafficEdgeBusiness.Data.
								TrafficEdgeException.GetErrorString(ErrorCode.CameraLinkRefreshError), 
								Config.ApplicationName, 
								MessageBoxButtons.OK, 
								MessageBoxIcon.Exclamation, 
								MessageBoxDefaultButton.Button1);
						}

						popupNote.Hide();

						Menu.MenuItems[0].Enabled = Menu.MenuItems[1].Enabled = true;

						this.treeView.Enabled = true;
						this.treeView.Focus();

						System.Windows.Forms.Cursor.Current = Cursors.Default;
					}

					break;
				}
			}
		}
	}
}
