using System;
using System.Runtime.InteropServices;
using System.Text;
using MelvoVio.TrafficEdgeBusiness.Data;

namespace MelvoVio.TrafficEdgeBusiness.Utility
{
	/// <summary>
	/// Calls into the phone platform.
	/// </summary>
	public sealed class NativeMethods
	{
		private NativeMethods()
		{
		}

		[DllImport("coredll.dll")]
		private static extern int GetDeviceUniqueID(byte[] appData, int cbAppData, int dwDeviceIDVersion,
			byte[] deviceIDOutput, ref int pcbDeviceIDOutput);

		/// <summary>
		/// The device's unique ID for this application, as hex. Where the platform call can't be
		/// made or fails, it throws TrafficEdgeException(ErrorCode.Win32Error).
		/// </summary>
		public static string GetDeviceID
		{
			get
			{
				byte[] appData = Encoding.ASCII.GetBytes(Config.ApplicationName.PadRight(8));
				byte[] deviceID = new byte[20];
				int length = deviceID.Length;
				int result;
				try
				{
					result = GetDeviceUniqueID(appData, appData.Length, 1, deviceID, ref length);
				}
				catch (DllNotFoundException)
				{
					throw new TrafficEdgeException(ErrorCode.Win32Error);
				}
				catch (EntryPointNotFoundException)
				{
					throw new TrafficEdgeException(ErrorCode.Win32Error);
				}
				if (result != 0)
				{
					throw new TrafficEdgeException(ErrorCode.Win32Error);
				}
				return BitConverter.ToString(deviceID, 0, length).Replace("-", "").ToLower();
			}
		}
	}
}
