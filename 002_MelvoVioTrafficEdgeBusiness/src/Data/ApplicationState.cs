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

        public ApplicationState(string applicationPath)
        {
            this.applicationPath = applicationPath;
        }

        public void BeginLoadState()
        {
            // onLoadEvent is non-null only while a load runs, so EndLoadState waits only for a
            // load in progress.
            new Thread(new ThreadStart(this.LoadStateThreadStart)).Start();
        }

        private void LoadStateThreadStart()
        {
            // A load started while another runs does nothing.
            if (null == onLoadEvent)
            {
                onLoadEvent = new ManualResetEvent(false);

                LoadState();

                onLoadEvent.Set();

                onLoadEvent.Close();
                onLoadEvent = null;
            }
        }
        public void EndLoadState()
        {
            if (null != onLoadEvent)
            {
                onLoadEvent.WaitOne();
            }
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
            new Thread(new ThreadStart(this.SaveStateThreadStart)).Start();
        }

        private void SaveStateThreadStart()
        {
            // Overlapping saves are dropped rather than queued.
            if (null != onSaveEvent)
            {
                // A save is already in progress.
                return;
            }

            onSaveEvent = new ManualResetEvent(false);

            SaveState();

            onSaveEvent.Set();

            onSaveEvent.Close();
            onSaveEvent = null;
        }
        public void EndSaveState()
        {
            if (null != onSaveEvent)
            {
                onSaveEvent.WaitOne();
            }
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
