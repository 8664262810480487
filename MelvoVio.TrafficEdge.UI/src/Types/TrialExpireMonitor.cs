using System;

namespace MelvoVio.TrafficEdge.UI.Types
{
    /// <summary>
    /// Monitors a user's trial subscriptions, periodically reloading the images available to the active subscriptions
    /// </summary>
    public class TrialExpireMonitor : IDisposable
    {
        /// <summary>
        /// Created on first access to Instance. The constructor is private, so Instance is the only
        /// way to obtain one.
        /// </summary>
        static TrialExpireMonitor thisObject;
        TrialExpireMonitor()
        {

        }

        public static TrialExpireMonitor Instance
        {
            get
            {
                if (thisObject == null)
                    thisObject = new TrialExpireMonitor();

                return thisObject;
            }
        }

        Data.ServiceManager serviceManager;
        AutoRefresher autoRefresher;

        EventHandler notifyHandler;

        public void Start(EventHandler notifyHandler)
        {
            // Stopping first means repeated Start calls leave a single refresher and abort any
            // pending request.
            Stop();

            this.notifyHandler = notifyHandler;

            autoRefresher = new AutoRefresher();            
            autoRefresher.Tick += new EventHandler(AutoRefresher_Tick);
            // This interval applies to later ticks. The first check runs after 60000 ms, which is
            // one minute.
            autoRefresher.AutoRefreshInterval = TrafficEdgeBusiness.Data.Config.TrialAutoCheckInterval;
            autoRefresher.Start(60000);
        }

        public void Stop()
        {
            if (autoRefresher != null)
            {
                // Removing a new delegate instance works because delegate equality compares target
                // and method.
                autoRefresher.Tick -= new EventHandler(AutoRefresher_Tick);
                autoRefresher.Stop();
            }

            if (serviceManager != null)
            {
                serviceManager.Abort();
                serviceManager = null;
            }
        }

        void AutoRefresher_Tick(object sender, EventArgs e)
        {
            // A new manager is created on every tick, and one still pending is aborted first, so
            // its end does not abort the new one. The active-subscription XML string becomes
            // inputArgs[0], the third service parameter.
            if (serviceManager != null)
                serviceManager.Abort();
            serviceManager = new Data.ServiceManager();
            serviceManager.BeginInvoke(Data.CallType.RefreshImages,
                        new Data.ServiceManagerStateChangeEventHandler(Callback_RefreshImages),
                        TrafficEdgeBusiness.Data.SubscriptionList.Singleton.ActiveSubscriptionXML(
                            TrafficEdgeBusiness.Data.SubscriptionList.Singleton.ActiveSubscriptions).OuterXml);
        }

        /// <summary>
        /// Callback loads any result from the web service into the available images.
        /// <para>Handles all state changes so that the UI can be updated.</para>
        /// </summary>
        void Callback_RefreshImages(Data.CallState callState, Object args)
        {
            // On Finished, args is the service output string. On Error it is an ErrorCode, and on
            // Connecting it is null.
            if (callState.Equals(Data.CallState.Finished))
            {
                TrafficEdgeBusiness.Data.AvailableImages.Singleton.LoadFromXML((string)args);

                // Raised on the web service completion thread, so the handler must marshal any UI
                // work itself.
                if (notifyHandler != null)
                    notifyHandler(null, null);
            }
            
            // Any terminal state aborts and drops the manager, so the next tick starts fresh.
            // Connecting and Connected keep it.
            if (callState.Equals(Data.CallState.Aborted) ||
                callState.Equals(Data.CallState.Error) ||
                callState.Equals(Data.CallState.Finished))
            {
                if (serviceManager != null)
                {
                    serviceManager.Abort();
                    serviceManager = null;
                }
            }
        }

        #region IDisposable Members

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (serviceManager != null)
                    serviceManager.Dispose();
                if (autoRefresher != null)
                    autoRefresher.Dispose();
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
