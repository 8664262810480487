/*
 * Sets the application name, adds message filters for four window messages, then runs the Viewer
 * form. If anything throws, it tries to save the viewer's state and then rethrows.
 */
using System;
using MelvoVio.TrafficEdge.UI.Forms;
using MelvoVio.TrafficEdgeBusiness.Data;
using MelvoVio.TrafficEdgeBusiness.UI;

namespace MelvoVio.TrafficEdge.UI.Types
{
	public sealed class AppStarter
	{
		private AppStarter()
		{
		}

		public static void Main()
		{
			Viewer viewer = null;
			try
			{
				Config.ApplicationName = "TrafficEdge";
				ApplicationEx.AddMessageFilter(WindowMessage.Close);
				ApplicationEx.AddMessageFilter(WindowMessage.Custom);
				ApplicationEx.AddMessageFilter(WindowMessage.HotKey);
				ApplicationEx.AddMessageFilter(WindowMessage.KeyDown);
				viewer = new Viewer();
				ApplicationEx.Run(viewer);
			}
			catch (Exception)
			{
				try
				{
					// If the Viewer constructor threw, viewer is still null here, and the inner
					// catch swallows the resulting exception.
					viewer.ApplicationState.SaveState();
				}
				catch (Exception)
				{
				}
				throw;
			}
		}
	}
}
