using System;
using System.IO;
using System.Xml;
using MelvoVio.TrafficEdgeBusiness.Utility;
using System.Collections;
using System.Threading;
using MelvoVio.TrafficEdgeBusiness.Data.Types;

namespace MelvoVio.TrafficEdgeBusiness.Data
{
	/// <summary>
	/// Holds the user's camera subscriptions and persists them to an XML file.
	/// </summary>
	public class SubscriptionList : IDisposable
	{
		/// <summary>
		/// Backing field for Singleton. It is created on first access, and the shown code never
		/// replaces it.
		/// </summary>
		private static SubscriptionList current;
		private string subscriptionListFilePath;
		private string startupImageName=string.Empty; // cam for the startup image
		private string startupImageGroupName=string.Empty; // group for the startup image
		private DateTime startupImageTimestamp=DateTime.MinValue;  // most current timestamp of the startup image
		private string lastSelectedTreeItem=string.Empty;
		private ArrayList activeSubscriptions=new ArrayList();
		private ArrayList availableSubscriptions=new ArrayList();
		private DateTime lastUpdated=DateTime.MinValue;
		/// <summary>
		/// This is non-null only while a background load runs. BeginLoadState checks it to
		/// skip a second start, and EndLoadState checks it to decide whether to wait.
		/// </summary>
		private ManualResetEvent onLoadEvent;
		private ManualResetEvent onSaveEvent;
		/// <summary>
		/// What the last background load or save threw, rethrown by EndLoadState or EndSaveState.
		/// </summary>
		private Exception loadException;
		private Exception saveException;

		/// <summary>
		/// The most recent DateTime for all subscriptions
		/// </summary>
		public DateTime LastUpdated
		{
			get
			{
				return this.lastUpdated;
			}
			set
			{
				this.lastUpdated = value;
			}
		}

		/// <summary>
		/// A list of all of the subscriptions that are active.  That is, the ones that are "checked" as active.
		/// </summary>
		public ArrayList ActiveSubscriptions
		{
			get
			{
				return this.activeSubscriptions;
			}
			set
			{
				this.activeSubscriptions = value;
			}
		}

		/// <summary>
		/// The DateTime of the image to use for the startup splash screen
		/// </summary>
		public DateTime StartupImageTimestamp
		{
			get
			{
				return this.startupImageTimestamp;
			}
			set
			{
				this.startupImageTimestamp = value;
			}
		}

		/// <summary>
		/// File location where the subscription list XML file is located
		/// </summary>
		public string SubscriptionListFilePath
		{
			get
			{
				return this.subscriptionListFilePath;
			}
			set
			{
				this.subscriptionListFilePath = value;
			}
		}

		/// <summary>
		/// Camera name of the camera to use for the startup image
		/// </summary>
		public string StartupImageName
		{
			get{ return this.startupImageName; }
			set{ this.startupImageName = value; }
		}

		/// <summary>
		/// All of the available subscriptions (ie: tree on the My Cameras Page)
		/// </summary>
		public ArrayList AvailableSubscriptions
		{
			get
			{
				return this.availableSubscriptions;
			}
		}

		/// <summary>
		/// The last selected item in the tree view of My Cameras; used to remember what the user was last browsing
		/// </summary>
		public string LastSelectedTreeItem
		{
			get{ return lastSelectedTreeItem; }
			set{ lastSelectedTreeItem = value; }
		}

		/// <summary>
		/// The group that is selected as the startup image
		/// </summary>
		public string StartupImageGroupName
		{
			get
			{
				return this.startupImageGroupName;
			}
			set
			{
				this.startupImageGroupName = value;
			}
		}

		/// <summary>
		/// This returns before any loading happens; call EndLoadState to wait for the result.
		/// </summary>
		public void BeginLoadState()
		{
			if (this.onLoadEvent != null)
			{
				// It's already being done..
				return;
			}

			// The event is made before the thread starts, so an EndLoadState called at once
			// waits for it.
			this.onLoadEvent = new ManualResetEvent(false);
			this.loadException = null;
			// Create the thread that will be used to load state asynchronously..
			new Thread(new ThreadStart(LoadStateThreadStart)).Start();
		}

		/// <summary>
		/// Blocks until the running load signals its event, then throws what the load threw. It
		/// does not wait when no load event exists.
		/// </summary>
		public void EndLoadState()
		{
			// The thread may close and clear the event meanwhile; a closed event has been set.
			ManualResetEvent loadEvent = this.onLoadEvent;
			if (loadEvent != null)
			{
				try { loadEvent.WaitOne(); }
				catch (ObjectDisposedException) { }
			}
			if (this.loadException != null)
			{
				throw this.loadException;
			}
		}

		private void LoadStateThreadStart()
		{
			// The event is signalled before it is closed and set to null, so callers already
			// waiting in EndLoadState are released.
			// Actually load the state:
			try
			{
				this.LoadState();
			}
			catch (Exception e)
			{
				this.loadException = e;
			}
			// Let everyone know it's done:
			this.onLoadEvent.Set();
			// Close and dispose of it...
			this.onLoadEvent.Close();
			this.onLoadEvent = null;
		}

		public void LoadState()
		{
			XmlTextReader reader;

			// A missing file is not an error, and every field keeps its current value.
			if (!File.Exists(this.SubscriptionListFilePath))
			{
				// Nothing to do...
				return;
			}

			reader = new XmlTextReader(this.SubscriptionListFilePath);
			reader.WhitespaceHandling = WhitespaceHandling.None;
			// With a null resolver the reader does not fetch external DTDs or entities named in
			// the file.
			reader.XmlResolver = null;
			
			XmlDocument doc = null;
			XmlElement rootElement=null;
		
			try
			{
				doc = new XmlDocument();
				doc.Load(reader);
				rootElement = doc.DocumentElement;
		
				// Each of the childNodes of the rootElement...
				foreach(XmlNode topLevelNode in rootElement.ChildNodes)
				{
					// Children are dispatched by element name. Other nodes and unknown names are
					// ignored, so the order of sections in the file does not matter.
					if (topLevelNode is XmlElement)
					{						
						// Now I have a reference to "availableSubscriptions"
						if (topLevelNode.Name.Equals("activeSubscriptions"))
						{
							parseActiveSubscriptions((XmlElement)topLevelNode);
						}
						else if (topLevelNode.Name.Equals("availableSubscriptions"))
						{							
							parseAvailableSubscriptions((XmlElement)topLevelNode);
						}
						else if (topLevelNode.Name.Equals("userStatus"))
						{
							// The whole userStatus element is handed over as outer XML text. The
							// meaning of the false argument is defined in AvailableImages.
							AvailableImages.Singleton.UpdateUserStatus(((XmlElement)topLevelNode).OuterXml, false);
						}
					}
				}
			}
			finally
			{
				// The reader is closed even when the XML is malformed, and the exception still
				// reaches the caller.
				if (reader != null)
				{
					reader.Close();
				}
			}
		}

		/// <summary>
		/// Loads the subscription list from a subscriptionYYYYMMDD.xml file.
		/// </summary>
		/// <param name="xml">the xml data to load from, as a string</param>
		public void LoadFromXML(string xml)
		{
			// Unlike LoadState, the root element itself is parsed as the available-subscriptions
			// node. Its root must therefore carry lastUpdated and lastSelected and hold
			// subscriptionGroup children directly.
			XmlTextReader reader = new XmlTextReader(new StringReader(xml));
			reader.WhitespaceHandling = WhitespaceHandling.None;
			reader.XmlResolver = null;
			
			XmlDocument doc = null;
			XmlElement rootElem = null;
		
			try
			{
				doc = new XmlDocument();
				doc.Load(reader); // Load it in a doc
				rootElem = doc.DocumentElement;  // Traffic root element
				this.parseAvailableSubscriptions(rootElem);
			}
			finally
			{
				doc = null;
				rootElem = null;
				reader.Close();
			}
		}

		private void parseActiveSubscriptions(XmlElement activeSubscriptionsNode)
		{
			// Loading replaces the list rather than merging into it, so reloading never duplicates
			// names.
			this.ActiveSubscriptions.Clear();
			
			// A missing attribute yields an empty name, never null.
			this.startupImageName = activeSubscriptionsNode.GetAttribute("startup") + string.Empty;  // Preload the startup image
			this.startupImageGroupName = activeSubscriptionsNode.GetAttribute("startupItem") + string.Empty;  // Preload the startup image
			if (activeSubscriptionsNode.Attributes["startupTimestamp"] != null)
			{
				// The text was written by DateTime.ToString in SaveToFile and is read back under
				// the current culture. A FormatException here is not caught, so it ends the whole
				// load.
				this.startupImageTimestamp = DateTime.Parse(activeSubscriptionsNode.Attributes["startupTimestamp"].Value);
			}
			foreach(XmlNode node in activeSubscriptionsNode.ChildNodes)
			{
				if (node is XmlElement && node.Name.Equals("subscribed"))
				{
					// A subscribed element must have a name attribute; without one this line
					// throws.
					string str = node.Attributes["name"].Value; // Name
					this.ActiveSubscriptions.Add(str);
				}
			}
		}

		private void parseAvailableSubscriptions(XmlElement availableSubscriptionsNode)
		{
			string strLastUpdated = availableSubscriptionsNode.GetAttribute("lastUpdated");
			// This only should be done the first time..
			if (this.LastSelectedTreeItem.Length == 0)
			{
				this.LastSelectedTreeItem = availableSubscriptionsNode.GetAttribute("lastSelected");
			}
			// This throws format exceptions if one is missing...
			try
			{
				// A missing or empty lastUpdated leaves LastUpdated unchanged, and an unparsable
				// one is swallowed below.
				if (strLastUpdated != null && strLastUpdated.Length > 0)
				{
					this.LastUpdated = DateTime.Parse(strLastUpdated);
				}
			}
			catch (FormatException){}
			
			
			// Groups are rebuilt from scratch. A group with no subscription children still becomes
			// an empty group.
			this.AvailableSubscriptions.Clear();
			foreach(XmlNode node in availableSubscriptionsNode.ChildNodes)
			{
				if (node is XmlElement && node.Name.Equals("subscriptionGroup"))
				{
					SubscriptionGroup subGroup = new SubscriptionGroup();
					// Each subscriptionGroup needs a name attribute, or this throws.
					subGroup.Name = node.Attributes["name"].Value;
					foreach(XmlNode subNode in node.ChildNodes)
					{
						if (subNode is XmlElement && subNode.Name.Equals("subscription"))
						{
							string strSub = subNode.Attributes["name"].Value;
							subGroup.Subscriptions.Add(strSub);
						}
					}
					this.AvailableSubscriptions.Add(subGroup);
				}
			}
		}

		/// <summary>
		/// Takes a list of subscriptions (like a String[]) and writes it out as XML
		/// </summary>
		/// <param name="activeSubscriptions">an ArrayList with the String camera names in it.</param>
		/// <returns>An XML document as described above</returns>
		public XmlDocument ActiveSubscriptionXML(ArrayList activeSubscriptions)
		{
			// For null input the document is returned with no root element. Unlike
			// createActiveXML, no startup attributes are written.
			XmlDocument doc = new XmlDocument();
			if (activeSubscriptions != null)
			{
				XmlElement activeRoot = doc.CreateElement("activeSubscriptions");
				doc.AppendChild(activeRoot);
				// Every item must be a string, because the foreach cast throws otherwise.
				foreach(string str in activeSubscriptions)
				{
					XmlElement subscription = doc.CreateElement("subscribed");
					subscription.SetAttribute("name", str);
					activeRoot.AppendChild(subscription);
				}
			}
			return doc;
		}



		/// <summary>
		/// This returns before anything is written; EndSaveState waits for completion.
		/// </summary>
		public void BeginSaveState()
		{
			if (this.onSaveEvent != null)
			{
				// It's already being done..
				return;
			}

			// Else.. the event is made before the thread starts, so an EndSaveState called at
			// once waits for it.
			this.onSaveEvent = new ManualResetEvent(false);
			this.saveException = null;
			// Create the thread that will be used to save state asynchronously..
			new Thread(new ThreadStart(SaveStateThreadStart)).Start();
		}

		/// <summary>
		/// Waits for the running save, then throws what the save threw.
		/// </summary>
		public void EndSaveState()
		{
			ManualResetEvent saveEvent = this.onSaveEvent;
			if (saveEvent != null)
			{
				try { saveEvent.WaitOne(); }
				catch (ObjectDisposedException) { }
			}
			if (this.saveException != null)
			{
				throw this.saveException;
			}
		}

		private void SaveStateThreadStart()
		{
			// Actually save the state:
			try
			{
				this.SaveToFile(this.SubscriptionListFilePath);
			}
			catch (Exception e)
			{
				this.saveException = e;
			}
			// Let everyone know it's done:
			this.onSaveEvent.Set();
			// Close and dispose of it...
			this.onSaveEvent.Close();
			this.onSaveEvent = null;
		}

		/// <summary>
		/// Writes synchronously and overwrites filePath. The layout is a subscriptions root holding
		/// activeSubscriptions, then availableSubscriptions, which is the layout LoadState reads.
		/// </summary>
		public void SaveToFile(string filePath)
		{
			XmlDocument xmlDoc = new XmlDocument();
			XmlElement rootElement = xmlDoc.CreateElement("subscriptions"); // subscriptions
			xmlDoc.AppendChild(rootElement);
			XmlElement activeXML = this.createActiveXML(xmlDoc);
			// These repeat values createActiveXML already set. startupTimestamp is written only
			// here, as DateTime.MinValue when nothing was assigned.
			activeXML.SetAttribute("startup", this.StartupImageName);
			activeXML.SetAttribute("startupItem", this.StartupImageGroupName);
			activeXML.SetAttribute("startupTimestamp", this.StartupImageTimestamp.ToString());
			rootElement.AppendChild(activeXML);
			rootElement.AppendChild(createAvailableXML(xmlDoc));
			xmlDoc.Save(filePath);
		}

		/// <summary>
		/// Create XML for the active subscriptions, using xmlDoc as the root document
		/// </summary>
		/// <param name="xmlDoc">The root XML document</param>
		/// <returns>An XmlElement representing the active subscriptions in the xmlDoc</returns>
		private XmlElement createActiveXML(XmlDocument xmlDoc)
		{
			XmlElement activeSubscriptionsNode = xmlDoc.CreateElement("activeSubscriptions");
			activeSubscriptionsNode.SetAttribute("startup", this.StartupImageName);
			activeSubscriptionsNode.SetAttribute("startupItem", this.StartupImageGroupName);
			foreach(string str in this.ActiveSubscriptions)
			{
				XmlElement node = xmlDoc.CreateElement("subscribed");
				node.SetAttribute("name", str);
				activeSubscriptionsNode.AppendChild(node);
			}
			return activeSubscriptionsNode;
		}

		/// <summary>
		/// Create XML for the available subscriptions, using xmlDoc as the root document
		/// </summary>
		/// <param name="xmlDoc">The root XML document</param>
		/// <returns>An XmlElement representing the available subscriptions in the xmlDoc</returns>
		private XmlElement createAvailableXML(XmlDocument xmlDoc)
		{
			XmlElement availableSubscriptionsNode = xmlDoc.CreateElement("availableSubscriptions");
			availableSubscriptionsNode.SetAttribute("lastUpdated", this.LastUpdated.ToString());
			// The concatenation turns null into an empty attribute value.
			availableSubscriptionsNode.SetAttribute("lastSelected", this.LastSelectedTreeItem + string.Empty);
			foreach(SubscriptionGroup subGroup in this.AvailableSubscriptions)
			{
				XmlElement subGroupXML = xmlDoc.CreateElement("subscriptionGroup");
				subGroupXML.SetAttribute("name", subGroup.Name);
				foreach(string str in subGroup.Subscriptions)
				{
					XmlElement subXML = xmlDoc.CreateElement("subscription");
					subXML.SetAttribute("name", str);
					subGroupXML.AppendChild(subXML);
				}
				availableSubscriptionsNode.AppendChild(subGroupXML);
			}
			return availableSubscriptionsNode;
		}

		/// <summary>
		/// Indicates whether a subscription exists in the available subscriptions
		/// </summary>
		/// <param name="subscription">the subscription to check</param>
		/// <returns>true if subscription is in availableSubscriptions</returns>
		public bool ContainsSubscription(string subscription)
		{
			foreach(SubscriptionGroup subGroup in this.AvailableSubscriptions)
			{
				// Groups with null Subscriptions are skipped. The search returns true at the first
				// group containing the name, even if other groups hold it too.
				if (subGroup.Subscriptions != null && subGroup.Subscriptions.Contains(subscription))
				{
					return true;
				}
			}
			return false;
		}

		#region Initialization Methods

		/// <summary>
		/// The private constructor for the subscription list
		/// </summary>
		private SubscriptionList()
		{

		}
		
		/// <summary>
		/// Every access after the first returns the same instance.
		/// </summary>
		public static SubscriptionList Singleton
		{
			get
			{
				if (current == null)
				{
					current = new SubscriptionList();
				}
				return current;
			}
		}

		protected virtual void Dispose( bool disposing )
		{
			if( disposing )
			{
				// Only an operation still in progress has an event here, because finished
				// operations close and clear their own.
				if (this.onLoadEvent != null)
				{
					this.onLoadEvent.Close();
				}
				if (this.onSaveEvent != null)
				{
					this.onSaveEvent.Close();
				}
			}
		}
		
		public void Dispose() 
		{
			// Dispose of the events that we created
			this.Dispose(true);
			GC.SuppressFinalize(this);        
		}
		


		#endregion
	}
}
