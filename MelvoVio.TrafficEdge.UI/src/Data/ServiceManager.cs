using System;
using MelvoVio.TrafficEdgeBusiness.Data;
using MelvoVio.TrafficEdgeBusiness.WebServices;

using System.Collections;
using System.Threading;

namespace MelvoVio.TrafficEdge.UI.Data
{
    /// <summary>
    /// The main gateway class that allows access to web services
    /// </summary>
    public class ServiceManager : IDisposable
    {
        /// <summary>
        /// Per-call record passed as the AsyncState of each request. UniqueId is the key kept in
        /// callList, and a completion is only reported while that key is still listed.
        /// </summary>
        private class ServiceManagerState
        {
            /// <summary>
            /// A wrapper for a serivce object that contains state information which allows the ServiceManagerCallBackEventArgs
            /// class to set its CallState property, Time finished property, and expose the service object.
            /// <para>
            /// This class is used by the ServiceManager class use the XXXXAsync method so that interface updates can be done while
            /// the service is executing.
            /// </para>
            /// </summary>

            private CallType callType;
            private ServiceManagerStateChangeEventHandler callback;
            private CallState callState;
            private int uniqueId;

            /// <summary>
            /// Hidden so that every state is built through the full constructor with all four
            /// values set.
            /// </summary>
            private ServiceManagerState() { }
            /// <summary>
            /// A unique id to identify the service manager state
            /// </summary>
            public int UniqueId
            {
                set { uniqueId = value; }
                get { return uniqueId; }
            }

            /// <summary>
            /// The event to execute when the state changes
            /// </summary>
            public ServiceManagerStateChangeEventHandler Callback
            {
                get { return callback; }
                set { callback = value; }
            }
            /// <summary>
            /// A call type so that we know what async call was made
            /// </summary>
            public CallType CallType
            {
                get { return callType; }
                set { callType = value; }
            }

            /// <summary>
            /// The finished state of the object
            /// </summary>
            public CallState CallState
            {
                set { callState = value; }
                get { return callState; }
            }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="callType"></param>
            /// <param name="callback"></param>
            /// <param name="callState"></param>
            /// <param name="UniqueId"></param>
            public ServiceManagerState(CallType callType, ServiceManagerStateChangeEventHandler callback, CallState callState, int UniqueId)
            {
                this.CallType = callType;
                this.Callback = callback;
                this.CallState = callState;
                this.UniqueId = UniqueId;
            }
        }

        // service object
        private ImageWebService webService;
        // a generic queue system allowing us to kill the one online service object in use
        private ArrayList callList = new System.Collections.ArrayList();
        // random number generator for unique keys
        private Random random = new System.Random();
        // the last errorcode encountered
        private ErrorCode lastError;         

        /// <summary>
        /// Specifies whether a service is in use
        /// </summary>
        /// <returns></returns>
        public bool IsRunning { get { return !callList.Count.Equals(0); } }

        /// <summary>
        /// Get the last errorcode
        /// </summary>
        public ErrorCode LastError
        {
            get { return lastError; }
        }

        /// <summary>
        /// This is the generic handler for all service calls
        /// </summary>
        /// <param name="callType">Type of call to make</param>
        /// <param name="callback">Event to handle all state changes</param>
        /// <param name="additionalParams">Additional information needed to convert to parameters for the service call</param>
        public void BeginInvoke(CallType callType, ServiceManagerStateChangeEventHandler callBack, params Object[] additionalParams)
        {
            // Shares the callList lock with AbortThreadStart, which sets webService to null, so
            // the proxy cannot be dropped while it is being created or reused here.
            ImageWebService service;
            lock (callList)
            {
                if (webService != null) // we can't make more than one service call at a time
                {
                    // The aborted call is no longer listed, so its end is not reported and does
                    // not abort this one.
                    callList.Clear();
                    webService.Abort();
                }
                else
                {
                    // The proxy is created and configured only when none exists. A reused proxy
                    // keeps its URL, timeout and the single ResponseAvailable subscription.
                    webService = new ImageWebService();
                    webService.ResponseAvailable += new EventHandler(WebService_ResponseAvailable);
                    webService.Url = Config.WebServiceURL;
                    webService.Timeout = Config.WebServiceTimeout;
                }
                service = webService;
            }

            // creates the service manager object which contains state information                
            ServiceManagerState state = new ServiceManagerState(callType, callBack, CallState.Connecting, random.Next());
            // Connecting is reported synchronously on the caller's thread, before the id is listed
            // or the request is sent.
            StateChangeNotifier(state, state.CallType);

            // enqueue the state and make the call
            lock (callList)
            {
                // The id is listed before the request starts, so a completion that arrives at once
                // still finds it and is not treated as aborted.
                callList.Add(state.UniqueId);
                // The abort thread of an earlier failed call may have dropped the proxy since the
                // lock above; this call keeps the one it set up.
                webService = service;
                // we must call all calls the same way, regardless of whether they require parameters or not!
                webService.BeginInvoke(state.CallType.ToString(), BuildParameters(callType, additionalParams), new AsyncCallback(CallBack_EndInvoke), state);
            }
        }
               
        /// <summary>
        /// When the web service response is available we update the UI
        /// </summary>
        /// <param name="sender">The state of the call</param>
        /// <param name="e">Ignored; there are no arguments passed through this event</param>
        private void WebService_ResponseAvailable(object sender, EventArgs e)
        {
            // a call back event is not raised for this, so the state is updated here
            ((ServiceManagerState)sender).CallState = CallState.Connected;
            StateChangeNotifier((ServiceManagerState)sender, null);
        }
        
        /// <summary>
        /// Callback will raise events when the call state changes.
        /// </summary>
        void CallBack_EndInvoke(IAsyncResult result)
        {
            // Ignores results that are not complete, with no notification.
            if (!result.IsCompleted) return;

            // call another method which returns an updated xml object
            object xmlOutput = null;
            
            // we use a try .. catch statement to kill the current async call
            // we have to kill it at this threaded level to ensure that the thread
            // is shutdown unconditionally
            try
            {
                // An ObjectDisposedException from EndInvoke or from any handler below ends the
                // callback silently, with no state change reported.
                try
                {
                    // The membership check and EndInvoke run under the same lock as Abort, so a
                    // call cannot be cleared between the check and reading its result.
                    lock (callList)
                    {
                        // if the call is no longer listed it has been aborted
                        if (!callList.Contains(((ServiceManagerState)result.AsyncState).UniqueId))
                            return;

                        ((ServiceManagerState)result.AsyncState).CallState = CallState.Finished;
                        // EndInvoke rethrows any failure of the request. Finished is set first, so
                        // a failure then overwrites it with Error.
                        xmlOutput = webService.EndInvoke(result);
                    }
                }
                catch (ArgumentException)
                {
                    // Abort runs on a new thread and clears every listed id and the proxy, so the
                    // next BeginInvoke builds a fresh proxy. SetError runs before the notification
                    // so lastError matches this call type.
                    this.Abort();
                    SetError(((ServiceManagerState)result.AsyncState).CallType);
                    ((ServiceManagerState)result.AsyncState).CallState = CallState.Error;
                    // On failure the callback receives the ErrorCode as args instead of the
                    // service output.
                    StateChangeNotifier((ServiceManagerState)result.AsyncState, lastError);
                    return;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    // Same recovery as the handler above.
                    this.Abort();
                    SetError(((ServiceManagerState)result.AsyncState).CallType);
                    ((ServiceManagerState)result.AsyncState).CallState = CallState.Error;
                    StateChangeNotifier((ServiceManagerState)result.AsyncState, lastError);
                    return;
                }
                catch (System.Web.Services.Protocols.SoapException)
                {
                    // Same recovery as the handler above.
                    this.Abort();
                    SetError(((ServiceManagerState)result.AsyncState).CallType);
                    ((ServiceManagerState)result.AsyncState).CallState = CallState.Error;
                    StateChangeNotifier((ServiceManagerState)result.AsyncState, lastError);
                    return;
                }
                catch (System.Net.WebException)
                {
                    // Same recovery as the handler above.
                    this.Abort();
                    SetError(((ServiceManagerState)result.AsyncState).CallType);
                    ((ServiceManagerState)result.AsyncState).CallState = CallState.Error;
                    StateChangeNotifier((ServiceManagerState)result.AsyncState, lastError);
                    return;
                }
            }
            catch (ObjectDisposedException)
            {
                // object has been externally killed
                return;
            }

            // remove the async object
            lock (callList)
            {
                // The lock was released after EndInvoke, so the id is checked again. If Abort
                // cleared it in the meantime, Finished is never reported.
                if (!callList.Contains(((ServiceManagerState)result.AsyncState).UniqueId))
                    return;

                // Once no ids remain, IsRunning returns false.
                callList.Remove(((ServiceManagerState)result.AsyncState).UniqueId);
            }

            // if we get here, the call was completed normally and the service is finished
            StateChangeNotifier((ServiceManagerState)result.AsyncState, xmlOutput);
        }
    
        /// <summary>
        /// Kill the service manager and its running services 
        /// </summary>
        public void Abort()
        {
            // kill it in the new thread to hide the blocking operation that Abort invokes
            new System.Threading.Thread(new ThreadStart(AbortThreadStart)).Start();
        }
        
        /// <summary>
        /// A separate method to handle thread calls so that this blocking operation
        /// is not visible to the user
        /// </summary>
        private void AbortThreadStart()
        {
            // Taken under the same lock as the completion callback, so a completion already inside
            // its lock finishes EndInvoke before the proxy is dropped.
            lock (callList)
            {
                // Clearing the ids first makes any later completion of these calls return without
                // notifying.
                callList.Clear();
                if (webService != null)
                {
                    webService.Abort();
                    // Setting null forces the next BeginInvoke to create and configure a new
                    // proxy.
                    webService = null;
                }
            }
        }
   
        /// <summary>
        /// Updates the UI when a state in one of the threads changes
        /// </summary>
        /// <param name="state">The thread state</param>
        /// <param name="args">Event arguments passed from the thread. Specific to the call type.</param>
        private static void StateChangeNotifier(ServiceManagerState state, object args)
        {
            // Runs on the thread that raised the change: the caller's thread for Connecting, and
            // the async completion thread for Finished or Error. UI work in the callback has to be
            // marshalled to the UI thread.
            if (state.Callback != null)
                state.Callback(state.CallState, args);
        }

        /// <summary>
        /// Sets the internal error code of the system.
        /// </summary>
        void SetError(CallType callType)
        {
            // Call types without a case here leave lastError holding its previous value.
            switch (callType)
            {
                case CallType.RefreshImages:
                    lastError = ErrorCode.CameraLinkRefreshError;
                    break;
                case CallType.RefreshSubscriptions:
                    lastError = ErrorCode.RefreshSubscriptionsFailed;
                    break;
                case CallType.CheckVersionDate:
                    lastError = ErrorCode.CheckVersionDateFailed;
                    break;
                case CallType.CheckUser :
                    lastError = ErrorCode.CheckUserFailed;
                    break;
                case CallType.RegisterUserWithStatus :
                    lastError = ErrorCode.RegisterUserFailed;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Constructs the parameters needed for calling the web service
        /// <para>The UI developer must make sure that the additionalFields receives the types of
        /// information that the web service call expects</para>
        /// </summary>
        /// <param name="callType">The calltype that we want to make</param>
        /// <param name="inputArgs">The addition fields needed to make the call</param>
        /// <returns></returns>
        static object[] BuildParameters(CallType callType, object[] inputArgs)
        {
            // Each array is positional and must match the order of the service method's
            // parameters. RefreshImages, CheckUser and RegisterUserWithStatus need inputArgs[0].
            // Without it, an IndexOutOfRangeException is thrown, and RefreshImages also throws
            // InvalidCastException for a non-string.
            switch (callType)
            {
                case CallType.RefreshSubscriptions:
                    {
                        object[] outputObj = { new UniqueUser().UniqueUserHash,
                                                    Config.ApplicationName.ToLower() };
                        return outputObj;
                    }

                case CallType.RefreshImages:
                    {
                        object[] outputObj = { new UniqueUser().UniqueUserHash, 
                                                    Config.ApplicationName.ToLower(),
                                                    (string)inputArgs[0]};
                        return outputObj;
                    }
                    

                case CallType.CheckVersionDate:
                    {
                        object[] outputObj = { Config.ApplicationName.ToLower(),
                                               "smartphone" };
                        return outputObj;
                    }
              
                case CallType.CheckUser:
                    {
                        // Hash and caller value are joined into one string, for example hash "abc"
                        // and value "x" give "abc^x".
                        object[] outputObj = { new UniqueUser().UniqueUserHash + "^" + inputArgs[0],
                                                Config.ApplicationName.ToLower() };
                        return outputObj;
                    }
                  
                case CallType.RegisterUserWithStatus:
                    {
                        // Here the caller's value comes first, ahead of the user hash.
                        object[] outputObj = { inputArgs[0], 
                                               new UniqueUser().UniqueUserHash,
                                               Config.ApplicationName.ToLower() };
                        return outputObj;
                    }
                default:
                    // A call type without a case sends a null parameter array.
                    return null;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Disposes of the resources (other than memory) used by the 
        /// <see cref="MelvoVio.TrafficEdgeBusiness.WebServices.ImageWebService"/>. 
        /// </summary>
        /// <param name="disposing">True: safe to free other objects. </param>
        /// <seealso cref="Dispose"/>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (webService != null)
                    webService.Dispose();
            }
        }

        /// <summary>
        /// Releases the resources (other than memory) used by the 
        /// <see cref="MelvoVio.TrafficEdgeBusiness.WebServices.ImageWebService"/>. 
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
