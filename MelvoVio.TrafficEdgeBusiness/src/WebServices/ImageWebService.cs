    /*
     * A SOAP client proxy over SoapHttpClientProtocol for a web service covering subscriptions,
     * image URLs, user registration, version checks and image conversion. Each web method has a
     * synchronous form through Invoke and a Begin/End pair through base.BeginInvoke and
     * base.EndInvoke, and each returns the first element of the result array cast to string.
     * Alongside these, a generic BeginInvoke stores its asyncState in a shared field. Both
     * GetWebResponse overrides raise ResponseAvailable with that stored state as soon as an HTTP
     * response object is obtained, before the SOAP body is read.
     */
    using System;
    using System.Diagnostics;
    using System.ComponentModel;
    using System.Web.Services;
    using System.Web.Services.Protocols;

namespace MelvoVio.TrafficEdgeBusiness.WebServices
{
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="edgeqservicesSoap", Namespace="http://tempuri.org/")]
    public class ImageWebService : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        /// <summary>
        /// Holds the ResponseAvailable subscribers. It is changed through the synchronized add and
        /// remove accessors and read once per response in GetWebResponse.
        /// </summary>
        private System.EventHandler responseAvailable;
        /// <summary>
        /// Holds the last asyncState passed to the public BeginInvoke(string, ...) overload and is
        /// handed to handlers as the sender. The typed Begin methods call base.BeginInvoke directly
        /// and leave it untouched, so for those calls handlers see the earlier value, or null if
        /// none was stored.
        /// </summary>
        private object state;
        /// <summary>
        /// Raised from both GetWebResponse overrides once the response object exists, which is
        /// before the SOAP body is deserialized into the web method's return value.
        /// </summary>
        public event System.EventHandler ResponseAvailable
        {
            // Synchronized locks on this instance, so concurrent subscribe and unsubscribe calls
            // cannot lose a delegate during the read-combine-write of the field.
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                responseAvailable += value;
            }
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                responseAvailable -= value;
            }
        }

        /// <summary>
        /// Sets nothing beyond the base class defaults, so the endpoint comes from whoever creates
        /// and configures the instance.
        /// </summary>
        public ImageWebService() 
        {
        }

        /// <summary>
        /// Starts any web method by name with positional parameters and records asyncState for the
        /// ResponseAvailable event. Because state is a single field, overlapping calls on one
        /// instance overwrite each other's value, and a handler may receive the state of the later
        /// call.
        /// </summary>
        public System.IAsyncResult BeginInvoke(string methodName, object[] parameters, System.AsyncCallback callback, object asyncState)
        {
            // The state is stored before the request starts, because the response, and with it the
            // event, can arrive on another thread before base.BeginInvoke returns.
            state = asyncState;
            return base.BeginInvoke(methodName, parameters, callback, asyncState);
        }

        /// <summary>
        /// Completes a call started with the public BeginInvoke and returns the first element of
        /// the result array, which is the web method's return value, as an untyped object. The
        /// caller casts it to that method's return type, which is string for every operation in
        /// this class.
        /// </summary>
        public object EndInvoke(System.IAsyncResult asyncResult)
        {
            return ((object[])(base.EndInvoke(asyncResult)))[0];
        }
        
        /// <summary>
        /// Serves the synchronous Invoke path. It passes the stored state as sender and null event
        /// args, so handlers must not dereference their EventArgs parameter.
        /// </summary>
        override protected System.Net.WebResponse GetWebResponse(System.Net.WebRequest request)
        {
            // If the base call throws, the exception propagates and the event is not raised for
            // that request; the same holds in the asynchronous overload.
            System.Net.WebResponse response = base.GetWebResponse(request);
            // Copied to a local so that a remove on another thread between the null check and the
            // call cannot leave a null delegate to invoke.
            System.EventHandler handler = this.responseAvailable;
            
            if (handler != null)
            {
                handler(state, null);
            }
            return response;
        }

        /// <summary>
        /// The asynchronous calls get their response through this overload, which raises
        /// ResponseAvailable the same way.
        /// </summary>
        override protected System.Net.WebResponse GetWebResponse(System.Net.WebRequest request, System.IAsyncResult result)
        {
            System.Net.WebResponse response = base.GetWebResponse(request, result);
            System.EventHandler handler = this.responseAvailable;
            if (handler != null)
            {
                handler(state, null);
            }
            return response;
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/RefreshSubscriptions", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string RefreshSubscriptions(string userHash, string application) 
        {
            // Invoke finds this method's SOAP metadata by name and matches the array to its
            // parameters by position, so the order userHash, application must follow the
            // signature. The first element of the returned array is the string reply.
            return ((string)(this.Invoke("RefreshSubscriptions", new object[] {
                        userHash,
                        application}))[0]);
        }

        /// <remarks/>
        public System.IAsyncResult BeginRefreshSubscriptions(string userHash, string application, System.AsyncCallback callback, object asyncState) 
        {
            // Calls base.BeginInvoke directly, so the state field is not updated for this call.
            // Finish the call with EndRefreshSubscriptions, passing the IAsyncResult returned
            // here.
            return base.BeginInvoke("RefreshSubscriptions", new object[] {
                        userHash,
                        application}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndRefreshSubscriptions(System.IAsyncResult asyncResult) 
        {
            // Waits for the call if it has not yet completed, then casts the first result element
            // to string. Exceptions from the call, including SOAP faults, surface here rather than
            // in the Begin method.
            return ((string)(base.EndInvoke(asyncResult)[0]));
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/GetSubscriptionList", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetSubscriptionList(string userHash, string application) 
        {
            // Follows the same pattern as RefreshSubscriptions, with the same two parameters in
            // the same order, but uses a different SOAP action and method name.
            return ((string)(this.Invoke("GetSubscriptionList", new object[] {
                        userHash,
                        application}))[0]);
        }

        /// <remarks/>
        public System.IAsyncResult BeginGetSubscriptionList(string userHash, string application, System.AsyncCallback callback, object asyncState) 
        {
            return base.BeginInvoke("GetSubscriptionList", new object[] {
                        userHash,
                        application}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndGetSubscriptionList(System.IAsyncResult asyncResult) 
        {
            return ((string)(base.EndInvoke(asyncResult)[0]));
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/GetImageUrls", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetImageUrls(string userHash, string application, string subscriptionsToSubscribeTo) 
        {
            // Takes three positional parameters. subscriptionsToSubscribeTo travels as a single
            // string, so any list must already be encoded into it by the caller.
            return ((string)(this.Invoke("GetImageUrls", new object[] {
                        userHash,
                        application,
                        subscriptionsToSubscribeTo}))[0]);
        }

        /// <remarks/>
        public System.IAsyncResult BeginGetImageUrls(string userHash, string application, string subscriptionsToSubscribeTo, System.AsyncCallback callback, object asyncState) 
        {
            return base.BeginInvoke("GetImageUrls", new object[] {
                        userHash,
                        application,
                        subscriptionsToSubscribeTo}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndGetImageUrls(System.IAsyncResult asyncResult) 
        {
            return ((string)(base.EndInvoke(asyncResult)[0]));
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/RefreshImages", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string RefreshImages(string userHash, string application, string subscriptionsToSubscribeTo) 
        {
            // Uses the same parameter list and order as GetImageUrls; only the method name and
            // SOAP action differ.
            return ((string)(this.Invoke("RefreshImages", new object[] {
                        userHash,
                        application,
                        subscriptionsToSubscribeTo}))[0]);
        }

        /// <remarks/>
        public System.IAsyncResult BeginRefreshImages(string userHash, string application, string subscriptionsToSubscribeTo, System.AsyncCallback callback, object asyncState) 
        {
            return base.BeginInvoke("RefreshImages", new object[] {
                        userHash,
                        application,
                        subscriptionsToSubscribeTo}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndRefreshImages(System.IAsyncResult asyncResult) 
        {
            return ((string)(base.EndInvoke(asyncResult)[0]));
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/CheckUser", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string CheckUser(string userHash, string application) 
        {
            // Sends the same userHash and application pair as the subscription calls and returns
            // the server's string reply unchanged.
            return ((string)(this.Invoke("CheckUser", new object[] {
                        userHash,
                        application}))[0]);
        }

        /// <remarks/>
        public System.IAsyncResult BeginCheckUser(string userHash, string application, System.AsyncCallback callback, object asyncState) 
        {
            return base.BeginInvoke("CheckUser", new object[] {
                        userHash,
                        application}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndCheckUser(System.IAsyncResult asyncResult) 
        {
            return ((string)(base.EndInvoke(asyncResult)[0]));
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/RegisterUser", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string RegisterUser(string emailAddress, string userHash, string application) 
        {
            // Here emailAddress comes first, ahead of userHash and application. Reordering the
            // array would still compile but would send each value under the wrong parameter
            // element.
            return ((string)(this.Invoke("RegisterUser", new object[] {
                        emailAddress,
                        userHash,
                        application}))[0]);
        }

        /// <remarks/>
        public System.IAsyncResult BeginRegisterUser(string emailAddress, string userHash, string application, System.AsyncCallback callback, object asyncState) 
        {
            return base.BeginInvoke("RegisterUser", new object[] {
                        emailAddress,
                        userHash,
                        application}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndRegisterUser(System.IAsyncResult asyncResult) 
        {
            return ((string)(base.EndInvoke(asyncResult)[0]));
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/RegisterUserWithStatus", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string RegisterUserWithStatus(string emailAddress, string userHash, string application) 
        {
            // Takes the same inputs in the same order as RegisterUser but calls a separate web
            // method; the reply string is returned without parsing.
            return ((string)(this.Invoke("RegisterUserWithStatus", new object[] {
                        emailAddress,
                        userHash,
                        application}))[0]);
        }

        /// <remarks/>
        public System.IAsyncResult BeginRegisterUserWithStatus(string emailAddress, string userHash, string application, System.AsyncCallback callback, object asyncState) 
        {
            return base.BeginInvoke("RegisterUserWithStatus", new object[] {
                        emailAddress,
                        userHash,
                        application}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndRegisterUserWithStatus(System.IAsyncResult asyncResult) 
        {
            return ((string)(base.EndInvoke(asyncResult)[0]));
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/CheckVersion", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string CheckVersion(string application, string platform) 
        {
            // Version checks send no userHash, only application and then platform.
            return ((string)(this.Invoke("CheckVersion", new object[] {
                        application,
                        platform}))[0]);
        }

        /// <remarks/>
        public System.IAsyncResult BeginCheckVersion(string application, string platform, System.AsyncCallback callback, object asyncState) 
        {
            return base.BeginInvoke("CheckVersion", new object[] {
                        application,
                        platform}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndCheckVersion(System.IAsyncResult asyncResult) 
        {
            return ((string)(base.EndInvoke(asyncResult)[0]));
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/CheckVersionDate", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string CheckVersionDate(string application, string platform) 
        {
            // Sends the same inputs as CheckVersion to a separate web method.
            return ((string)(this.Invoke("CheckVersionDate", new object[] {
                        application,
                        platform}))[0]);
        }

        /// <remarks/>
        public System.IAsyncResult BeginCheckVersionDate(string application, string platform, System.AsyncCallback callback, object asyncState) 
        {
            return base.BeginInvoke("CheckVersionDate", new object[] {
                        application,
                        platform}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndCheckVersionDate(System.IAsyncResult asyncResult) 
        {
            return ((string)(base.EndInvoke(asyncResult)[0]));
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/ConvertImage", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string ConvertImage(string userHash, string UrlToImage, string type) 
        {
            // With the wrapped literal binding, parameters are serialized under their parameter
            // names. Renaming UrlToImage, including its capital letter, would therefore change the
            // element the service receives.
            return ((string)(this.Invoke("ConvertImage", new object[] {
                        userHash,
                        UrlToImage,
                        type}))[0]);
        }

        /// <remarks/>
        public System.IAsyncResult BeginConvertImage(string userHash, string UrlToImage, string type, System.AsyncCallback callback, object asyncState) 
        {
            // Like the other typed Begin methods, this bypasses the public BeginInvoke and leaves
            // the state field as it was.
            return base.BeginInvoke("ConvertImage", new object[] {
                        userHash,
                        UrlToImage,
                        type}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndConvertImage(System.IAsyncResult asyncResult) 
        {
            // Returns the service's string reply as is, with no decoding or type check.
            return ((string)(base.EndInvoke(asyncResult)[0]));
        }
    }
}
