using MelvoVio.TrafficEdgeBusiness.Utility;
using System.Windows.Forms;
using System.Threading;

namespace MelvoVio.TrafficEdgeBusiness.Data
{
    public class ApplicationState
    {
        private string applicationPath = string.Empty;

        private ManualResetEvent onLoadEvent;
        private ManualResetEvent onSaveEvent;
        // What the last load or save threw, rethrown by EndLoadState or EndSaveState.
        private System.Exception loadException;
        private System.Exception saveException;

        public ApplicationState(string applicationPath)
        {
            this.applicationPath = applicationPath;
        }

        public void BeginLoadState()
        {
            // onLoadEvent is non-null only while a load runs, so EndLoadState waits only for a
            // load in progress. It is made before the thread starts, so an EndLoadState called
            // at once waits too. A load started while another runs does nothing.
            if (null != onLoadEvent)
                return;
            onLoadEvent = new ManualResetEvent(false);
            loadException = null;
            new Thread(new ThreadStart(this.LoadStateThreadStart)).Start();
        }

        private void LoadStateThreadStart()
        {
            try
            {
                LoadState();
            }
            catch (System.Exception e)
            {
                loadException = e;
            }

            onLoadEvent.Set();

            onLoadEvent.Close();
            onLoadEvent = null;
        }
        public void EndLoadState()
        {
            // The thread may close and clear the event at any time; a closed event has been set.
            ManualResetEvent loadEvent = onLoadEvent;
            if (null != loadEvent)
            {
                try { loadEvent.WaitOne(); }
                catch (System.ObjectDisposedException) { }
            }
            if (null != loadException)
                throw loadException;
        }

        public void LoadState()
        {
            // Each path is set before the matching LoadState reads it. All three files live under
            // applicationPath.
            Config.Singleton.ConfigFilePath = applicationPath + @"\config.xml";
            Config.Singleton.LoadState();

            SubscriptionList.Singleton.SubscriptionListFilePath = applicationPath + @"\subscriptionList.xml";
            SubscriptionList.Singleton.LoadState();

            AvailableImages.Singleton.AvailableImagesFilePath = applicationPath + @"\availableImages.xml";
            AvailableImages.Singleton.LoadState();
        }

        public void BeginSaveState()
        {
            // Overlapping saves are dropped rather than queued.
            if (null != onSaveEvent)
            {
                // A save is already in progress.
                return;
            }

            // Made before the thread starts, so an EndSaveState called at once waits for it.
            onSaveEvent = new ManualResetEvent(false);
            saveException = null;
            new Thread(new ThreadStart(this.SaveStateThreadStart)).Start();
        }

        private void SaveStateThreadStart()
        {
            try
            {
                SaveState();
            }
            catch (System.Exception e)
            {
                saveException = e;
            }

            onSaveEvent.Set();

            onSaveEvent.Close();
            onSaveEvent = null;
        }
        public void EndSaveState()
        {
            ManualResetEvent saveEvent = onSaveEvent;
            if (null != saveEvent)
            {
                try { saveEvent.WaitOne(); }
                catch (System.ObjectDisposedException) { }
            }
            if (null != saveException)
                throw saveException;
        }

        /// <summary>
        /// The three saves run at once, and SaveState returns only after all of them end.
        /// </summary>
        public void SaveState()
        {
            Config.Singleton.ConfigFilePath = applicationPath + @"\config.xml";
            Config.Singleton.BeginSaveState();

            SubscriptionList.Singleton.SubscriptionListFilePath = applicationPath + @"\subscriptionList.xml";
            SubscriptionList.Singleton.BeginSaveState();

            AvailableImages.Singleton.AvailableImagesFilePath = applicationPath + @"\availableImages.xml";
            AvailableImages.Singleton.BeginSaveState();

            Config.Singleton.EndSaveState();
            SubscriptionList.Singleton.EndSaveState();
            AvailableImages.Singleton.EndSaveState();
        }

        /// <summary>
        /// Closes any event still held by a running load or save.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (null != onLoadEvent)
                    onLoadEvent.Close();
                if (null != onSaveEvent)
                    onSaveEvent.Close();
            }
        }
    }
}
