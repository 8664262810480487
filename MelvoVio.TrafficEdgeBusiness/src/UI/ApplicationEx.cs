using System.Collections;
using System.Windows.Forms;

namespace MelvoVio.TrafficEdgeBusiness.UI
{
	/// <summary>
	/// Runs the application's message loop and hands each message named with AddMessageFilter to
	/// the handlers added with AddMessageHandler.
	/// </summary>
	public sealed class ApplicationEx
	{
		private static ArrayList messageFilters = new ArrayList();
		private static ArrayList messageHandlers = new ArrayList();
		private static bool exiting;

		private ApplicationEx()
		{
		}

		public static void AddMessageFilter(WindowMessage message)
		{
			lock (messageFilters)
			{
				if (!messageFilters.Contains((int)message))
					messageFilters.Add((int)message);
			}
		}

		public static void AddMessageHandler(IMessageFilter handler)
		{
			lock (messageHandlers)
			{
				messageHandlers.Add(handler);
			}
		}

		public static void RemoveMessageHandler(IMessageFilter handler)
		{
			lock (messageHandlers)
			{
				messageHandlers.Remove(handler);
			}
		}

		public static void Run(Form form)
		{
			Application.AddMessageFilter(new MessageFilter());
			Application.Run(form);
		}

		public static void DoEvents()
		{
			Application.DoEvents();
			// DoEvents takes the quit message that an Exit while it ran posted, and the message
			// loop would then wait on with no window; so it is posted again.
			if (exiting)
				Application.Exit();
		}

		public static void Exit()
		{
			exiting = true;
			Application.Exit();
		}

		/// <summary>
		/// Windows Forms' own filter, through which the named messages reach the handlers.
		/// </summary>
		private class MessageFilter : System.Windows.Forms.IMessageFilter
		{
			public bool PreFilterMessage(ref System.Windows.Forms.Message m)
			{
				object[] handlers;
				lock (messageFilters)
				{
					if (!messageFilters.Contains(m.Msg))
						return false;
				}
				lock (messageHandlers)
				{
					handlers = messageHandlers.ToArray();
				}

				Microsoft.WindowsCE.Forms.Message message = new Microsoft.WindowsCE.Forms.Message();
				message.Msg = m.Msg;
				bool handled = false;
				foreach (IMessageFilter handler in handlers)
				{
					handled |= handler.PreFilterMessage(ref message);
				}
				return handled;
			}
		}
	}
}
