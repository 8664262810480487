using System;
using System.Collections;
using System.Windows.Forms;

namespace MelvoVio.TrafficEdge.UI.Data
{
    /// <summary>
    /// This class will alleviate a threading problem in CF.  Basically, a bug forces us to
    /// call this operation on the main thread or it won't execute.
    /// </summary>
    public class ControlInvoker
    {
        /// <summary>
        /// Calls are marshalled to the thread that owns this control.
        /// </summary>
        Control control;

        class MethodCall
        {
            public MethodCallInvoker invoker;
            public object[] arguments;

            public MethodCall(MethodCallInvoker invoker, object[] arguments)
            {
                this.invoker = invoker;
                this.arguments = arguments;
            }
        }

        /// <summary>
        /// Arguments travel through this queue because the EventHandler passed to Control.Invoke
        /// carries none. Each Invoke enqueues exactly one entry for ControlInvoke to dequeue, first
        /// in, first out.
        /// </summary>
        Queue argumentInvokeList = System.Collections.Queue.Synchronized(new System.Collections.Queue());

        public ControlInvoker(Control control)
        {
            this.control = control;
        }

        /// <summary>
        /// Invokes the specified method
        /// </summary>
        /// <param name="invoker">Method</param>
        /// <param name="arguments">Arguments</param>
        public void Invoke(MethodCallInvoker invoker, params object[] arguments)
        {
            try
            {
                argumentInvokeList.Enqueue(new MethodCall(invoker, arguments));
                // Control.Invoke blocks until ControlInvoke has run on the control's thread. If
                // the control is disposed, the call is dropped.
                control.Invoke(new EventHandler(ControlInvoke));
            }
            catch (ObjectDisposedException)
            {
                return;
            }
        }

        void ControlInvoke(object sender, EventArgs e)
        {
            try
            {
                MethodCall method = (MethodCall)argumentInvokeList.Dequeue();
                // Exceptions other than ObjectDisposedException propagate through Control.Invoke
                // back to the calling thread.
                method.invoker(method.arguments);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
        }
    }
}
