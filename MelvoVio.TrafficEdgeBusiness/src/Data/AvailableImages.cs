/*
 * Keeps a tree of image groups and images that is read from and written to an XML file or parsed
 * from an XML string, together with a registration flag and a trial expiry taken from user status
 * elements. Loading parses the whole document, recurses through nested group elements into a fresh
 * ImageGroup, and then swaps that tree in as Available. Saving walks Available the same way to
 * rebuild the XML, then appends a userStatus element whose values each carry a key attribute
 * computed by the MD5 helper over UniqueUserHash plus the value text. BeginLoadState and
 * BeginSaveState run the file work on a new thread, and EndLoadState and EndSaveState block on a
 * ManualResetEvent, then rethrow what that thread caught. A lazily created static instance is
 * exposed through Singleton.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Threading;

using MelvoVio.TrafficEdgeBusiness.Data.Types;
using MelvoVio.TrafficEdgeBusiness.Utility;

namespace MelvoVio.TrafficEdgeBusiness.Data
{
    public class AvailableImages : IDisposable
    {
		#region fields

		/// <summary>
		/// Starts as an empty group, and both the Available setter and Transfer refuse null, so
		/// this is never null.
		/// </summary>
		private ImageGroup available = new ImageGroup();
        /// <summary>
        /// Has no default. LoadState then finds no file and does nothing, but SaveToFile needs this
        /// set first.
        /// </summary>
        private string availableImagesFilePath;
        /// <summary>
        /// Stays MinValue until a parsable lastUpdated attribute is loaded or the property is set.
        /// </summary>
        private DateTime lastUpdated = DateTime.MinValue;
        /// <summary>
        /// Reset to MinValue whenever an expiresOn element is parsed, and replaced only when its
        /// text parses and, for file data, its key matches.
        /// </summary>
        private DateTime trialExpiration = DateTime.MinValue;
        /// <summary>
        /// Empty until a load, which stores the file's attribute or "1.0" when the attribute is
        /// absent.
        /// </summary>
        private string schemaVersion = String.Empty;

        /// <summary>
        /// Non-null only while a background load is running, which is how BeginLoadState refuses to
        /// start a second one.
        /// </summary>
        private ManualResetEvent onLoadEvent;
        private ManualResetEvent onSaveEvent;
        // What the last background load or save threw, rethrown by EndLoadState or EndSaveState.
        private Exception loadException;
        private Exception saveException;

        /// <summary>
        /// Starts true, and only a parsed registered element can change it.
        /// </summary>
        private bool isUserRegistered = true;
        /// <summary>
        /// Set by each load to whether the root element had a schemaVersion attribute at all.
        /// </summary>
        private bool isSchemaVersionPresent = true;

		#endregion

		#region public properties

		/// <summary>
		/// A null assignment is ignored and keeps the current tree.
		/// </summary>
		public ImageGroup Available
        {
            get { return available; }
            set
            {
                if (value != null)
                    available = value;
            }
        }


        public DateTime LastUpdated
        {
            get { return lastUpdated; }
            set { lastUpdated = value; }
        }


        public DateTime TrialExpiration
        {
            get { return trialExpiration; }
            set
            {
                trialExpiration = value;
            }
        }


        /// <summary>
        /// Null or empty assignments are ignored, so the previous path remains in effect.
        /// </summary>
        public string AvailableImagesFilePath
        {
            get { return availableImagesFilePath; }
            set
            {
                if (String.IsNullOrEmpty(value) == false)
                    availableImagesFilePath = value;
            }
        }

        /// <summary>
        /// An empty value is ignored, so a file with schemaVersion="" keeps the old version even
        /// though IsSchemaVersionPresent becomes true.
        /// </summary>
        public string SchemaVersion
        {
            get { return schemaVersion; }
            set { if (String.IsNullOrEmpty(value) == false) schemaVersion = value; }
        }

        #endregion

        #region public methods

        #region Load/Save related

        /// <summary>
        /// If a load is already running, this returns without starting another; EndLoadState still
        /// waits for the running one.
        /// </summary>
        public void BeginLoadState()
        {
            if (onLoadEvent != null)
                return;

            // Made before the thread starts, so an EndLoadState called at once waits for it.
            onLoadEvent = new ManualResetEvent(false);
            loadException = null;
            new Thread(new ThreadStart(LoadStateThreadStart)).Start();
        }

        /// <summary>
        /// loadException is cleared only by BeginLoadState, so calling this again after a failed
        /// load rethrows the same exception.
        /// </summary>
        public void EndLoadState()
        {
            // The thread may close and clear the event meanwhile; a closed event has been set.
            ManualResetEvent loadEvent = onLoadEvent;
            if (loadEvent != null)
            {
                try { loadEvent.WaitOne(); }
                catch (ObjectDisposedException) { }
            }
            if (loadException != null)
                throw loadException;
        }

        /// <summary>
        /// Runs synchronously on the caller's thread. A missing file is not an error and leaves all
        /// state as it was.
        /// </summary>
        public void LoadState()
        {
            if (!File.Exists(this.AvailableImagesFilePath))
                return;

            XmlTextReader reader = new XmlTextReader(AvailableImagesFilePath);

            this.LoadFromXMLTextReader(reader, false) ;
        }

        /// <summary>
        /// Passes fromWebService as true, so userStatus values in the string are accepted without
        /// checking their key attributes.
        /// </summary>
        public void LoadFromXML(string xml)
        {
            XmlTextReader xmlReader = new XmlTextReader(new StringReader(xml));
            this.LoadFromXMLTextReader(xmlReader, true);
        }

        /// <summary>
        /// The document root itself goes to ParseUserStatus, so registered and expiresOn must be
        /// direct children of the root here rather than sit inside a userStatus element.
        /// </summary>
        public void UpdateUserStatus(string xml, bool fromWebService)
        {
            XmlTextReader xmlUserStatusReader = new XmlTextReader(new StringReader(xml));
            xmlUserStatusReader.WhitespaceHandling = System.Xml.WhitespaceHandling.None;  // don't want to see spaces/tabs/new-lines
            // With no resolver, external resources referenced by the document are not fetched.
            xmlUserStatusReader.XmlResolver = null;
            
            XmlDocument xmlDoc = null;
            XmlElement rootElement = null;

            try
            {
                xmlDoc = new XmlDocument();
                xmlDoc.Load(xmlUserStatusReader);
                rootElement = xmlDoc.DocumentElement;
                ParseUserStatus(rootElement, fromWebService);
            }
            finally
            { 
                xmlDoc = null;
                rootElement = null;
                // Closed in the finally block, so the reader is released even when Load or parsing
                // throws.
                xmlUserStatusReader.Close();
            }
        }

        /// <summary>
        /// Mirrors BeginLoadState: it is a no-op while a save is running, and it clears the
        /// previous saveException.
        /// </summary>
        public void BeginSaveState()
        {
            if (onSaveEvent != null)
                return;

            // Made before the thread starts, so an EndSaveState called at once waits for it.
            onSaveEvent = new ManualResetEvent(false);
            saveException = null;
            new Thread(new ThreadStart(SaveStateThreadStart)).Start();
        }

        public void EndSaveState()
        {
            ManualResetEvent saveEvent = onSaveEvent;
            if (saveEvent != null)
            {
                try { saveEvent.WaitOne(); }
                catch (ObjectDisposedException) { }
            }
            if (saveException != null)
                throw saveException;
        }

        /// <summary>
        /// Writes the root attributes, then every group and image in order, then the user status.
        /// The result has the same shape that LoadFromXMLTextReader reads back.
        /// </summary>
        public void SaveToFile()
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement root = xmlDoc.CreateElement("images");
            xmlDoc.AppendChild(root);

            // Written with DateTime.ToString and read back with DateTime.Parse, so the round trip
            // relies on both running under the same culture.
            root.SetAttribute("lastUpdated", this.LastUpdated.ToString());
			root.SetAttribute("schemaVersion", this.SchemaVersion);
			

            foreach (object dirInstance in this.Available.Contents)
            {
                if (dirInstance is ImageGroup)
                {
                    root.AppendChild(this.ElementFromImageGroup((ImageGroup)dirInstance, xmlDoc));
                }
                else if (dirInstance is ImageInstance)
                {
                    // An image straight under the root is written back there, where it was read.
                    XmlElement param = xmlDoc.CreateElement("image");
                    param.SetAttribute("name", ((ImageInstance)dirInstance).ImageName);
                    param.AppendChild(xmlDoc.CreateTextNode(((ImageInstance)dirInstance).ImageURL));
                    root.AppendChild(param);
                }
            }

            // Appended after the images. On reload, ParseImageNode meets it among the root's
            // children and hands it to ParseUserStatus.
            root.AppendChild(CreateUserStatusXML(xmlDoc));

            // Replaces any existing file at that path.
            xmlDoc.Save(this.AvailableImagesFilePath);
        }
        #endregion

        public bool IsUserRegistered
        {
            get { return isUserRegistered; }
        }

        public bool IsSchemaVersionPresent
        {
            get { return isSchemaVersionPresent; }
        }
#endregion


        #region private methods

        #region Load/Save related

        /// <summary>
        /// Catching here is what carries a failure to the caller through EndLoadState. Set comes
        /// before Close so waiters are released, and clearing the field lets a later BeginLoadState
        /// start a new load.
        /// </summary>
        private void LoadStateThreadStart()
        {
            try
            {
                LoadState();
            }
            catch (Exception e)
            {
                loadException = e;
            }

            onLoadEvent.Set();
            onLoadEvent.Close();
            onLoadEvent = null;
        }

        /// <summary>
        /// Available changes only after the whole tree parses, so a failure keeps the old tree.
        /// SchemaVersion, LastUpdated and any user status met before the failure may already have
        /// been updated.
        /// </summary>
        private void LoadFromXMLTextReader(XmlTextReader reader, bool fromWebService)
        {
            reader.WhitespaceHandling = System.Xml.WhitespaceHandling.None;  // don't want to see spaces/tabs/new-lines
            reader.XmlResolver = null;

            XmlDocument xmlDoc = null;
            XmlElement rootElement = null;

            try
            {
                xmlDoc = new XmlDocument();
                xmlDoc.Load(reader);
                rootElement = xmlDoc.DocumentElement;
                string timeStamp = rootElement.GetAttribute("lastUpdated");

                // Tests the attribute itself, because GetAttribute returns an empty string both
                // for a missing attribute and for an empty one.
                if (rootElement.Attributes["schemaVersion"] != null)
                {
                    this.SchemaVersion = rootElement.GetAttribute("schemaVersion");
                    this.isSchemaVersionPresent = true;
                }
                else
                {
                    // A file with no schemaVersion attribute is treated as version "1.0".
                    this.SchemaVersion = "1.0";
                    this.isSchemaVersionPresent = false;
                }

                // A missing or unparsable timestamp leaves LastUpdated at its previous value
                // instead of failing the load.
                try
                {
                    if (!String.IsNullOrEmpty(timeStamp))
                        this.LastUpdated = DateTime.Parse(timeStamp);
                }
                catch (FormatException)
                {
                }

                ImageGroup aImageGroup = new ImageGroup();
                ParseImageNode(rootElement, aImageGroup, fromWebService);
                this.Transfer(aImageGroup);
            }
            finally
            {
                xmlDoc = null;
                rootElement = null;
                reader.Close();
            }
        }

        /// <summary>
        /// Elements other than group, image and userStatus are skipped. Because group elements
        /// recurse through here, a userStatus element is also honoured inside any group. Each group
        /// and image element must have a name attribute, or reading .Value throws and the load
        /// fails.
        /// </summary>
        private void ParseImageNode(XmlNode rootNode, ImageGroup group, bool fromWebService)
        {
            foreach (XmlNode aNode in rootNode.ChildNodes)
            {
                if (aNode is XmlElement)
                {
                    if (aNode.Name.Equals("group"))
                    {
                        ImageGroup subGroup = new ImageGroup();
                        subGroup.Name = aNode.Attributes["name"].Value;
                        ParseImageNode(aNode, subGroup, fromWebService);
                        group.Contents.Add(subGroup);
                    }
                    else if (aNode.Name.Equals("image"))
                    {
                        ImageInstance anImage = new ImageInstance();
                        anImage.ImageName = aNode.Attributes["name"].Value;
                        anImage.ImageURL = aNode.InnerText;
                        

                        group.Contents.Add(anImage);
                    }
                    else if (aNode.Name.Equals("userStatus"))
                    {
                        ParseUserStatus((XmlElement)aNode, fromWebService);
                    }
                }
            }
        }

        /// <summary>
        /// Same completion sequence as LoadStateThreadStart, applied to the save event and
        /// saveException.
        /// </summary>
        private void SaveStateThreadStart()
        {
            try
            {
                SaveToFile();
            }
            catch (Exception e)
            {
                saveException = e;
            }

            onSaveEvent.Set();
            onSaveEvent.Close();
            onSaveEvent = null;
        }

        /// <summary>
        /// Recursive mirror of ParseImageNode, so a saved tree reloads with the same nesting.
        /// Contents that are neither ImageGroup nor ImageInstance are not written.
        /// </summary>
        private XmlElement ElementFromImageGroup(ImageGroup imageGroup, XmlDocument xmlDoc)
        {
            XmlElement dirInstanceXMLElement = xmlDoc.CreateElement("group");
            dirInstanceXMLElement.SetAttribute("name", imageGroup.Name);

            foreach (object dirContent in imageGroup.Contents)
            {
                if (dirContent is ImageGroup)
                {
                    dirInstanceXMLElement.AppendChild(this.ElementFromImageGroup((ImageGroup)dirContent, xmlDoc));
                }
                else if (dirContent is ImageInstance)
                {
                    ImageInstance image = (ImageInstance)dirContent;
                    XmlElement param = xmlDoc.CreateElement("image");
                    param.SetAttribute("name", image.ImageName);
                    
                    param.AppendChild(xmlDoc.CreateTextNode(image.ImageURL));
                    dirInstanceXMLElement.AppendChild(param);
                }
            }

            return dirInstanceXMLElement;
        }

        #endregion
 
        /// <summary>
        /// Replaces the whole tree rather than merging into it. A null newGroup leaves the current
        /// tree in place.
        /// </summary>
        private void Transfer(ImageGroup newGroup)
        {
            if (this.Available == null || newGroup == null)
                return;

            this.Available = newGroup;
        }

        /// <summary>
        /// Only the last registered and expiresOn elements encountered decide the outcome. From a
        /// file, a value counts only if its key equals the MD5 helper's hash of UniqueUserHash plus
        /// the element text. From the web service, values are taken as given.
        /// </summary>
        private void ParseUserStatus(XmlElement userStatusNode, bool fromWebService)
        {
            foreach (XmlNode aNode in userStatusNode.ChildNodes)
            {
                if (aNode is XmlElement)
                {
                    if (aNode.Name.Equals("registered"))
                    {
                        // Reset before checking, so anything other than exact, case-sensitive
                        // "true" ends unregistered. For example, <registered>True</registered>
                        // gives false, as does "true" with a missing or mismatched key.
                        isUserRegistered = false;

                        if (aNode.InnerText.Equals("true"))
                        {
                            if (fromWebService == false)
                            {
                                if (aNode.Attributes["key"] != null && aNode.Attributes["key"].Value.Equals(MD5.HashString(new UniqueUser().UniqueUserHash + aNode.InnerText)))
                                    isUserRegistered = true;
                            }
                            else
                            {
                                isUserRegistered = true;
                            }
                        }
                    }
                    else if (aNode.Name.Equals("expiresOn"))
                    {
                        // Concatenating with string.Empty turns a null InnerText into an empty
                        // string, which then fails to parse and leaves the expiry at MinValue.
                        string timeStamp = string.Empty + aNode.InnerText;
                        this.TrialExpiration = DateTime.MinValue;
                        
                        if (fromWebService == false)
                        {
                            if (aNode.Attributes["key"] != null && aNode.Attributes["key"].Value.Equals(MD5.HashString(new UniqueUser().UniqueUserHash + aNode.InnerText)))
                            {
                                try
                                {
                                    this.TrialExpiration = DateTime.Parse(timeStamp);
                                }
                                catch (FormatException e)
                                {
                                    string s = e.Message;
                                    s.ToString();
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                this.TrialExpiration = DateTime.Parse(timeStamp);
                            }
                            catch (FormatException e)
                            {
                                string s = e.Message;
                                s.ToString();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each key is computed over the exact text written, so ParseUserStatus can match it on
        /// reload when UniqueUserHash gives the same value.
        /// </summary>
        private XmlElement CreateUserStatusXML(XmlDocument xmlDoc)
        {
            XmlElement userStatus = xmlDoc.CreateElement("userStatus");

            XmlElement isRegistered = xmlDoc.CreateElement("registered");
            isRegistered.InnerText = (this.IsUserRegistered ? "true" : "false");
            isRegistered.Attributes.Append(xmlDoc.CreateAttribute("key"));
            isRegistered.Attributes["key"].Value = MD5.HashString(new UniqueUser().UniqueUserHash + isRegistered.InnerText);

            userStatus.AppendChild(isRegistered);

            XmlElement trialExpiresOn = xmlDoc.CreateElement("expiresOn");
            // ToShortDateString drops the time of day, so an expiry with a time part reloads as
            // midnight of that date.
            trialExpiresOn.InnerText = this.TrialExpiration.ToShortDateString();
            trialExpiresOn.Attributes.Append(xmlDoc.CreateAttribute("key"));
            trialExpiresOn.Attributes["key"].Value = MD5.HashString(new UniqueUser().UniqueUserHash + trialExpiresOn.InnerText);

            userStatus.AppendChild(trialExpiresOn);
            
            return userStatus;
        }
        #endregion

        #region Singleton code
        /// <summary>
        /// Created on the first read of Singleton and never reset in this class.
        /// </summary>
        private static AvailableImages current;

		public static AvailableImages Singleton
        {
            get
            {
                if (current == null)
                {
                    current = new AvailableImages();
                }
                return current;
            }
        }
        #endregion

        #region IDisposable methods
        /// <summary>
        /// Closes any event that a background load or save still holds.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (onLoadEvent != null)
                    onLoadEvent.Close();
                if (onSaveEvent != null)
                    onSaveEvent.Close();
            }
        }

        public void Dispose()
        {
            //free managed and unmanaged resources
            Dispose(true);
            // Dispose(true) has already done the cleanup, so finalization is suppressed.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
