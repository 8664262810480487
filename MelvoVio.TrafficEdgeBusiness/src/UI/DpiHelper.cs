using System;
using System.Drawing;
using System.Windows.Forms;

namespace MelvoVio.TrafficEdgeBusiness.UI
{
	/// <summary>
	/// Scales panels laid out at 96 DPI to the screen's DPI. Only heights and vertical positions
	/// are scaled, since widths are taken from the form itself.
	/// </summary>
	public sealed class DpiHelper
	{
		private const int BaseDPI = 96;

		private DpiHelper()
		{
		}

		/// <summary>
		/// The screen's dots per inch.
		/// </summary>
		public static int GetDPI
		{
			get
			{
				using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
				{
					return (int)graphics.DpiY;
				}
			}
		}

		/// <summary>
		/// Scales the position and height of each control in the panel.
		/// </summary>
		public static void AdjustAllPanelControls(Panel panel, int baseHeight)
		{
			int dpi = GetDPI;
			foreach (Control control in panel.Controls)
			{
				control.Bounds = new Rectangle(control.Left, control.Top * dpi / BaseDPI,
					control.Width, control.Height * dpi / BaseDPI);
			}
		}

		/// <summary>
		/// Scales the panel's base height, keeping its bottom edge where it was.
		/// </summary>
		public static void AdjustPanelControl(Panel panel, int baseHeight)
		{
			int height = baseHeight * GetDPI / BaseDPI;
			panel.Bounds = new Rectangle(panel.Left, panel.Bottom - height, panel.Width, height);
		}
	}
}
