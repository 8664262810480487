using System;
using System.Threading;
using System.Collections.Specialized;
using System.Xml;

namespace MelvoVio.TrafficEdgeBusiness.Data
{
    /// <summary>
    /// Configuration settings
    /// </summary>
    public class Config : IDisposable
    {
        /// <summary>
        /// Singleton.
        /// </summary>
        private static Config instance;

        /// <summary>
        /// TrafficEdge Configuration File Path
        /// </summary>
        private string configFilePath;

        /// <summary>
        /// TrafficEdge Configuration File Path
        /// </summary>
        public string ConfigFilePath
        {
            get
            {
                return configFilePath;
            }
            set
            {
                // Null or empty is ignored and the previous path kept; LoadState and SaveState
                // both use this path.
                if (!string.IsNullOrEmpty(value))
                {
                    configFilePath = value;
                }
            }
        }

        #region Application Configuration Settings

        /// <summary>
        /// Web Service URL
        /// </summary>
        private static string webServiceURL = "http://www.vendor.example/services/trafficservices.asmx";

        /// <summary>
        /// Web Service URL
        /// </summary>
        public static string WebServiceURL
        {
            get
            {
                return webServiceURL;
            }
            set
            {
                // Null or empty is ignored, so the built-in address stays in effect.
                if (!string.IsNullOrEmpty(value))
                {
                    webServiceURL = value;
                }
            }
        }

        /// <summary>
        /// Name of the application. This variable can be configured in the XML configuration file to
        /// rebrand the application.
        /// </summary>
        private static string applicationName = "TrafficEdge";

        /// <summary>
        /// Name of the application. This variable can be configured in the XML configuration file to
        /// rebrand the application.
        /// </summary>
        public static string ApplicationName
        {
            get
            {
                return applicationName;
            }
            set
            {
                // Null or empty is ignored, keeping the last name; this name also prefixes the
                // load failure message.
                if (!string.IsNullOrEmpty(value))
                {
                    applicationName = value;
                }
            }
        }
        /// <summary>
        /// Parses the appVersion setting as yyyymmdd: characters 0-3 are the year, 4-5 the month,
        /// 6-7 the day. DateTime.MaxValue means the key is missing or the value could not be
        /// parsed.
        /// </summary>
        public static DateTime AppVersionDate
        {
            get
            {
                DateTime appDate = DateTime.MaxValue;
                try
                {
                    if (Config.Singleton.configList.Contains("appVersion"))
                    {
                        // appVersion date will be in yyyymmdd format
                        string appVersion = Convert.ToString(Config.Singleton.configList["appVersion"]);

                        // A value shorter than eight characters, or a month or day out of range,
                        // throws ArgumentOutOfRangeException; non-digits throw FormatException.
                        // Both end in MaxValue. Characters after the eighth are ignored.
                        appDate = new DateTime(Convert.ToInt16(appVersion.Substring(0, 4)), Convert.ToInt16(appVersion.Substring(4, 2)), Convert.ToInt16(appVersion.Substring(6, 2)));
                    }
                       
                }
                catch (OverflowException)
                {
                    // do nothing, return maxValue
                }
                catch (FormatException)
                {
                    // do nothing, return maxValue
                }
                catch (NullReferenceException)
                {
                    // do nothing, return maxValue
                }
                catch (ArgumentOutOfRangeException)
                {
                    // do nothing, return maxValue
                }

                return appDate;
            }
        }

        /// <summary>
        /// Returns the appVersionNumber setting as stored, or an empty string when the key is
        /// missing; a null value also converts to empty.
        /// </summary>
        public static string AppVersion
        {
            get
            {
                string appVersion;
                if (Config.Singleton.configList.Contains("appVersionNumber"))
                {
                    try
                    {
                        appVersion = Convert.ToString(Config.Singleton.configList["appVersionNumber"]);
                        return appVersion;
                    }
                    catch (NullReferenceException)
                    {
                        // do nothing
                        // return an emptystring
                    }
                }
                appVersion = string.Empty;
                return appVersion;
            }
        }

        /// <summary>
        /// Gets the AppUpdateURL
        /// </summary>
        public static string AppUpdateUrl
        {
            get
            {
                string appUpdateUrl;
                // Empty string when appVersionDownloadURL is absent, so empty means no update
                // address is configured.
                if (Config.Singleton.configList.Contains("appVersionDownloadURL"))
                {
                    try
                    {
                        appUpdateUrl = Convert.ToString(Config.Singleton.configList["appVersionDownloadURL"]);
                        return appUpdateUrl;
                    }
                    catch (NullReferenceException)
                    {
                        // do nothing
                        // return an emptystring
                    }
                }
                appUpdateUrl = string.Empty;
                return appUpdateUrl;
            }
        }

        /// <summary>
        /// Buy Now URL (for an OTA trial edition app)
        /// </summary>
        public static string AppBuyNowUrl
        {
            get
            {
                string appUrl;
                // When appPurchaseURL is absent, the built-in purchase address below is used
                // instead.
                if (Config.Singleton.configList.Contains("appPurchaseURL"))
                {
                    try
                    {
                        appUrl = Convert.ToString(Config.Singleton.configList["appPurchaseURL"]);
                        return appUrl;
                    }
                    catch (NullReferenceException)
                    {
                        // do nothing
                        // return the default url
                    }
                }
                appUrl = @"http://www.vendor.example/buy.aspx?id=trafficedge&platform=pocketpc&method=ota&version=all";
                return appUrl;
            }
        }

        public static string ValbeVanUrl
        {
            get
            {
                string valbevanUrl;
                // Falls back to the built-in address below only when valbevanURL is absent; a
                // present key with a null value returns empty, not the default.
                if (Config.Singleton.configList.Contains("valbevanURL"))
                {
                    try
                    {
                        valbevanUrl = Convert.ToString(Config.Singleton.configList["valbevanURL"]);
                        return valbevanUrl;
                    }
                    catch (NullReferenceException)
                    {
                        // do nothing
                        // return the default url
                    }
                }
                valbevanUrl = @"http://wap.vendor.example";
                return valbevanUrl;
            }
        }
        /// <summary>
        /// Gets/sets the last selected user zoombar value
        /// </summary>
        public static int ZoomBarValue
        {
            get
            {
                // A missing key reads as 0, since Convert.ToInt32 maps null to zero; a stored
                // value that is not a number throws here.
                int zoomValue = Convert.ToInt32(Config.Singleton.configList["currentZoomBarValue"]);

                return zoomValue;
            }
            set
            {
                // Stored as an int; SaveState writes it as text and a later load returns a string,
                // which Convert.ToInt32 parses.
                Config.Singleton.configList["currentZoomBarValue"] = value;             
            }
        }

        /// <summary>
        /// Deal with session interval
        /// </summary>
        public static int AutoRefreshInterval
        {
            get
            {
                int refreshInterval;

                // -1 stands for no interval; it is returned when the key is absent or the stored
                // value is not a valid int.
                if (Singleton.configList.Contains("currentAutoRefreshInterval"))
                {
                    try
                    {
                        refreshInterval = Convert.ToInt32(Config.Singleton.configList["currentAutoRefreshInterval"]);
                        return refreshInterval;
                    }
                    catch (InvalidCastException)
                    {
                        // do nothing
                        // return -1
                    }
                    catch (FormatException)
                    {
                        // do nothing
                        // return -1
                    }
                    catch (OverflowException)
                    {
                        // do nothing
                        // return -1
                    }
                }
                refreshInterval = (-1);
                return refreshInterval;
            }
            set
            {
                // Zero and negatives are normalised to -1, so a value set here is either positive
                // or -1.
                if (value > 0)
                {
                    Config.Singleton.configList["currentAutoRefreshInterval"] = value;
                }
                else
                {
                    Config.Singleton.configList["currentAutoRefreshInterval"] = (-1);
                }
            }
        }


        /// <summary>
        /// Request timeout for web services
        /// </summary>
        public static int WebServiceTimeout
        {
            get
            {
                // Fixed value, not read from the configuration file.
                return 100000;
            }
        }

        /// <summary>
        /// Trial application (check) timeout interval for web services
        /// </summary>
        public static int TrialAutoCheckInterval
        {
            get
            {
                return 120000;
            }
        }

        #endregion Application Configuration Settings

        /// <summary>
        /// Hashtable of configuration settings
        /// </summary>
        private HybridDictionary configList;

        /// <summary>
        /// When the load state is trigger, we need to block calls until the state has been loaded.
        /// </summary>		
        private ManualResetEvent onLoadEvent;

        /// <summary>
        /// When the save state is trigger, we need to block calls until the state has been saved.
        /// </summary>		
        private ManualResetEvent onSaveEvent;

        /// <summary>
        /// What the last background load threw, rethrown by EndLoadState.
        /// </summary>
        private Exception loadException;

        /// <summary>
        /// Private so instances come only from Singleton.
        /// </summary>
        private Config()
        {
            configList = new HybridDictionary();
        }

        /// <summary>
        /// We need to make sure that we know and have only one instance of the configuration manager.
        /// </summary>
        public static Config Singleton
        {
            get
            {
                // Created on first access; the static setting properties all read this instance's
                // dictionary, so they see file values only after LoadState has run.
                if (instance == null)
                {
                    instance = new Config();
                }

                return instance;
            }
        }

        #region Load State

        /// <summary>
        /// Reading the XML file requires a certain amount of work by the vm, so, let's
        /// thread that work off and let the state load happen at the background. 
        /// </summary>
        public void BeginLoadState()
        {
            // Returns immediately; call EndLoadState before reading settings that come from the
            // file.
            // A load already in progress makes this call a no-op.
            if (onLoadEvent != null)
            {
                return;
            }

            // The event is made before the thread starts, so an EndLoadState called at once
            // waits for it.
            onLoadEvent = new ManualResetEvent(false);
            loadException = null;
            Thread loadThread = new Thread(new ThreadStart(this.LoadStateThreadStart));
            loadThread.Start();
        }

        /// <summary>
        /// This method handles reading from the xmlfile in a threaded fashion.
        /// </summary>
        private void LoadStateThreadStart()
        {
            try
            {
                LoadState();
            }
            catch (ArgumentException ex)
            {
                loadException = ex;
            }

            // Set releases waiters in EndLoadState before the handle is closed and cleared;
            // afterwards EndLoadState returns at once.
            onLoadEvent.Set();
            onLoadEvent.Close();
            onLoadEvent = null;
        }

        /// <summary>
        /// This method needs to be called before ANY variables are available for read. It throws
        /// what the load threw.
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
            {
                throw loadException;
            }
        }

        /// <summary>
        /// This method reads the XML file and marshalls all the values.
        /// <pre>
        /// <add key="applicationName" value="TrafficEdge" />
        /// <add key="sessionRefreshInterval" value="15" />
        /// <add key="AppVersion" value="TrafficEdge Version 0.3" />
        /// </pre>
        /// </summary>
        public void LoadState()
        {
            try
            {
                XmlDocument xmlSettings = new XmlDocument();
                // No resolver, so external DTDs or entities referenced by the file are not
                // fetched.
                xmlSettings.XmlResolver = null;
                xmlSettings.Load(this.ConfigFilePath);

                XmlElement rootElement = xmlSettings.DocumentElement;

                #region Initialize configuration variables

                // Only the first appSettings element is read. Each child needs key and value
                // attributes; a missing element or attribute, or a non-element child, throws and
                // becomes the ArgumentException below.
                foreach (XmlNode candidateNode in rootElement.GetElementsByTagName("appSettings")[0].ChildNodes)
                {
                    // Add throws on a repeated key, so duplicate keys in the file, or a second
                    // load into the same instance, fail the whole load. Values are kept as
                    // strings.
                    configList.Add(candidateNode.Attributes["key"].Value, candidateNode.Attributes["value"].Value); 
                }
                // The setter ignores a missing or empty webServiceURL, keeping the built-in address.
                WebServiceURL = Convert.ToString(configList["webServiceURL"]);

                #endregion Initialize configuration variables
            }
            catch (Exception ex)
            {
                // Every failure is reported as ArgumentException carrying the inner message.
                throw new ArgumentException(ApplicationName + " is corrupt. Please re-install the application :: " + ex.Message);
            }
        }
        #endregion

        #region Save State

        /// <summary>
        /// Writing the XML file requires a certain amount of work by the vm, so, let's
        /// thread that work off and let the state save happen at the background. 
        /// </summary>
        public void BeginSaveState()
        {
            // Returns immediately; EndSaveState waits for the write to finish.
            // A save already in progress makes this call a no-op.
            if (onSaveEvent != null)
            {
                return;
            }

            // Made before the thread starts, so an EndSaveState called at once waits for it.
            onSaveEvent = new ManualResetEvent(false);
            Thread saveThread = new Thread(new ThreadStart(this.SaveStateThreadStart));
            saveThread.Start();
        }

        /// <summary>
        /// This method handles writing to the XMLfile in a threaded fashion.
        /// </summary>
        private void SaveStateThreadStart()
        {
            SaveState();
            onSaveEvent.Set();
            onSaveEvent.Close();
            onSaveEvent = null;
        }

        /// <summary>
        /// This method needs to be called to finish the save state method to be called.
        /// </summary>
        public void EndSaveState()
        {
            // The thread may close and clear the event meanwhile; a closed event has been set.
            ManualResetEvent saveEvent = onSaveEvent;
            if (saveEvent != null)
            {
                try { saveEvent.WaitOne(); }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// This method writes all the values to the XML configuration file.
        /// <code>
        /// <add key="applicationName" value="TrafficEdge" />
        /// <add key="sessionRefreshInterval" value="15" />
        /// <add key="AppVersion" value="TrafficEdge Version 0.3" />
        /// </code>
        /// </summary>
        public void SaveState()
        {
            // Errors are swallowed, so callers are not told whether the file was written.
            try
            {
                XmlDocument xmlSettings = new XmlDocument();
                xmlSettings.XmlResolver = null;
                // The existing file is loaded first so the root element and anything outside its
                // first child are kept.
                xmlSettings.Load(this.ConfigFilePath);

                // Assumes the root's first child is the appSettings element LoadState reads;
                // RemoveAll clears its children and attributes before every entry is written back.
                xmlSettings.DocumentElement.FirstChild.RemoveAll();

                foreach (object key in Config.Singleton.configList.Keys)
                {
                    XmlElement newElement = xmlSettings.CreateElement("add");
                    newElement.SetAttribute("key", Convert.ToString(key));
                    // Values go back as text via Convert.ToString; null values become empty
                    // strings.
                    newElement.SetAttribute("value", Convert.ToString(Config.Singleton.configList[key]));
                    xmlSettings.DocumentElement.FirstChild.AppendChild(newElement);
                }
                xmlSettings.Save(this.ConfigFilePath);
            }
            catch (Exception)
            {
                // Ignore
            }
        }
        #endregion

        #region IDisposable Members

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Closes the handles of a load or save still in progress; the fields are not
                // cleared here.
                if (onLoadEvent != null)
                {
                    onLoadEvent.Close();
                }
                if (onSaveEvent != null)
                {
                    onSaveEvent.Close();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
